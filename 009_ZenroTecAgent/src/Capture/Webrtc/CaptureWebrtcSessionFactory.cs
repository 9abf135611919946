using System.Collections.Concurrent;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Capture.Webrtc;

internal sealed class CaptureWebrtcSessionFactory : ICaptureWebrtcSessionFactory
{
    private readonly CaptureWebrtcOptions _options;
    public CaptureWebrtcSessionFactory(CaptureWebrtcOptions options)
    {
        // A null options object means WebRTC is disabled.
        _options = options ?? new CaptureWebrtcOptions();
    }

    public bool Enabled => _options.Enabled;

    public ICaptureWebrtcSession? Create(
        Guid sessionId,
        string ticket,
        Stream relayStream,
        SemaphoreSlim relayWrite,
        CapturePipeServer pipeServer,
        ILogger logger)
    {
        // Without a ticket, signalling could never be checked, so no WebRTC session is created and
        // TCP is used.
        if (!_options.Enabled || string.IsNullOrWhiteSpace(ticket))
        {
            return null;
        }

        return new CaptureWebrtcSession(
            sessionId,
            ticket,
            relayStream,
            relayWrite,
            pipeServer,
            logger,
            _options.StunUrls);
    }
}
