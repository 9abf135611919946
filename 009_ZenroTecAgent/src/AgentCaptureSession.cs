using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Session;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent;

/// <summary>
/// One capture-mode session (screen view, file manager, terminal, task manager) after admission,
/// whichever way the viewer came (direct port or relay): it answers SessionOpened, then serves the
/// viewer's frames until the viewer closes, the session is kicked or its time limit runs out.
/// Screen view runs through the capture helper's pipe/socket (CapturePipeServer) started by the
/// agent service's <c>start_capture</c>; files through the FileHelper in the user's session
/// (<c>start_file_helper</c>); the terminal through the terminal launcher; tasks in the agent.
/// <para>
/// What the viewer (001 CaptureClientService) sends and gets, all frames carrying the session id:
/// SessionOpened (with the negotiated capture parameters) first; AgentQuery
/// <c>list_capture_targets</c> answered by AgentQueryResponse (<see cref="CaptureTargetsPayload"/>);
/// ViewerOpenSession (OpenSessionPayload) and AgentQuery <c>switch_capture</c> start or move the
/// capture, then CaptureFrame comes from the helper (a CaptureFailure frame when it cannot start) and
/// CaptureInput goes to it. FileManagerCommand → FileManagerCommandResult (same requestId); file
/// chunks travel as FileTransferChunk in FileTransferChunkCodec form, each acknowledged by
/// FileTransferAck, an upload's final chunk answered by a final chunk. TaskManagerCommand →
/// TaskManagerCommandResult.
/// TerminalCapabilities ↔; TerminalStart → TerminalStart (running) or TerminalClose (reason);
/// TerminalInput/TerminalOutput raw bytes; TerminalResize; TerminalClose either way. SessionNotice
/// time warnings; at the limit Error <c>free_session_time_limit</c>; CloseSession at the end.
/// </para>
/// </summary>
internal sealed partial class AgentCaptureSession
{
    /// <summary>A frame as it came from the viewer; null when the viewer's side is gone.</summary>
    internal delegate ValueTask<(MessageType Type, byte[] Payload)?> ReceiveFrame(CancellationToken ct);

    private readonly Guid _sessionId;
    private readonly string _sessionKey;
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeLock;
    private readonly ReceiveFrame _receive;
    private readonly ILogger _logger;
    private readonly AgentOptions _options;
    private readonly string _mode;
    private readonly ITerminalSessionLauncher? _terminalLauncher;
    private readonly IAgentControlClient _control;
    private readonly RemoteTaskManager _tasks = new();
    private readonly CaptureNegotiatedPayload? _negotiated;
    private readonly string _webrtcTicket;
    private int _windowsSessionId;
    private string? _desktopSessionId;

    public AgentCaptureSession(
        Guid sessionId,
        Stream stream,
        SemaphoreSlim writeLock,
        ReceiveFrame receive,
        string mode,
        CaptureNegotiatedPayload? negotiated,
        AgentOptions options,
        ILogger logger,
        ITerminalSessionLauncher? terminalLauncher,
        IAgentControlClient control,
        int windowsSessionId = 0,
        string? desktopSessionId = null,
        string webrtcTicket = "")
    {
        _sessionId = sessionId;
        _sessionKey = sessionId.ToString("N");
        _stream = stream;
        _writeLock = writeLock;
        _receive = receive;
        _mode = string.IsNullOrWhiteSpace(mode) ? ViewerLaunchModes.Capture : mode.Trim().ToLowerInvariant();
        _negotiated = negotiated;
        _options = options;
        _logger = logger;
        _terminalLauncher = terminalLauncher;
        _control = control;
        _windowsSessionId = windowsSessionId;
        _desktopSessionId = string.IsNullOrWhiteSpace(desktopSessionId) ? null : desktopSessionId.Trim();
        _webrtcTicket = webrtcTicket ?? "";
    }

    /// <summary>
    /// Serves the session. <paramref name="opened"/> runs once SessionOpened is written (the
    /// caller counts the session from then on). A zero <paramref name="durationLimit"/> means no limit.
    /// </summary>
    public async Task RunAsync(
        TimeSpan durationLimit,
        DateTimeOffset openedUtc,
        IReadOnlyList<int> warningMinutesBeforeEnd,
        Action opened,
        CancellationToken cancellationToken)
    {
        await SendAsync(MessageType.SessionOpened, HandshakeSerialization.ToUtf8Json(new SessionOpenedPayload
        {
            SessionId = _sessionKey,
            CaptureNegotiated = _negotiated
        }), cancellationToken).ConfigureAwait(false);
        opened();
        _logger.LogInformation("Capture session {SessionId} ({Mode}) opened.", _sessionId, _mode);

        using var limitCts = durationLimit > TimeSpan.Zero ? new CancellationTokenSource(durationLimit) : null;
        using var linked = limitCts is null
            ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
            : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, limitCts.Token);
        var ct = linked.Token;
        if (durationLimit > TimeSpan.Zero)
        {
            _ = SessionDurationWarningScheduler.RunAsync(
                openedUtc,
                durationLimit,
                warningMinutesBeforeEnd,
                (remaining, token) => SendAsync(MessageType.SessionNotice, HandshakeSerialization.ToUtf8Json(SessionNoticeMessages.BuildTimeWarning(remaining)), token),
                ct);
        }

        var viewerClosed = false;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var frame = await _receive(ct).ConfigureAwait(false);
                if (frame is null)
                {
                    viewerClosed = true;
                    break;
                }

                if (!await DispatchAsync(frame.Value.Type, frame.Value.Payload, ct).ConfigureAwait(false))
                {
                    viewerClosed = true;
                    break;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            viewerClosed = true;
            _logger.LogDebug(ex, "Capture session {SessionId}: viewer connection lost.", _sessionId);
        }
        finally
        {
            await StopAllAsync().ConfigureAwait(false);
        }

        var limitReached = limitCts?.IsCancellationRequested == true && !cancellationToken.IsCancellationRequested;
        _logger.LogInformation("Capture session {SessionId} ended ({Reason}).", _sessionId,
            limitReached ? "time limit" : viewerClosed ? "viewer closed" : "stopped");
        if (viewerClosed)
            return;

        using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            if (limitReached)
            {
                var minutes = (int)Math.Round(durationLimit.TotalMinutes);
                await SendAsync(MessageType.Error, HandshakeSerialization.ToUtf8Json(new ErrorPayload
                {
                    Code = ViewerErrorCodes.FreeSessionTimeLimit,
                    Message = $"Free-сеанс завершен: превышен лимит {minutes} минут."
                }), closeCts.Token).ConfigureAwait(false);
            }

            await SendAsync(MessageType.CloseSession, ReadOnlyMemory<byte>.Empty, closeCts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
        {
        }
    }

    /// <summary>Returns false when the viewer ended the session.</summary>
    private async Task<bool> DispatchAsync(MessageType type, byte[] payload, CancellationToken ct)
    {
        switch (type)
        {
            case MessageType.CloseSession:
            case MessageType.Error:
                return false;
            case MessageType.Heartbeat:
                Heartbeat?.Invoke();
                break;
            case MessageType.FileManagerCommand:
                await OnFileCommandAsync(payload, ct).ConfigureAwait(false);
                break;
            case MessageType.FileTransferChunk:
            case MessageType.FileTransferChunkV2:
            case MessageType.FileTransferAck:
                await OnFileTransferFrameAsync(type, payload, ct).ConfigureAwait(false);
                break;
            case MessageType.TaskManagerCommand:
                await OnTaskCommandAsync(payload, ct).ConfigureAwait(false);
                break;
            case MessageType.TerminalCapabilities:
                await OnTerminalCapabilitiesAsync(ct).ConfigureAwait(false);
                break;
            case MessageType.TerminalStart:
                await OnTerminalStartAsync(payload, ct).ConfigureAwait(false);
                break;
            case MessageType.TerminalInput:
                await OnTerminalInputAsync(payload, ct).ConfigureAwait(false);
                break;
            case MessageType.TerminalResize:
                OnTerminalResize(payload);
                break;
            case MessageType.TerminalClose:
                await CloseTerminalAsync("closed_by_viewer", ct).ConfigureAwait(false);
                break;
            case MessageType.AgentQuery:
                await OnCaptureQueryAsync(payload, ct).ConfigureAwait(false);
                break;
            case MessageType.ViewerOpenSession:
                await OnOpenCaptureAsync(payload, ct).ConfigureAwait(false);
                break;
            case MessageType.CaptureInput:
                if (_pipeServer is not null)
                    await _pipeServer.WriteInputToHelperAsync(payload, ct).ConfigureAwait(false);
                break;
            case MessageType.WebrtcSignaling:
                await OnWebrtcSignalingAsync(payload, ct).ConfigureAwait(false);
                break;
            default:
                _logger.LogDebug("Capture session {SessionId}: frame {Type} ignored.", _sessionId, type);
                break;
        }

        return true;
    }

    /// <summary>Viewer heartbeats, for the caller's session list.</summary>
    public Action? Heartbeat { get; init; }

    private async Task OnTaskCommandAsync(byte[] payload, CancellationToken ct)
    {
        var command = TryRead<RemoteTaskCommandPayload>(payload) ?? new RemoteTaskCommandPayload();
        var result = SessionTaskManagerPermission.IsEnabled(_sessionId)
            ? _tasks.Execute(command)
            : new RemoteTaskCommandResultPayload { Ok = false, Message = SessionTaskManagerPermission.DeniedMessage };
        result.RequestId = command.RequestId;
        await SendAsync(MessageType.TaskManagerCommandResult, HandshakeSerialization.ToUtf8Json(result), ct).ConfigureAwait(false);
    }

    private async Task StopAllAsync()
    {
        try { await CloseTerminalAsync(null, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Terminal close failed for {SessionId}.", _sessionId); }
        try { await StopFileHelperAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "File helper stop failed for {SessionId}.", _sessionId); }
        try { await StopCaptureAsync().ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogDebug(ex, "Capture stop failed for {SessionId}.", _sessionId); }
    }

    private async Task SendAsync(MessageType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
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

    private async Task<AgentControlResponse> ControlAsync(AgentControlRequest request, CancellationToken ct)
    {
        try
        {
            return await _control.SendAsync(request, ct).ConfigureAwait(false)
                   ?? new AgentControlResponse { Ok = false, Message = "agent_service_no_answer" };
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or TimeoutException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Agent service control request {Command} failed.", request.Command);
            return new AgentControlResponse { Ok = false, Message = "agent_service_unavailable" };
        }
    }

    private static T? TryRead<T>(byte[] payload) where T : class
    {
        try
        {
            return payload.Length == 0 ? null : HandshakeSerialization.FromUtf8Json<T>(payload);
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }
}
