/*
 * Turns a client capability list into concrete stream settings. Negotiate returns null unless h264
 * is listed. Otherwise each payload flag is true when its capability string is present, compared
 * without regard to case. Sizes and rates come from the constants below.
 * BrowserCaptureCapabilities.Normalize always adds h264, so Negotiate never returns null for its
 * output.
 */
namespace ZenroTec.Protocol.Capture;

public static class CaptureNegotiation
{
    public const int DefaultMaxLongEdge = 1920;
    public const int DefaultTargetFps = 30;
    public const int DefaultMaxBitrateKbps = 6000;
    /// <summary>
    /// This bitrate ceiling applies when the requested long edge is at least 2560 pixels.
    /// </summary>
    public const int SharpTextMaxBitrateKbps = 9000;
    public const int DefaultGopFrames = 30;
    public const int DefaultAudioSampleRate = 48000;
    public const int DefaultAudioChannels = 2;
    public const int DefaultAudioFrameSizeSamples = 960;
    public const int DefaultAudioBitrateBps = 96000;

    public static CaptureNegotiatedPayload? Negotiate(IReadOnlyList<string>? capabilities, int? maxLongEdge)
    {
        // A null list is treated as empty, which fails the h264 check and yields null.
        var capabilityList = capabilities ?? Array.Empty<string>();
        if (!capabilityList.Any(candidate => string.Equals(candidate, "h264", StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        var backpressure = capabilityList.Any(candidate =>
            string.Equals(candidate, "backpressure", StringComparison.OrdinalIgnoreCase));
        var lowLatency = capabilityList.Any(candidate =>
            string.Equals(candidate, "low-latency", StringComparison.OrdinalIgnoreCase));
        var fixedQuality = capabilityList.Any(candidate =>
            string.Equals(candidate, "fixed-quality", StringComparison.OrdinalIgnoreCase));
        // Any of the three aliases selects the hardware encoder, and the payload names it "nvenc"
        // whichever alias matched.
        var useHardwareEncoder = capabilityList.Any(candidate =>
            string.Equals(candidate, "h264-hw", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate, "nvenc", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(candidate, "hardware", StringComparison.OrdinalIgnoreCase));
        var useUdpVideo = capabilityList.Any(candidate =>
            string.Equals(candidate, "udp-video", StringComparison.OrdinalIgnoreCase));
        var useOpusAudio = capabilityList.Any(candidate =>
            string.Equals(candidate, "opus-audio", StringComparison.OrdinalIgnoreCase));
        var useWebrtcP2p = capabilityList.Any(candidate =>
            string.Equals(candidate, "webrtc-p2p", StringComparison.OrdinalIgnoreCase));
        var supportsPathProbe = capabilityList.Any(candidate =>
            string.Equals(candidate, "path-probe", StringComparison.OrdinalIgnoreCase));
        // A null, zero or negative request falls back to 1920. For example, null gives 1920 and
        // 3840 stays 3840, since there is no upper clamp.
        var requestedMaxLongEdge = maxLongEdge is > 0 ? maxLongEdge.Value : DefaultMaxLongEdge;
        // For example, 2560 or 3840 gets 9000 kbps, while 1920 or 2559 gets 6000.
        var maxBitrateKbps = requestedMaxLongEdge >= 2560 ? SharpTextMaxBitrateKbps : DefaultMaxBitrateKbps;
        // Without opus-audio, the audio codec is empty and every audio number is zero. With it,
        // the stream uses Opus at 48 kHz, stereo, 96 kbps, with 960-sample frames (20 ms at 48
        // kHz).
        return new CaptureNegotiatedPayload
        {
            VideoCodec = "h264",
            Profile = "baseline",
            MaxLongEdge = requestedMaxLongEdge,
            TargetFps = DefaultTargetFps,
            MaxBitrateKbps = maxBitrateKbps,
            GopFrames = DefaultGopFrames,
            Backpressure = backpressure,
            LowLatency = lowLatency,
            FixedQuality = fixedQuality,
            Encoder = useHardwareEncoder ? "nvenc" : "software",
            UseUdpVideo = useUdpVideo,
            UseWebrtcP2p = useWebrtcP2p,
            SupportsPathProbe = supportsPathProbe,
            SupportsTcpPathProbeV2 = capabilityList.Any(candidate =>
                string.Equals(candidate, "tcp-path-probe-v2", StringComparison.OrdinalIgnoreCase)),
            AudioCodec = useOpusAudio ? "opus" : "",
            AudioSampleRate = useOpusAudio ? DefaultAudioSampleRate : 0,
            AudioChannels = useOpusAudio ? DefaultAudioChannels : 0,
            AudioFrameSizeSamples = useOpusAudio ? DefaultAudioFrameSizeSamples : 0,
            AudioBitrateBps = useOpusAudio ? DefaultAudioBitrateBps : 0
        };
    }

    /// <summary>
    /// The match ignores case, and null gives false.
    /// </summary>
    public static bool IsH264(string? videoCodec)
    {
        return string.Equals(videoCodec, "h264", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsOpusAudio(string? audioCodec)
    {
        return string.Equals(audioCodec, "opus", StringComparison.OrdinalIgnoreCase);
    }
}
