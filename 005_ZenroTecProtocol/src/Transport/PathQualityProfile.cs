/*
 * Declares an immutable per-path measurement sample and a record of scoring weights, thresholds
 * and timings, with two presets that differ in weights, latency bounds, dwell time, emergency RTT
 * and path preference order.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenroTec.Protocol.Transport;

public readonly record struct PathSample(
    long TimestampMs,
    double RttMs,
    double ThroughputKbps,
    double LossPercent,
    double? DecodedFps)
{
    public string RouteType { get; init; } = "unknown";
    /// <summary>
    /// NaN rather than zero marks jitter as not set, so zero stays a real reading.
    /// </summary>
    public double JitterMs { get; init; } = double.NaN;
    public bool CapacityMeasured { get; init; }
    public bool TrafficDemandOnly { get; init; }
    public long CapacityMeasuredAtMs { get; init; }
}

public sealed record PathQualityProfile(
    string Name, double CapacityWeight, double LatencyWeight, double LossWeight,
    double FpsWeight, double StabilityWeight, double CapacitySaturatesAtRatio,
    double LatencyBestMs, double LatencyWorstMs, double LossWorstPercent,
    double UnknownCapacityScore, double UnknownLossScore, double UnknownFpsScore, double UnknownStabilityScore,
    int MinSamples, long MaxSampleAgeMs, double SwitchScoreMargin, long MinDwellMs,
    long WarmupMs, long ProposalExpiryMs, long ApplyFailureCooldownMs, double EmergencyRttMs,
    TransportPathKind[] PreferenceOrder)
{
    /// <summary>
    /// The five weights sum to 1.00 (0.30+0.25+0.20+0.15+0.10), and WebRtc leads the preference
    /// order.
    /// </summary>
    public static PathQualityProfile ScreenView() => new("screen", 0.30, 0.25, 0.20, 0.15, 0.10,
        1.2, 25, 400, 5, 0.5, 0.8, 0.5, 0.9, 4, 10_000, 0.15, 15_000, 5_000, 5_000, 30_000, 600,
        [TransportPathKind.WebRtc, TransportPathKind.LanTcp, TransportPathKind.RelayTcp]);

    /// <summary>
    /// Weights also sum to 1.00, with latency highest and FPS zero; dwell is 30,000 ms against
    /// 15,000 for screen.
    /// </summary>
    public static PathQualityProfile Rdp() => new("rdp", 0.20, 0.40, 0.25, 0.00, 0.15,
        1.2, 15, 350, 5, 0.5, 0.8, 0.5, 0.9, 4, 10_000, 0.15, 30_000, 5_000, 5_000, 30_000, 500,
        [TransportPathKind.LanTcp, TransportPathKind.WebRtc, TransportPathKind.RelayTcp]);
}
