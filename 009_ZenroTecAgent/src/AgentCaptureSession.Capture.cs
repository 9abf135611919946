using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Capture;
using ZenroTec.Agent.Capture.Webrtc;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent;

/// <summary>
/// <see cref="MessageType.AgentQueryResponse"/> body of a capture session: the answer to
/// <see cref="CaptureSessionQueries"/> queries and to <see cref="MessageType.ViewerOpenSession"/>
/// (query <c>open_capture</c>). The lists are filled for <c>list_windows_sessions</c>.
/// </summary>
public sealed class CaptureSessionQueryResultPayload
{
    [JsonPropertyName("query")]
    public string Query { get; set; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("sessions")]
    public WindowsSessionDescriptor[] Sessions { get; set; } = [];

    [JsonPropertyName("desktopSessions")]
    public DesktopSessionDescriptor[] DesktopSessions { get; set; } = [];

    [JsonPropertyName("displays")]
    public CaptureDisplayDescriptor[] Displays { get; set; } = [];
}

internal sealed partial class AgentCaptureSession
{
    internal const string OpenCaptureQuery = "open_capture";

    private CapturePipeServer? _pipeServer;
    private ICaptureWebrtcSession? _webrtc;
    private AgentControlCaptureStartRequest? _captureStart;

    private async Task OnCaptureQueryAsync(byte[] payload, CancellationToken ct)
    {
        var query = TryRead<AgentQueryPayload>(payload) ?? new AgentQueryPayload();
        var name = query.Query?.Trim().ToLowerInvariant() ?? "";
        CaptureSessionQueryResultPayload result;
        if (name == CaptureSessionQueries.ListSessions)
        {
            result = await ListSessionsAsync(ct).ConfigureAwait(false);
        }
        else if (name == CaptureSessionQueries.SwitchDisplay)
        {
            if (_captureStart is null)
            {
                result = new CaptureSessionQueryResultPayload { Ok = false, Message = "capture_not_started" };
            }
            else
            {
                _captureStart.CaptureDisplayMode = string.IsNullOrWhiteSpace(query.CaptureDisplayMode) ? "all" : query.CaptureDisplayMode.Trim();
                _captureStart.CaptureDisplayId = query.CaptureDisplayId ?? "";
                _captureStart.CaptureDisplayLeft = query.CaptureDisplayLeft;
                _captureStart.CaptureDisplayTop = query.CaptureDisplayTop;
                _captureStart.CaptureDisplayWidth = query.CaptureDisplayWidth;
                _captureStart.CaptureDisplayHeight = query.CaptureDisplayHeight;
                var started = await ControlAsync(new AgentControlRequest { Command = "start_capture", Capture = _captureStart }, ct).ConfigureAwait(false);
                result = new CaptureSessionQueryResultPayload { Ok = started.Ok, Message = started.Message };
            }
        }
        else
        {
            result = new CaptureSessionQueryResultPayload { Ok = false, Message = "unknown_query" };
        }

        result.Query = name;
        await SendAsync(MessageType.AgentQueryResponse, HandshakeSerialization.ToUtf8Json(result), ct).ConfigureAwait(false);
    }

    /// <summary>User sessions the capture can show: Windows sessions and displays, and on Linux the desktop sessions.</summary>
    private async Task<CaptureSessionQueryResultPayload> ListSessionsAsync(CancellationToken ct)
    {
        var windows = await ControlAsync(new AgentControlRequest { Command = "list_windows_sessions" }, ct).ConfigureAwait(false);
        var result = new CaptureSessionQueryResultPayload
        {
            Ok = windows.Ok,
            Message = windows.Message,
            Sessions = windows.WindowsSessions ?? [],
            Displays = windows.Displays ?? []
        };
        if (OperatingSystem.IsLinux())
        {
            var desktops = await ControlAsync(new AgentControlRequest { Command = "list_desktop_sessions" }, ct).ConfigureAwait(false);
            result.Ok = desktops.Ok;
            result.Message = desktops.Message;
            result.DesktopSessions = desktops.DesktopSessions ?? [];
        }

        return result;
    }

    /// <summary>
    /// Starts (or moves) the screen capture: the capture endpoints are made here, then the agent
    /// service starts the helper in the chosen user session, which connects to them.
    /// </summary>
    private async Task OnOpenCaptureAsync(byte[] payload, CancellationToken ct)
    {
        var open = TryRead<OpenSessionPayload>(payload) ?? new OpenSessionPayload();
        var result = new CaptureSessionQueryResultPayload { Query = OpenCaptureQuery };
        if (!SessionPermissionGate.IsEnabled(_sessionId, SessionPermissionId.ScreenView))
        {
            result.Message = "permission_denied:" + SessionPermissionId.ScreenView;
        }
        else
        {
            if (open.CaptureTargetSessionId > 0)
                _windowsSessionId = open.CaptureTargetSessionId;
            if (!string.IsNullOrWhiteSpace(open.DesktopSessionId))
                _desktopSessionId = open.DesktopSessionId.Trim();
            var negotiated = _negotiated ?? CaptureNegotiation.Negotiate(["h264"], open.CaptureMaxLongEdge)!;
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
                CaptureMaxLongEdge = open.CaptureMaxLongEdge > 0 ? open.CaptureMaxLongEdge : negotiated.MaxLongEdge,
                CaptureTargetFps = negotiated.TargetFps,
                CaptureMaxBitrateKbps = negotiated.MaxBitrateKbps,
                CaptureGopFrames = negotiated.GopFrames,
                CaptureBackpressure = negotiated.Backpressure,
                CaptureFixedQuality = negotiated.FixedQuality,
                CaptureEncoder = negotiated.Encoder,
                CaptureAudioCodec = negotiated.AudioCodec
            };

            try
            {
                EnsurePipeServer();
                var started = await ControlAsync(new AgentControlRequest { Command = "start_capture", Capture = _captureStart }, ct).ConfigureAwait(false);
                result.Ok = started.Ok;
                result.Message = started.Message;
                if (!started.Ok)
                {
                    _logger.LogWarning("Capture session {SessionId}: capture helper not started: {Message}", _sessionId, started.Message);
                    _captureStart = null;
                    await DisposePipeServerAsync().ConfigureAwait(false);
                }
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Capture session {SessionId}: capture endpoints could not be made.", _sessionId);
                result.Message = "capture_endpoint_unavailable";
                _captureStart = null;
                await DisposePipeServerAsync().ConfigureAwait(false);
            }
        }

        await SendAsync(MessageType.AgentQueryResponse, HandshakeSerialization.ToUtf8Json(result), ct).ConfigureAwait(false);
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
            recoverStartup: async _ =>
            {
                var restarted = await ControlAsync(new AgentControlRequest { Command = "restart_capture", SessionId = _sessionKey }, CancellationToken.None).ConfigureAwait(false);
                return restarted.Ok;
            });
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
