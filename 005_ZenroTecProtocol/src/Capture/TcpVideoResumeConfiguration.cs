namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Host-side memory of the last video configuration frame, for the frame pump that holds TCP
/// video back while WebRTC carries it: when TCP video resumes, the TCP decoder gets the current
/// configuration again before the next frame.
/// </summary>
public sealed class TcpVideoResumeConfiguration
{
    private byte[]? _lastConfigFrame;
    private bool _suppressed;

    /// <summary>
    /// Call for every frame the helper sends, with the current suppression state. Returns the
    /// stored configuration frame to forward before <paramref name="payload"/> on the first frame
    /// after suppression ends; null otherwise, and when the frame is itself a configuration.
    /// </summary>
    public byte[]? Observe(ReadOnlySpan<byte> payload, bool suppressTcp)
    {
        var isConfig = CaptureProtocol.TryReadFrameHeader(payload, out var type, out _)
            && type == (byte)CaptureMessageType.VideoConfig;
        if (isConfig)
        {
            _lastConfigFrame = payload.ToArray();
        }

        if (suppressTcp)
        {
            _suppressed = true;
            return null;
        }

        if (!_suppressed)
        {
            return null;
        }

        _suppressed = false;
        return isConfig ? null : _lastConfigFrame;
    }
}
