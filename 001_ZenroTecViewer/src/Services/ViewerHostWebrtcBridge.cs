using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Capture;
using ZenroTec.Agent.Capture.Webrtc;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// The host side of a screen-view session's WebRTC path: when the viewer advertised a signaling
/// ticket and P2P was negotiated, the capture helper's encoded video also goes to a
/// <see cref="CaptureWebrtcSession"/> (009) as its video sink, and signaling frames from the viewer
/// are handed to it. Without a ticket nothing is attached and video stays on the relay/TCP path.
/// </summary>
internal sealed class ViewerHostWebrtcBridge : IAsyncDisposable
{
    private readonly ILogger _logger;
    private CaptureWebrtcSession? _session;
    private CapturePipeServer? _pipeServer;

    public ViewerHostWebrtcBridge(ILogger logger)
    {
        _logger = logger;
    }

    internal bool TryAttach(Guid sessionId, string? ticket, CaptureNegotiatedPayload negotiated, Stream relayStream, SemaphoreSlim relayWrite, CapturePipeServer pipeServer)
    {
        if (string.IsNullOrWhiteSpace(ticket) || !negotiated.UseWebrtcP2p)
        {
            _logger.LogInformation("Host WebRTC not attached for {SessionId}: ticket={HasTicket}, p2p={P2p}", sessionId, !string.IsNullOrWhiteSpace(ticket), negotiated.UseWebrtcP2p);
            return false;
        }

        var session = new CaptureWebrtcSession(sessionId, ticket, relayStream, relayWrite, pipeServer, _logger);
        pipeServer.SetEncodedVideoSink(session);
        _session = session;
        _pipeServer = pipeServer;
        return true;
    }

    public async Task HandleSignalingAsync(ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var session = _session;
        var signaling = HandshakeSerialization.FromUtf8Json<WebrtcSignalingPayload>(payload);
        if (session is null || signaling is null)
        {
            return;
        }

        await session.HandleSignalingAsync(signaling, ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        var session = Interlocked.Exchange(ref _session, null);
        _pipeServer?.SetEncodedVideoSink(null);
        _pipeServer = null;
        if (session is not null)
        {
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }
}
