namespace ZenroTec.Protocol.Capture;

/// <summary>KMS capability tokens for screen capture (JPEG MVP vs future H.264).</summary>
public static class CaptureCapabilityNames
{
    /// <summary>
    /// Tokens are matched as exact lowercase strings by both sides.
    /// </summary>
    public const string H264 = "h264";
    public const string Backpressure = "backpressure";
    public const string LowLatency = "low-latency";
    /// <summary>Native H264 encoder was created successfully (Media Foundation HW or x264; not JPEG fallback).</summary>
    public const string H264Hw = "h264-hw";
    public const string WebCodecsH264 = "webcodecs-h264";
    public const string UdpVideo = "udp-video";
    public const string FixedQuality = "fixed-quality";

    /// <summary>Capture provider reported audio capable (optional metadata).</summary>
    public const string OpusAudio = "opus-audio";
    /// <summary>Layer A capture: browser WebRTC P2P path available.</summary>
    public const string WebrtcP2p = "webrtc-p2p";
    /// <summary>TCP capture: viewer may send isMediaLive; host gates only media-live ServerHello.</summary>
    public const string PathProbe = "path-probe";
    /// <summary>TCP capture: host signals PingAck on every 1s PING while receive loop is alive.</summary>
    public const string TcpPathProbeV2 = "tcp-path-probe-v2";
}

public static class ClipboardKinds
{
    public const string Text = "text";
    public const string Image = "image";
    public const string Files = "files";
    public const string Clear = "clear";
}

public static class ClipboardTransferPurposes
{
    public const string Clipboard = "clipboard";
}

/// <summary>
/// Values carry a capture_ prefix so they can be told apart from other error codes.
/// </summary>
public static class CaptureFailureCodes
{
    public const string SoftwareEncoderUnavailable = "capture_software_encoder_unavailable";
    public const string GdiUnavailable = "capture_gdi_unavailable";
    /// <summary>Generic post-start encode/send failure (not MF vs x264; see logs for detail).</summary>
    public const string EncodeFailed = "capture_encode_failed";
    /// <summary>First encoded/displayable frame did not arrive before viewer-side timeout.</summary>
    public const string FirstFrameTimeout = "capture_first_frame_timeout";
}
