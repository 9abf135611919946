/*
 * Immutable snapshot of stream statistics and connection details for the heads-up display.
 */
namespace ZenroTec.Viewer.Services;

internal readonly record struct CaptureStreamHudSnapshot(
    int Width,
    int Height,
    double Fps,
    int ReceiveKbps,
    int DecodeMs,
    bool? IsDirect,
    string? VideoCodec,
    string? Encoder,
    string? Transport = null,
    string? IceCandidateType = null,
    string? FallbackReason = null);
