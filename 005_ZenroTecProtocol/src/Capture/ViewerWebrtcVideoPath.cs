namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Decides whether the viewer should decode TCP video frames vs WebRTC H.264 RTP.
/// When WebRTC is live, any TCP video frame is a fallback and must be ignored to avoid a double video path.
/// </summary>
public static class ViewerWebrtcVideoPath
{
    /// <summary>
    /// Exactly one video path is decoded at a time: TCP only while WebRTC media is not live.
    /// </summary>
    public static bool ShouldDecodeTcpVideo(bool webrtcMediaLive)
    {
        return !webrtcMediaLive;
    }

    public static string TransportLabel(bool webrtcMediaLive)
    {
        return webrtcMediaLive ? "WebRTC" : "TCP";
    }
}
