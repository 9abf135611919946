using System.IO.Pipes;
using System.Net.Sockets;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.FileHelper;

/// <summary>
/// The file helper of one remote session, started by the agent service in the user's session and
/// running as that user: <c>--pipe NAME --pipe-token TOKEN --relay-session ID</c>. It connects to
/// the pipe (Windows) or socket (Linux) the agent made, proves the token, then serves the viewer's
/// file-manager commands and transfers until the agent closes the connection; with <c>--terminal</c>
/// it runs one shell instead (TerminalShellServer).
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var pipe = Argument(args, "--pipe");
        var token = Argument(args, "--pipe-token");
        if (string.IsNullOrWhiteSpace(pipe) || string.IsNullOrWhiteSpace(token))
        {
            Console.Error.WriteLine("usage: --pipe NAME --pipe-token TOKEN --relay-session ID");
            return 2;
        }

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        await using var stream = await ConnectAsync(pipe.Trim(), stop.Token).ConfigureAwait(false);
        await FileHelperPipeHandshake.WriteHelloAsync(stream, token, stop.Token).ConfigureAwait(false);
        if (!await FileHelperPipeHandshake.ReadReadyAsync(stream, stop.Token).ConfigureAwait(false))
        {
            Console.Error.WriteLine("the agent refused the helper");
            return 1;
        }

        // --terminal: this helper runs one shell for the agent's WindowsTerminalSessionLauncher.
        if (args.Contains("--terminal", StringComparer.OrdinalIgnoreCase))
            return await new TerminalShellServer(stream).RunAsync(stop.Token).ConfigureAwait(false);

        await new FileHelperServer(stream).RunAsync(stop.Token).ConfigureAwait(false);
        return 0;
    }

    private static async Task<Stream> ConnectAsync(string pipeName, CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            var client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(10_000, ct).ConfigureAwait(false);
            return client;
        }

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(FileHelperPipeNames.BuildUnixSocketPath(pipeName)), ct).ConfigureAwait(false);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static string? Argument(string[] args, string name)
    {
        var index = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}

/// <summary>Reads the agent's frames and answers them; downloads run beside the read loop, paced by the viewer's acks.</summary>
internal sealed class FileHelperServer
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly FileCommandService _commands = new();
    private readonly FileTransfers _transfers;

    public FileHelperServer(Stream stream)
    {
        _stream = stream;
        _transfers = new FileTransfers(SendAsync);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await FrameIo.ReadFrameOwnedAsync(_stream, ct).ConfigureAwait(false);
                if (read is null)
                    break;
                var (frame, owner) = read.Value;
                using (owner)
                    await DispatchAsync(frame, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException)
        {
        }
        finally
        {
            _transfers.CancelAll();
        }
    }

    private async Task DispatchAsync(WireFrame frame, CancellationToken ct)
    {
        switch (frame.MessageType)
        {
            case MessageType.FileManagerCommand:
                var command = HandshakeSerialization.FromUtf8Json<RemoteFileCommandPayload>(frame.Payload) ?? new RemoteFileCommandPayload();
                var result = Execute(command, frame.SessionId);
                result.RequestId = command.RequestId;
                await SendAsync(MessageType.FileManagerCommandResult, frame.SessionId, HandshakeSerialization.ToUtf8Json(result), ct).ConfigureAwait(false);
                _transfers.StartPendingDownload(result, frame.SessionId);
                break;
            case MessageType.FileTransferChunk:
            case MessageType.FileTransferChunkV2:
                // The viewer sends chunks in codec form; a JSON chunk is read as well.
                var chunk = FileTransferChunkCodec.IsEncoded(frame.Payload.Span)
                    ? FileTransferChunkCodec.TryDecode(frame.Payload, out var decoded) ? decoded : null
                    : HandshakeSerialization.FromUtf8Json<RemoteFileTransferChunkPayload>(frame.Payload);
                if (chunk is not null)
                    await _transfers.OnUploadChunkAsync(chunk, frame.SessionId, ct).ConfigureAwait(false);
                break;
            case MessageType.FileTransferAck:
                var ack = HandshakeSerialization.FromUtf8Json<RemoteFileTransferAckPayload>(frame.Payload);
                if (ack is not null)
                    _transfers.OnDownloadAck(ack);
                break;
        }
    }

    private RemoteFileCommandResultPayload Execute(RemoteFileCommandPayload command, Guid sessionId)
    {
        try
        {
            return (command.Command?.Trim().ToLowerInvariant()) switch
            {
                RemoteFileCommandNames.StartDownload => _transfers.PrepareDownload(command),
                RemoteFileCommandNames.StartUpload => _transfers.StartUpload(command),
                RemoteFileCommandNames.CancelTransfer => _transfers.Cancel(command.TransferId),
                _ => _commands.Execute(command)
            };
        }
        catch (Exception ex) when (FileErrors.TryMap(ex, out var code))
        {
            return new RemoteFileCommandResultPayload { Ok = false, Message = code };
        }
    }

    private async Task SendAsync(MessageType type, Guid sessionId, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(_stream, type, sessionId, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }
}
