/*
 * Plain payloads for the capture protocol: one describes a capture failure, the other holds the
 * settings chosen by CaptureNegotiation.Negotiate. Defaults come from the negotiation constants,
 * so a payload built by hand still describes 1920-edge, 30 fps, 6000 kbps H.264 baseline with
 * software encoding and no audio.
 */
namespace ZenroTec.Protocol.Capture;

public sealed class CaptureFailurePayload
{
    /// <summary>
    /// When no code is set, the failure reports the first-frame timeout case.
    /// </summary>
    public string Code { get; set; } = "capture_first_frame_timeout";

    public string Message { get; set; } = string.Empty;
}

public sealed class CaptureNegotiatedPayload
{
    public bool Backpressure { get; set; }

    public bool LowLatency { get; set; }

    public string VideoCodec { get; set; } = "h264";

    public string Profile { get; set; } = "baseline";

    public int MaxLongEdge { get; set; } = CaptureNegotiation.DefaultMaxLongEdge;

    public int TargetFps { get; set; } = CaptureNegotiation.DefaultTargetFps;

    public int MaxBitrateKbps { get; set; } = CaptureNegotiation.DefaultMaxBitrateKbps;

    public int GopFrames { get; set; } = CaptureNegotiation.DefaultGopFrames;

    public bool FixedQuality { get; set; }

    public string Encoder { get; set; } = "software";

    public bool UseUdpVideo { get; set; }

    public bool UseWebrtcP2p { get; set; }

    public bool SupportsPathProbe { get; set; }

    public bool SupportsTcpPathProbeV2 { get; set; }

    public string AudioCodec { get; set; } = "";

    public int AudioSampleRate { get; set; }

    public int AudioChannels { get; set; }

    public int AudioFrameSizeSamples { get; set; }

    public int AudioBitrateBps { get; set; }
}
