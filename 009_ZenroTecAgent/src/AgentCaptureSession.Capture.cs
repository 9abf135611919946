using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Capture;
using ZenroTec.Agent.Capture.Webrtc;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent;

internal sealed partial class AgentCaptureSession
{
    private CapturePipeServer? _pipeServer;
    private ICaptureWebrtcSession? _webrtc;
    private AgentControlCaptureStartRequest? _captureStart;

    /// <summary>
    /// <c>list_capture_targets</c> is answered with the targets; <c>switch_capture</c> moves the
    /// running capture (a failure reaches the viewer as a capture failure frame). Other queries
    /// (sound, magnifier) are the capture helper's and not served here.
    /// </summary>
    private async Task OnCaptureQueryAsync(byte[] payload, CancellationToken ct)
    {
        var query = TryRead<AgentQueryPayload>(payload) ?? new AgentQueryPayload();
        switch (query.Query?.Trim().ToLowerInvariant())
        {
            case CaptureSessionQueries.ListCaptureTargets:
                await SendAsync(MessageType.AgentQueryResponse, HandshakeSerialization.ToUtf8Json(await ListCaptureTargetsAsync(ct).ConfigureAwait(false)), ct).ConfigureAwait(false);
                break;
            case CaptureSessionQueries.SwitchCapture when _captureStart is not null:
                _captureStart.CaptureDisplayMode = string.IsNullOrWhiteSpace(query.CaptureDisplayMode) ? "all" : query.CaptureDisplayMode.Trim();
                _captureStart.CaptureDisplayId = query.CaptureDisplayId ?? "";
                _captureStart.CaptureDisplayLeft = query.CaptureDisplayLeft;
                _captureStart.CaptureDisplayTop = query.CaptureDisplayTop;
                _captureStart.CaptureDisplayWidth = query.CaptureDisplayWidth;
                _captureStart.CaptureDisplayHeight = query.CaptureDisplayHeight;
                var started = await ControlAsync(new AgentControlRequest { Command = "start_capture", Capture = _captureStart }, ct).ConfigureAwait(false);
                if (!started.Ok)
                    await SendCaptureFailureAsync(started.Message, ct).ConfigureAwait(false);
                break;
            default:
                _logger.LogDebug("Capture session {SessionId}: query {Query} not served.", _sessionId, query.Query);
                break;
        }
    }

    /// <summary>Displays and Windows sessions from the agent service, and on Linux its desktop sessions.</summary>
    private async Task<CaptureTargetsPayload> ListCaptureTargetsAsync(CancellationToken ct)
    {
        var windows = await ControlAsync(new AgentControlRequest { Command = "list_windows_sessions" }, ct).ConfigureAwait(false);
        var displays = windows.Displays ?? [];
        var result = new CaptureTargetsPayload
        {
            Ok = windows.Ok,
            Message = windows.Message,
            Sessions = windows.WindowsSessions ?? [],
            Layout = displays.Length == 0 ? null : new CaptureDisplayLayoutPayload
            {
                VirtualLeft = displays.Min(d => d.Left),
                VirtualTop = displays.Min(d => d.Top),
                VirtualWidth = displays.Max(d => d.Left + d.Width) - displays.Min(d => d.Left),
                VirtualHeight = displays.Max(d => d.Top + d.Height) - displays.Min(d => d.Top),
                Displays = displays
            }
        };
        if (OperatingSystem.IsLinux())
        {
            var desktops = await ControlAsync(new AgentControlRequest { Command = "list_desktop_sessions" }, ct).ConfigureAwait(false);
            result.Ok = desktops.Ok;
            result.Message = desktops.Message;
            result.DesktopSessions = (desktops.DesktopSessions ?? [])
                .Select(d => JsonSerializer.SerializeToElement(d, ProtocolJson.Options))
                .ToArray();
        }

        return result;
    }

    /// <summary>The viewer's capture ends with this message (CaptureFailure frame); the session itself stays.</summary>
    private Task SendCaptureFailureAsync(string message, CancellationToken ct)
        => SendAsync(MessageType.CaptureFrame, CaptureProtocol.BuildCaptureFailureFrame("capture_start_failed", message), ct);

    /// <summary>
    /// Starts (or moves) the screen capture: the capture endpoints are made here, then the agent
    /// service starts the helper in the chosen user session, which connects to them. Nothing is
    /// answered but the frames; a refusal is a capture failure frame.
    /// </summary>
    private async Task OnOpenCaptureAsync(byte[] payload, CancellationToken ct)
    {
        var open = TryRead<OpenSessionPayload>(payload) ?? new OpenSessionPayload();
        if (!SessionPermissionGate.IsEnabled(_sessionId, SessionPermissionId.ScreenView))
        {
            await SendCaptureFailureAsync("permission_denied:" + SessionPermissionId.ScreenView, ct).ConfigureAwait(false);
            return;
        }

        if (open.CaptureTargetSessionId > 0)
            _windowsSessionId = open.CaptureTargetSessionId;
        if (!string.IsNullOrWhiteSpace(open.DesktopSessionId))
            _desktopSessionId = open.DesktopSessionId.Trim();
        // The viewer's capabilities come with the open on the relay and with the request on the direct port.
        var negotiated = CaptureNegotiation.Negotiate(open.CaptureCapabilities, open.CaptureMaxLongEdge)
                         ?? _negotiated
                         ?? CaptureNegotiation.Negotiate(["h264"], open.CaptureMaxLongEdge)!;
        _captureStart = new AgentControlCaptureStartRequest
        {
            RelaySessionId = _sessionKey,
            CaptureTargetSessionId = _windowsSessionId,
            DesktopSessionId = _desktopSessionId,
            CaptureDesktop = string.IsNullOrWhiteSpace(open.CaptureDesktop) ? "default" : open.CaptureDesktop.Trim(),
            CaptureDisplayMode = string.IsNullOrWhiteSpace(open.CaptureDisplayMode) ? "all" : open.CaptureDisplayMode.Trim(),
            CaptureDisplayId = open.CaptureDisplayId ?? "",
            CaptureDisplayLeft = open.CaptureDisplayLeft,
            CaptureDisplayTop = open.CaptureDisplayTop,
            CaptureDisplayWidth = open.CaptureDisplayWidth,
            CaptureDisplayHeight = open.CaptureDisplayHeight,
            CaptureMaxLongEdge = negotiated.MaxLongEdge,
            CaptureTargetFps = negotiated.TargetFps,
            CaptureMaxBitrateKbps = negotiated.MaxBitrateKbps,
            CaptureGopFrames = negotiated.GopFrames,
            CaptureBackpressure = negotiated.Backpressure,
            CaptureFixedQuality = negotiated.FixedQuality,
            CaptureEncoder = negotiated.Encoder,
            CaptureAudioCodec = negotiated.AudioCodec
        };

        string? failure;
        try
        {
            EnsurePipeServer();
            var started = await ControlAsync(new AgentControlRequest { Command = "start_capture", Capture = _captureStart }, ct).ConfigureAwait(false);
            failure = started.Ok ? null : started.Message;
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Capture session {SessionId}: capture endpoints could not be made.", _sessionId);
            failure = "capture_endpoint_unavailable";
        }

        if (failure is not null)
        {
            _logger.LogWarning("Capture session {SessionId}: capture helper not started: {Message}", _sessionId, failure);
            _captureStart = null;
            await DisposePipeServerAsync().ConfigureAwait(false);
            await SendCaptureFailureAsync(failure, ct).ConfigureAwait(false);
        }
    }

    private void EnsurePipeServer()
    {
        if (_pipeServer is not null)
            return;
        var server = new CapturePipeServer(
            _sessionId,
            CapturePipeNames.Build(_sessionKey),
            CapturePipeNames.BuildInput(_sessionKey),
            _stream,
            _writeLock,
            _logger,
            recoverStartup: RecoverCaptureStartupAsync);
        server.Start();
        _pipeServer = server;

        // WebRTC video only where the viewer asked for it and the relay gave a signaling ticket;
        // otherwise the frames stay on this connection.
        if (_negotiated?.UseWebrtcP2p == true && !string.IsNullOrWhiteSpace(_webrtcTicket))
        {
            var factory = new CaptureWebrtcSessionFactory(new CaptureWebrtcOptions { Enabled = true, StunUrls = _options.WebRtcStunUrls ?? [] });
            _webrtc = factory.Create(_sessionId, _webrtcTicket, _stream, _writeLock, server, _logger);
            server.SetEncodedVideoSink(_webrtc);
        }
    }

    /// <summary>
    /// The start watchdog's request when the first frame is late: the service's one bounded recovery
    /// (GDI, software encoding) for the helper it watched, refused once that helper is gone or recovered.
    /// </summary>
    internal async Task<bool> RecoverCaptureStartupAsync(int processId)
        => (await ControlAsync(new AgentControlRequest { Command = "recover_capture_startup", SessionId = _sessionKey, ExpectedCaptureProcessId = processId }, CancellationToken.None).ConfigureAwait(false)).Ok;

    private Task OnWebrtcSignalingAsync(byte[] payload, CancellationToken ct)
    {
        var signaling = TryRead<WebrtcSignalingPayload>(payload);
        return signaling is null || _webrtc is null ? Task.CompletedTask : _webrtc.HandleSignalingAsync(signaling, ct);
    }

    private async Task StopCaptureAsync()
    {
        if (_captureStart is not null)
        {
            _captureStart = null;
            await ControlAsync(new AgentControlRequest { Command = "stop_capture", SessionId = _sessionKey }, CancellationToken.None).ConfigureAwait(false);
        }

        await DisposePipeServerAsync().ConfigureAwait(false);
    }

    private async Task DisposePipeServerAsync()
    {
        if (_webrtc is not null)
        {
            _pipeServer?.SetEncodedVideoSink(null);
            await _webrtc.DisposeAsync().ConfigureAwait(false);
            _webrtc = null;
        }

        if (_pipeServer is not null)
        {
            await _pipeServer.DisposeAsync().ConfigureAwait(false);
            _pipeServer = null;
        }
    }
}
