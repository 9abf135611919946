using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>What the agent can show: its displays, Windows sessions and desktop sessions.</summary>
public sealed record CaptureTargetList(
    bool Ok,
    string Message,
    IReadOnlyList<CaptureDisplayDescriptor> Displays,
    IReadOnlyList<WindowsSessionDescriptor> Sessions,
    IReadOnlyList<DesktopSessionDescriptor> DesktopSessions);

/// <summary>
/// One capture-mode connection to an agent (screen view, files, tasks, terminal) over
/// <see cref="ConnectionRouter"/>: the session is opened deferred, then the viewer asks for the
/// capture targets (agent query), opens the capture (ViewerOpenSession) and exchanges
/// <see cref="MessageType.CaptureFrame"/> / <see cref="MessageType.CaptureInput"/> frames carrying
/// 005 <see cref="CaptureProtocol"/> frames. File and task commands are request/answer pairs
/// matched by request id; file chunks and acks, terminal output and notices are events. Written
/// without WPF types.
/// </summary>
public sealed class CaptureClientService : IDisposable
{
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);
    private const string ListCaptureTargetsQuery = "list_capture_targets";

    private readonly ConnectionRouter _router;
    private readonly ILogger<CaptureClientService> _logger;
    private readonly SemaphoreSlim _write = new(1, 1);
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RemoteFileCommandResultPayload>> _fileCommands = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<RemoteTaskCommandResultPayload>> _taskCommands = new();
    private TaskCompletionSource<CaptureTargetsPayload>? _targets;
    private ConnectResult? _connection;
    private CancellationTokenSource? _readerCts;
    private Task? _reader;
    private long _framesRendered;

    public CaptureClientService(ConnectionRouter router, ILogger<CaptureClientService> logger)
    {
        _router = router;
        _logger = logger;
    }

    public event Action<PooledPixelBuffer>? VideoFrameReceived;
    internal event Action<CaptureStreamHudSnapshot>? StreamHudUpdated;
    public event Action<CaptureDisplayLayoutPayload>? DisplayLayoutReceived;
    public event Action<bool, int, int>? CursorStateReceived;
    public event Action<int, int, int, int, byte[]>? RoiSurfaceReceived;
    public event Action<System.Drawing.Rectangle[]>? DirtyRectsReceived;
    public event Action<(int DstX, int DstY, int SrcX, int SrcY, int Width, int Height)[]>? MoveRectsReceived;
    public event Action? DesktopResetReceived;
    public event Action<string>? NoticeReceived;
    public event Action<string>? FatalErrorReceived;
    public event Action<ClipboardManifest>? ClipboardManifestReceived;
    public event Action<bool, string>? AudioStateReceived;
    public event Action<ReadOnlyMemory<short>, int, int>? AudioPcmDecoded;
    public event Action<RemoteFileTransferChunkPayload>? FileTransferChunkReceived;
    public event Action<RemoteFileTransferAckPayload>? FileTransferAckReceived;

    /// <summary>UTF-8 output of the open terminal.</summary>
    public event Action<byte[]>? TerminalOutputReceived;

    /// <summary>The terminal was closed by the agent.</summary>
    public event Action? TerminalClosed;

    public Guid SessionId => _connection?.SessionId ?? Guid.Empty;
    public int AudioSampleRate { get; private set; }
    public int AudioChannels { get; private set; }
    public bool IsConnected => _connection is not null;

    public Task ConnectAsync(ViewerConnectionParams connection, CancellationToken ct) => ConnectAsync(connection, "capture", ct);

    /// <summary>Opens the relay (or direct) session with the session open deferred; the reader starts.</summary>
    public async Task ConnectAsync(ViewerConnectionParams connection, string launchMode, CancellationToken ct)
    {
        await DisconnectAsync("reconnect").ConfigureAwait(false);
        var result = await _router.ConnectAsync(
                connection.RelayHost,
                connection.RelayPort,
                connection.TargetAgentId,
                connection.Token,
                connection.ConnectionId,
                launchMode,
                deferSessionOpen: true,
                status: null,
                ct)
            .ConfigureAwait(false);
        _connection = result;
        _readerCts = new CancellationTokenSource();
        _reader = ReadLoopAsync(result, _readerCts.Token);
    }

    public async Task<CaptureTargetList> ListWindowsSessionsAsync(CancellationToken ct = default)
    {
        var pending = new TaskCompletionSource<CaptureTargetsPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        _targets = pending;
        await SendJsonAsync(MessageType.AgentQuery, new AgentQueryPayload { Query = ListCaptureTargetsQuery }, ct).ConfigureAwait(false);
        var answer = await pending.Task.WaitAsync(CommandTimeout, ct).ConfigureAwait(false);
        var desktopSessions = answer.DesktopSessions
            .Select(element => element.Deserialize<DesktopSessionDescriptor>(ProtocolJson.Options))
            .OfType<DesktopSessionDescriptor>()
            .ToList();
        return new CaptureTargetList(answer.Ok, answer.Message, answer.Layout?.Displays ?? [], answer.Sessions, desktopSessions);
    }

    /// <summary>Asks the agent to start the capture of a session and display.</summary>
    public Task OpenCaptureAsync(
        ViewerConnectionParams connection,
        int session,
        string desktop,
        string displayMode,
        CaptureDisplayDescriptor? display,
        CancellationToken ct = default,
        string? desktopSessionId = null)
    {
        var open = new OpenSessionPayload
        {
            Token = connection.Token,
            SessionId = SessionId.ToString("N"),
            CaptureTargetSessionId = session,
            DesktopSessionId = desktopSessionId,
            CaptureDesktop = string.IsNullOrWhiteSpace(desktop) ? "default" : desktop,
            ConnectionId = connection.ConnectionId,
            ViewerMachineName = Environment.MachineName,
            ViewerUserName = Environment.UserName,
            Mode = "capture",
            CaptureDisplayMode = string.IsNullOrWhiteSpace(displayMode) ? "all" : displayMode,
            CaptureDisplayId = display?.Id ?? "",
            CaptureDisplayLeft = display?.Left ?? 0,
            CaptureDisplayTop = display?.Top ?? 0,
            CaptureDisplayWidth = display?.Width ?? 0,
            CaptureDisplayHeight = display?.Height ?? 0,
            CaptureMaxLongEdge = 2560,
            ScreenViewGrantToken = connection.ScreenViewGrantToken ?? "",
            CaptureCapabilities = ["h264", "backpressure", "low-latency", "opus-audio"],
        };
        return SendJsonAsync(MessageType.ViewerOpenSession, open, ct);
    }

    /// <summary>Moves the running capture to another display ("all" = every display).</summary>
    public Task SwitchCaptureAsync(string mode, CaptureDisplayDescriptor? display) =>
        SendJsonAsync(MessageType.AgentQuery, new AgentQueryPayload
        {
            Query = "switch_capture",
            CaptureDisplayMode = string.IsNullOrWhiteSpace(mode) ? "all" : mode,
            CaptureDisplayId = display?.Id ?? "",
            CaptureDisplayLeft = display?.Left ?? 0,
            CaptureDisplayTop = display?.Top ?? 0,
            CaptureDisplayWidth = display?.Width ?? 0,
            CaptureDisplayHeight = display?.Height ?? 0,
        }, CancellationToken.None);

    public Task SendInputAsync(byte[] captureFrame) => SendAsync(MessageType.CaptureInput, captureFrame, CancellationToken.None);

    /// <summary>Presses the keys in order and releases them in reverse order.</summary>
    public async Task SendKeyChordAsync(ushort[] keyCodes)
    {
        foreach (var key in keyCodes)
        {
            await SendInputAsync(CaptureInputFactory.CreateKey(key, true)).ConfigureAwait(false);
        }

        foreach (var key in keyCodes.Reverse())
        {
            await SendInputAsync(CaptureInputFactory.CreateKey(key, false)).ConfigureAwait(false);
        }
    }

    public Task SendCtrlAltDelAsync() => SendInputAsync(CaptureInputFactory.CreateCtrlAltDel());

    public Task SendAudioControlAsync(bool enabled) =>
        SendJsonAsync(MessageType.AgentQuery, new AgentQueryPayload { Query = enabled ? "audio_on" : "audio_off" }, CancellationToken.None);

    public Task SendRoiMagnifierRequestAsync(bool enabled, int left, int top, int width, int height) =>
        SendJsonAsync(MessageType.AgentQuery, new AgentQueryPayload
        {
            Query = enabled ? "roi_on" : "roi_off",
            CaptureDisplayLeft = left,
            CaptureDisplayTop = top,
            CaptureDisplayWidth = width,
            CaptureDisplayHeight = height,
        }, CancellationToken.None);

    public Task SendRemoteOperatorCursorStateAsync(bool enabled) =>
        SendInputAsync(CaptureProtocol.BuildRemoteOperatorCursorInput(enabled, GetRemoteOperatorDisplayName()));

    public async Task<RemoteFileCommandResultPayload> SendFileCommandAsync(RemoteFileCommandPayload command, CancellationToken ct)
    {
        command.RequestId = string.IsNullOrWhiteSpace(command.RequestId) ? Guid.NewGuid().ToString("N") : command.RequestId;
        var pending = new TaskCompletionSource<RemoteFileCommandResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        _fileCommands[command.RequestId] = pending;
        try
        {
            await SendJsonAsync(MessageType.FileManagerCommand, command, ct).ConfigureAwait(false);
            return await pending.Task.WaitAsync(CommandTimeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _fileCommands.TryRemove(command.RequestId, out _);
        }
    }

    public Task SendFileTransferChunkAsync(RemoteFileTransferChunkPayload chunk, CancellationToken ct = default) =>
        SendAsync(MessageType.FileTransferChunk, FileTransferChunkCodec.Encode(chunk), ct);

    public Task SendFileTransferAckAsync(RemoteFileTransferAckPayload ack, CancellationToken ct = default) =>
        SendJsonAsync(MessageType.FileTransferAck, ack, ct);

    public async Task<RemoteTaskCommandResultPayload> SendTaskCommandAsync(RemoteTaskCommandPayload command, CancellationToken ct)
    {
        command.RequestId = string.IsNullOrWhiteSpace(command.RequestId) ? Guid.NewGuid().ToString("N") : command.RequestId;
        var pending = new TaskCompletionSource<RemoteTaskCommandResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
        _taskCommands[command.RequestId] = pending;
        try
        {
            await SendJsonAsync(MessageType.TaskManagerCommand, command, ct).ConfigureAwait(false);
            return await pending.Task.WaitAsync(CommandTimeout, ct).ConfigureAwait(false);
        }
        finally
        {
            _taskCommands.TryRemove(command.RequestId, out _);
        }
    }

    public Task OpenTerminalSessionAsync(ViewerConnectionParams connection, CancellationToken ct) =>
        SendJsonAsync(MessageType.TerminalStart, new TerminalStartPayload(), ct);

    public Task SendTerminalInputAsync(string text) =>
        SendAsync(MessageType.TerminalInput, Encoding.UTF8.GetBytes(text), CancellationToken.None);

    public Task ResizeTerminalAsync(int columns, int rows) =>
        SendJsonAsync(MessageType.TerminalResize, new { columns, rows }, CancellationToken.None);

    public Task CloseTerminalAsync(CancellationToken ct) =>
        SendAsync(MessageType.TerminalClose, ReadOnlyMemory<byte>.Empty, ct);

    public void NoteFrameRendered() => Interlocked.Increment(ref _framesRendered);

    /// <summary>The name the host sees next to the operator's cursor and chat messages.</summary>
    public string GetRemoteOperatorDisplayName() =>
        string.IsNullOrWhiteSpace(Environment.UserName) ? Environment.MachineName : $"{Environment.UserName} ({Environment.MachineName})";

    /// <summary>Closes the session (CloseSession to the agent) and the connection.</summary>
    public async Task DisconnectAsync(string reason)
    {
        var connection = Interlocked.Exchange(ref _connection, null);
        if (connection is null)
        {
            return;
        }

        _logger.LogInformation("Capture client disconnect: session={SessionId}, reason={Reason}", connection.SessionId, reason);
        await FrameIo.TryWriteCloseSessionAsync(connection.Stream, _write, connection.SessionId).ConfigureAwait(false);
        _readerCts?.Cancel();
        try
        {
            await connection.Stream.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
        }

        connection.TcpClient.Dispose();
        if (_reader is not null)
        {
            try
            {
                await _reader.ConfigureAwait(false);
            }
            catch
            {
            }
        }

        FailPending(new IOException("Соединение закрыто."));
    }

    public void Dispose()
    {
        try
        {
            DisconnectAsync("disposed").GetAwaiter().GetResult();
        }
        catch
        {
        }

        _readerCts?.Dispose();
    }

    private async Task ReadLoopAsync(ConnectResult connection, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var received = await FrameIo.ReadFrameOwnedAsync(connection.Stream, ct).ConfigureAwait(false);
                if (received is null)
                {
                    break;
                }

                var (frame, owner) = received.Value;
                using (owner)
                {
                    if (!Dispatch(frame))
                    {
                        break;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture client reader failed");
        }

        FailPending(new IOException("Соединение с агентом прервано."));
        if (!ct.IsCancellationRequested && ReferenceEquals(_connection, connection))
        {
            FatalErrorReceived?.Invoke(ViewerErrorMessages.SessionEndedByHostText);
        }
    }

    /// <summary>False when the session ended.</summary>
    private bool Dispatch(WireFrame frame)
    {
        switch (frame.MessageType)
        {
            case MessageType.CaptureFrame:
                HandleCaptureFrame(frame.Payload.Span);
                break;
            case MessageType.AgentQueryResponse:
                var targets = HandshakeSerialization.FromUtf8Json<CaptureTargetsPayload>(frame.Payload);
                if (targets is not null)
                {
                    if (targets.Layout is not null)
                    {
                        DisplayLayoutReceived?.Invoke(targets.Layout);
                    }

                    _targets?.TrySetResult(targets);
                }

                break;
            case MessageType.FileManagerCommandResult:
                var fileResult = HandshakeSerialization.FromUtf8Json<RemoteFileCommandResultPayload>(frame.Payload);
                if (fileResult is not null && _fileCommands.TryGetValue(fileResult.RequestId, out var fileWaiter))
                {
                    fileWaiter.TrySetResult(fileResult);
                }

                break;
            case MessageType.TaskManagerCommandResult:
                var taskResult = HandshakeSerialization.FromUtf8Json<RemoteTaskCommandResultPayload>(frame.Payload);
                if (taskResult is not null && _taskCommands.TryGetValue(taskResult.RequestId, out var taskWaiter))
                {
                    taskWaiter.TrySetResult(taskResult);
                }

                break;
            case MessageType.FileTransferChunk:
                if (FileTransferChunkCodec.TryDecode(frame.Payload.ToArray(), out var chunk) && chunk is not null)
                {
                    FileTransferChunkReceived?.Invoke(chunk);
                }

                break;
            case MessageType.FileTransferAck:
                var ack = HandshakeSerialization.FromUtf8Json<RemoteFileTransferAckPayload>(frame.Payload);
                if (ack is not null)
                {
                    FileTransferAckReceived?.Invoke(ack);
                }

                break;
            case MessageType.TerminalOutput:
                TerminalOutputReceived?.Invoke(frame.Payload.ToArray());
                break;
            case MessageType.TerminalClose:
                TerminalClosed?.Invoke();
                break;
            case MessageType.SessionNotice:
                var notice = HandshakeSerialization.FromUtf8Json<SessionNoticePayload>(frame.Payload);
                if (!string.IsNullOrWhiteSpace(notice?.Message))
                {
                    NoticeReceived?.Invoke(notice.Message);
                }

                break;
            case MessageType.Error:
                FatalErrorReceived?.Invoke(ViewerErrorMessages.Map(HandshakeSerialization.FromUtf8Json<ErrorPayload>(frame.Payload)!));
                return false;
            case MessageType.CloseSession:
                FatalErrorReceived?.Invoke(ViewerErrorMessages.SessionEndedByHostText);
                return false;
        }

        return true;
    }

    private void HandleCaptureFrame(ReadOnlySpan<byte> payload)
    {
        if (!CaptureProtocol.TryReadFrameHeader(payload, out var type, out var body))
        {
            return;
        }

        switch ((CaptureMessageType)type)
        {
            case CaptureMessageType.DesktopReset:
                DesktopResetReceived?.Invoke();
                break;
            case CaptureMessageType.Clipboard:
                if (ClipboardPayload.TryParseBody(body, out var manifest))
                {
                    ClipboardManifestReceived?.Invoke(manifest);
                }

                break;
            case CaptureMessageType.CaptureFailure:
                if (CaptureProtocol.TryParseCaptureFailureFrame(body, out var failure) && failure is not null)
                {
                    FatalErrorReceived?.Invoke(string.IsNullOrWhiteSpace(failure.Message) ? failure.Code : failure.Message);
                }

                break;
            case CaptureMessageType.VideoConfig:
                if (CaptureProtocol.TryParseVideoConfigFrame(body, out var width, out var height, out _))
                {
                    StreamHudUpdated?.Invoke(new CaptureStreamHudSnapshot(width, height, 0, 0, 0, _connection?.IsDirect, "h264", null));
                }

                break;
        }
    }

    private void FailPending(Exception error)
    {
        foreach (var waiter in _fileCommands.Values)
        {
            waiter.TrySetException(error);
        }

        foreach (var waiter in _taskCommands.Values)
        {
            waiter.TrySetException(error);
        }

        _targets?.TrySetException(error);
    }

    private Task SendJsonAsync<T>(MessageType type, T payload, CancellationToken ct) =>
        SendAsync(type, HandshakeSerialization.ToUtf8Json(payload), ct);

    private async Task SendAsync(MessageType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var connection = _connection ?? throw new InvalidOperationException("Нет подключения к агенту.");
        await _write.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await FrameIo.WriteFrameAsync(connection.Stream, type, connection.SessionId, payload, ct).ConfigureAwait(false);
        }
        finally
        {
            _write.Release();
        }
    }
}
