/*
 * Builds frame-size, bitrate and frame-rate ceilings for H.264 capture, then picks the TCP or the
 * P2P ceiling depending on whether WebRTC media is live. ForP2p runs each value through the Clamp
 * helpers, where zero or a negative value means the default. ForTcp only replaces non-positive
 * values and caps the frame rate, without range-clamping edge or bitrate.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Adaptive WebRTC quality ceilings for agent H.264 capture (TCP vs P2P).
/// </summary>
public static class CaptureWebrtcQualityPolicy
{
    public const int DefaultMaxLongEdge = 2560;
    public const int DefaultMaxBitrateKbps = 12_000;
    public const int DefaultTargetFps = 30;
    public const int BitrateFloorKbps = 6_000;
    public const int MaxTargetFps = 30;
    public const int MinMaxLongEdge = 1280;
    public const int MaxMaxLongEdge = 2560;

    public static bool ShouldApplyP2pProfile(bool webrtcMediaLive) => webrtcMediaLive;

    public static int ClampMaxLongEdge(int value)
    {
        if (value <= 0)
            return DefaultMaxLongEdge;
        // Example: 800 becomes 1280, 3840 becomes 2560, and 0 becomes the default 2560.
        return Math.Clamp(value, MinMaxLongEdge, MaxMaxLongEdge);
    }

    public static int ClampMaxBitrateKbps(int value)
    {
        if (value <= 0)
            return DefaultMaxBitrateKbps;
        // Keeps bitrate within 6000 to 12000 kbps; for example 20000 gives 12000 and 3000 gives
        // 6000.
        return Math.Clamp(value, BitrateFloorKbps, DefaultMaxBitrateKbps);
    }

    public static int ClampTargetFps(int value)
    {
        if (value <= 0)
            return DefaultTargetFps;
        // Positive rates below 15 are raised to 15; for example 10 gives 15 and 60 gives 30.
        return Math.Clamp(value, 15, MaxTargetFps);
    }

    public static CaptureWebrtcQualityCeiling ForP2p(
        int maxLongEdge = 0,
        int maxBitrateKbps = 0,
        int targetFps = 0) =>
        new(
            ClampMaxLongEdge(maxLongEdge),
            ClampMaxBitrateKbps(maxBitrateKbps),
            ClampTargetFps(targetFps));

    /// <summary>
    /// A non-positive edge falls back to 1920 and a non-positive bitrate to the 6000 floor, but
    /// positive values pass unclamped, so an edge of 4000 stays 4000; fps 0 gives 30 and fps 60
    /// gives 30.
    /// </summary>
    public static CaptureWebrtcQualityCeiling ForTcp(
        int maxLongEdge = 1920,
        int maxBitrateKbps = 6000,
        int targetFps = DefaultTargetFps) =>
        new(
            maxLongEdge > 0 ? maxLongEdge : 1920,
            maxBitrateKbps > 0 ? maxBitrateKbps : BitrateFloorKbps,
            targetFps > 0 ? Math.Min(targetFps, MaxTargetFps) : MaxTargetFps);

    public static CaptureWebrtcQualityCeiling Select(
        bool webrtcMediaLive,
        CaptureWebrtcQualityCeiling tcp,
        CaptureWebrtcQualityCeiling p2p) =>
        webrtcMediaLive ? p2p : tcp;
}

public readonly record struct CaptureWebrtcQualityCeiling(
    int MaxLongEdge,
    int MaxBitrateKbps,
    int TargetFps);
