using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.FileHelper;

/// <summary>
/// The agent's end of one session's FileHelper: it makes the pipe (Windows) or socket (Linux,
/// /run/zenrotec-agent/file-helpers), has the agent service start the helper in the user's session
/// (<c>start_file_helper</c>), admits the helper that proves the token (FileHelperPipeHandshake),
/// then carries 005 frames both ways: the viewer's file commands, chunks and acks in, the helper's
/// results, chunks and acks out. In terminal mode (WindowsTerminalSessionLauncher) the helper runs a
/// shell instead: TerminalInput and TerminalResize in, TerminalOutput and a last TerminalClose out.
/// </summary>
internal sealed class FileHelperLink : IAsyncDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
    private const string SocketDirectory = "/run/zenrotec-agent/file-helpers";

    private readonly Stream _stream;
    private readonly Guid _sessionId;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _stop = new();
    private readonly Socket? _listener;
    private readonly string? _socketPath;
    private Task _pump = Task.CompletedTask;

    private FileHelperLink(Stream stream, Guid sessionId, Socket? listener, string? socketPath)
    {
        _stream = stream;
        _sessionId = sessionId;
        _listener = listener;
        _socketPath = socketPath;
    }

    /// <summary>Completes when the helper's connection is gone.</summary>
    public Task Completion => _pump;

    /// <summary>
    /// Starts the helper and waits for it. Throws <see cref="FileHelperStartException"/> with the
    /// service's or the link's reason when it cannot be had.
    /// </summary>
    public static async Task<FileHelperLink> StartAsync(
        Guid sessionId,
        int windowsSessionId,
        string? desktopSessionId,
        Func<AgentControlRequest, CancellationToken, Task<AgentControlResponse>> control,
        Func<MessageType, byte[], Task> onFrame,
        ILogger logger,
        CancellationToken ct,
        bool terminal = false)
    {
        var relaySessionId = sessionId.ToString("N");
        var pipeName = FileHelperPipeNames.Build(relaySessionId);
        var token = FileHelperPipeHandshake.GenerateToken();
        Socket? listener = null;
        string? socketPath = null;
        NamedPipeServerStream? pipe = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                pipe = CreatePipe(pipeName);
            }
            else
            {
                Directory.CreateDirectory(SocketDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
                socketPath = FileHelperPipeNames.BuildUnixSocketPath(pipeName);
                File.Delete(socketPath);
                listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                listener.Bind(new UnixDomainSocketEndPoint(socketPath));
                File.SetUnixFileMode(socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                listener.Listen(2);
            }

            var started = await control(new AgentControlRequest
            {
                Command = "start_file_helper",
                SessionId = relaySessionId,
                FileHelper = new AgentControlFileHelperStartRequest
                {
                    PipeName = pipeName,
                    PipeToken = token,
                    RelaySessionId = relaySessionId,
                    WindowsSessionId = windowsSessionId,
                    DesktopSessionId = desktopSessionId,
                    Terminal = terminal
                }
            }, ct).ConfigureAwait(false);
            if (!started.Ok)
                throw new FileHelperStartException(string.IsNullOrWhiteSpace(started.Message) ? "file_helper_start_failed" : started.Message);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ConnectTimeout);
            Stream stream;
            try
            {
                stream = pipe is not null
                    ? await AcceptPipeAsync(pipe, token, timeout.Token).ConfigureAwait(false)
                    : await AcceptSocketAsync(listener!, token, logger, timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new FileHelperStartException("file_helper_connect_timeout");
            }

            await FileHelperPipeHandshake.WriteReadyAsync(stream, ct).ConfigureAwait(false);
            var link = new FileHelperLink(stream, sessionId, listener, socketPath);
            link._pump = link.PumpAsync(onFrame, logger);
            logger.LogInformation("File helper connected for session {SessionId}.", sessionId);
            return link;
        }
        catch
        {
            listener?.Dispose();
            if (socketPath is not null)
                TryDelete(socketPath);
            if (pipe is not null)
                await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async Task SendAsync(MessageType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(_stream, type, _sessionId, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task PumpAsync(Func<MessageType, byte[], Task> onFrame, ILogger logger)
    {
        await Task.Yield();
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var read = await FrameIo.ReadFrameOwnedAsync(_stream, _stop.Token).ConfigureAwait(false);
                if (read is null)
                    break;
                byte[] payload;
                using (read.Value.Owner)
                    payload = read.Value.Frame.Payload.ToArray();
                await onFrame(read.Value.Frame.MessageType, payload).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
            logger.LogDebug(ex, "File helper link of {SessionId} ended.", _sessionId);
        }
    }

    private static async Task<Stream> AcceptSocketAsync(Socket listener, string token, ILogger logger, CancellationToken ct)
    {
        while (true)
        {
            var socket = await listener.AcceptAsync(ct).ConfigureAwait(false);
            var stream = new NetworkStream(socket, ownsSocket: true);
            if (await FileHelperPipeHandshake.ReadHelloAsync(stream, token, ct).ConfigureAwait(false))
                return stream;
            logger.LogWarning("File helper socket: a client without the session token was refused.");
            await stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private static async Task<Stream> AcceptPipeAsync(NamedPipeServerStream pipe, string token, CancellationToken ct)
    {
        await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
        if (!await FileHelperPipeHandshake.ReadHelloAsync(pipe, token, ct).ConfigureAwait(false))
            throw new FileHelperStartException("file_helper_handshake_failed");
        return pipe;
    }

    /// <summary>SYSTEM and the interactive users (the helper runs as the session's user), one instance.</summary>
    private static NamedPipeServerStream CreatePipe(string pipeName)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _stream.DisposeAsync().ConfigureAwait(false);
        try { await _pump.ConfigureAwait(false); } catch { }
        _listener?.Dispose();
        if (_socketPath is not null)
            TryDelete(_socketPath);
        _stop.Dispose();
    }
}

/// <summary>Why a FileHelper could not be had; the message is the code the viewer gets.</summary>
internal sealed class FileHelperStartException(string code) : Exception(code);
