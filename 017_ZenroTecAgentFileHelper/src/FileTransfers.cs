using System.Collections.Concurrent;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.FileHelper;

/// <summary>
/// Downloads and uploads of the file manager. A chunk's Offset is the end of its data; each chunk
/// is acknowledged with that offset before the next one goes. Chunks go out as FileTransferChunk in
/// FileTransferChunkCodec form (as the viewer reads them); a download ends with an empty final chunk; an upload is written to
/// "&lt;target&gt;.zenrotec-upload" (kept for a resumed attempt) and moved in place by its final chunk,
/// which the helper answers with a final chunk of its own.
/// </summary>
internal sealed class FileTransfers(Func<MessageType, Guid, ReadOnlyMemory<byte>, CancellationToken, Task> send)
{
    private const int ChunkBytes = FileTransferConstants.DefaultChunkBytes;
    private static readonly TimeSpan AckTimeout = TimeSpan.FromSeconds(60);
    private const string UploadSuffix = ".zenrotec-upload";

    private readonly ConcurrentDictionary<string, Download> _downloads = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Upload> _uploads = new(StringComparer.Ordinal);

    public RemoteFileCommandResultPayload PrepareDownload(RemoteFileCommandPayload command)
    {
        var file = new FileInfo(FilePaths.Normalize(command.Path));
        if (!file.Exists)
            return FileCommandService.Fail("file_not_found");
        if (command.ResumeOffset < 0 || command.ResumeOffset > file.Length)
            return FileCommandService.Fail("resume_offset_mismatch");
        var download = new Download(Guid.NewGuid().ToString("N"), command.RequestId, file.FullName, file.Name, file.Length, command.ResumeOffset);
        _downloads[download.TransferId] = download;
        return new RemoteFileCommandResultPayload
        {
            Ok = true,
            TransferId = download.TransferId,
            CurrentPath = file.FullName,
            FileName = file.Name,
            FileSize = file.Length
        };
    }

    /// <summary>Sends the file once its start_download answer is out.</summary>
    public void StartPendingDownload(RemoteFileCommandResultPayload result, Guid sessionId)
    {
        if (result.Ok && result.TransferId.Length > 0 && _downloads.TryGetValue(result.TransferId, out var download) && download.Task is null)
            download.Task = Task.Run(() => SendDownloadAsync(download, sessionId));
    }

    public void OnDownloadAck(RemoteFileTransferAckPayload ack)
    {
        if (_downloads.TryGetValue(ack.TransferId ?? "", out var download))
            download.Acks.Writer.TryWrite(ack);
    }

    private async Task SendDownloadAsync(Download download, Guid sessionId)
    {
        var ct = download.Cancel.Token;
        var offset = download.ResumeOffset;
        var ok = true;
        var message = "";
        try
        {
            await using (var stream = new FileStream(download.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(offset, SeekOrigin.Begin);
                var buffer = new byte[ChunkBytes];
                int read;
                while (offset < download.Total && (read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    offset += read;
                    await SendChunkAsync(sessionId, Chunk(download, RemoteFileTransferDirections.Download, offset, buffer[..read], isFinal: false, ok: true, ""), ct).ConfigureAwait(false);
                    var ack = await WaitAckAsync(download, offset, ct).ConfigureAwait(false);
                    if (!ack.Ok)
                    {
                        // The viewer gave up on the transfer; it expects nothing more.
                        return;
                    }
                }
            }

            if (offset != download.Total)
            {
                ok = false;
                message = "resume_offset_mismatch";
            }
        }
        catch (OperationCanceledException)
        {
            ok = false;
            message = "transfer_cancelled";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or TimeoutException)
        {
            ok = false;
            message = FileErrors.TryMap(ex, out var code) ? code : "transfer_ack_timeout";
        }
        finally
        {
            _downloads.TryRemove(download.TransferId, out _);
        }

        try
        {
            await SendChunkAsync(sessionId, Chunk(download, RemoteFileTransferDirections.Download, offset, [], isFinal: true, ok, message), CancellationToken.None).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
    }

    private static async Task<RemoteFileTransferAckPayload> WaitAckAsync(Download download, long offset, CancellationToken ct)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(AckTimeout);
        try
        {
            while (true)
            {
                var ack = await download.Acks.Reader.ReadAsync(timeout.Token).ConfigureAwait(false);
                if (!ack.Ok || ack.Offset == offset)
                    return ack;
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("transfer_ack_timeout");
        }
    }

    public RemoteFileCommandResultPayload StartUpload(RemoteFileCommandPayload command)
    {
        var target = FilePaths.Normalize(string.IsNullOrWhiteSpace(command.TargetPath) ? Path.Combine(command.Path, command.FileName) : command.TargetPath);
        var name = Path.GetFileName(target);
        if (name.Length == 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return FileCommandService.Fail("invalid_file_name");
        if (Directory.Exists(target) || (File.Exists(target) && !command.Overwrite && command.ResumeOffset == 0))
            return FileCommandService.Fail("target_already_exists");
        if (command.FileSize < 0)
            return FileCommandService.Fail("invalid_path");

        var partial = target + UploadSuffix;
        if (command.ResumeOffset > 0 && (!File.Exists(partial) || new FileInfo(partial).Length != command.ResumeOffset))
            return FileCommandService.Fail("resume_offset_mismatch");
        var stream = new FileStream(partial, command.ResumeOffset > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Seek(command.ResumeOffset, SeekOrigin.Begin);
        var upload = new Upload(Guid.NewGuid().ToString("N"), command.RequestId, target, partial, name, command.FileSize, stream) { Written = command.ResumeOffset };
        _uploads[upload.TransferId] = upload;
        return new RemoteFileCommandResultPayload
        {
            Ok = true,
            TransferId = upload.TransferId,
            CurrentPath = target,
            FileName = name,
            FileSize = command.FileSize,
            Offset = command.ResumeOffset,
            TotalBytes = command.FileSize
        };
    }

    public async Task OnUploadChunkAsync(RemoteFileTransferChunkPayload chunk, Guid sessionId, CancellationToken ct)
    {
        if (!_uploads.TryGetValue(chunk.TransferId ?? "", out var upload))
        {
            await SendAckAsync(sessionId, new RemoteFileTransferAckPayload { TransferId = chunk.TransferId ?? "", RequestId = chunk.RequestId ?? "", Direction = RemoteFileTransferDirections.Upload, Offset = chunk.Offset, Ok = false, Message = "transfer_not_found" }, ct).ConfigureAwait(false);
            return;
        }

        var data = chunk.Data ?? [];
        if (data.Length > 0)
        {
            string? error = null;
            if (chunk.Offset - data.Length != upload.Written || chunk.Offset > upload.Total)
            {
                error = "transfer_offset_mismatch";
            }
            else
            {
                try
                {
                    await upload.Stream.WriteAsync(data, ct).ConfigureAwait(false);
                    upload.Written = chunk.Offset;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    error = FileErrors.TryMap(ex, out var code) ? code : "transfer_write_failed";
                }
            }

            await SendAckAsync(sessionId, new RemoteFileTransferAckPayload
            {
                TransferId = upload.TransferId,
                RequestId = upload.RequestId,
                Direction = RemoteFileTransferDirections.Upload,
                Offset = error is null ? upload.Written : chunk.Offset,
                Ok = error is null,
                Message = error
            }, ct).ConfigureAwait(false);
        }

        if (!chunk.IsFinal)
            return;

        _uploads.TryRemove(upload.TransferId, out _);
        var ok = upload.Written == upload.Total;
        var message = ok ? "" : "transfer_incomplete";
        await upload.Stream.DisposeAsync().ConfigureAwait(false);
        if (ok)
        {
            try
            {
                File.Move(upload.Partial, upload.Target, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ok = false;
                message = FileErrors.TryMap(ex, out var code) ? code : "transfer_write_failed";
            }
        }

        await SendChunkAsync(sessionId, new RemoteFileTransferChunkPayload
        {
            TransferId = upload.TransferId,
            RequestId = upload.RequestId,
            Direction = RemoteFileTransferDirections.Upload,
            FileName = upload.FileName,
            Offset = upload.Written,
            TotalBytes = upload.Total,
            IsFinal = true,
            Ok = ok,
            Message = message
        }, ct).ConfigureAwait(false);
    }

    public RemoteFileCommandResultPayload Cancel(string transferId)
    {
        if (_downloads.TryRemove(transferId ?? "", out var download))
            download.Cancel.Cancel();
        if (_uploads.TryRemove(transferId ?? "", out var upload))
            upload.Stream.Dispose();
        return new RemoteFileCommandResultPayload { Ok = true, TransferId = transferId ?? "" };
    }

    /// <summary>The agent went away: running downloads stop; partial uploads stay for a resumed attempt.</summary>
    public void CancelAll()
    {
        foreach (var download in _downloads.Values)
            download.Cancel.Cancel();
        foreach (var upload in _uploads.Values)
            upload.Stream.Dispose();
        _uploads.Clear();
    }

    private static RemoteFileTransferChunkPayload Chunk(Download download, string direction, long offset, byte[] data, bool isFinal, bool ok, string message) => new()
    {
        TransferId = download.TransferId,
        RequestId = download.RequestId,
        Direction = direction,
        FileName = download.FileName,
        Offset = offset,
        TotalBytes = download.Total,
        IsFinal = isFinal,
        Ok = ok,
        Message = message,
        Data = data
    };

    private Task SendChunkAsync(Guid sessionId, RemoteFileTransferChunkPayload chunk, CancellationToken ct)
        => send(MessageType.FileTransferChunk, sessionId, FileTransferChunkCodec.Encode(chunk), ct);

    private Task SendAckAsync(Guid sessionId, RemoteFileTransferAckPayload ack, CancellationToken ct)
        => send(MessageType.FileTransferAck, sessionId, HandshakeSerialization.ToUtf8Json(ack), ct);

    private sealed class Download(string transferId, string requestId, string path, string fileName, long total, long resumeOffset)
    {
        public string TransferId { get; } = transferId;
        public string RequestId { get; } = requestId;
        public string Path { get; } = path;
        public string FileName { get; } = fileName;
        public long Total { get; } = total;
        public long ResumeOffset { get; } = resumeOffset;
        public CancellationTokenSource Cancel { get; } = new();
        public System.Threading.Channels.Channel<RemoteFileTransferAckPayload> Acks { get; } = System.Threading.Channels.Channel.CreateUnbounded<RemoteFileTransferAckPayload>();
        public Task? Task { get; set; }
    }

    private sealed class Upload(string transferId, string requestId, string target, string partial, string fileName, long total, FileStream stream)
    {
        public string TransferId { get; } = transferId;
        public string RequestId { get; } = requestId;
        public string Target { get; } = target;
        public string Partial { get; } = partial;
        public string FileName { get; } = fileName;
        public long Total { get; } = total;
        public FileStream Stream { get; } = stream;
        public long Written { get; set; }
    }
}
