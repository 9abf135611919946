namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Viewer-side gate for <c>viewer-capabilities.webrtcP2p</c>.
/// Agent offerer starts only after CAPTURE_NEGOTIATED and when advertised, use_webrtc_p2p, and ticket are all present.
/// </summary>
public static class ViewerWebrtcAdvertiseDecision
{
    /// <summary>
    /// Direct connections never advertise WebRTC P2P, and neither do sessions with no ICE servers.
    /// </summary>
    public static bool ShouldAdvertise(bool isDirect, bool iceServersAvailable)
    {
        return !isDirect && iceServersAvailable;
    }

    public static bool ShouldAdvertise(bool isDirect, WebrtcIceServerDto[]? iceServers)
    {
        return ShouldAdvertise(isDirect, HasUsableIceServers(iceServers));
    }

    /// <summary>
    /// Usable means at least one server lists a non-blank URL; null Urls arrays are skipped, not
    /// treated as errors.
    /// </summary>
    public static bool HasUsableIceServers(WebrtcIceServerDto[]? iceServers)
    {
        if (iceServers == null || iceServers.Length == 0)
        {
            return false;
        }

        foreach (var server in iceServers)
        {
            foreach (var url in server.Urls ?? Array.Empty<string>())
            {
                if (!string.IsNullOrWhiteSpace(url))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Whether the agent should start WebRTC offerer after negotiation (viewer + server both gate).
    /// </summary>
    public static bool ShouldStartOfferer(bool advertised, bool agentUseWebrtcP2p, bool ticketPresent)
    {
        // All three must hold; any one missing keeps the agent on TCP video.
        return advertised && agentUseWebrtcP2p && ticketPresent;
    }

    /// <summary>
    /// Capability flags on VIEWER_CAPABILITIES / HELLO. TCP video always included when sender bypass + low-latency are wanted.
    /// </summary>
    public static string[] BuildCaptureCapabilities(bool advertiseWebrtcP2p)
    {
        // The TCP-side flags are the same in both lists; P2P only appends "webrtc-p2p" and
        // "path-probe".
        if (!advertiseWebrtcP2p)
        {
            return ["h264", "backpressure", "low-latency", "h264-hw", "opus-audio"];
        }

        return ["h264", "backpressure", "low-latency", "h264-hw", "opus-audio", "webrtc-p2p", "path-probe"];
    }
}
