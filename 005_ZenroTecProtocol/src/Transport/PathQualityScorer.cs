/*
 * Two immutable records carry path-selection results: one path's quality score with its sub-scores
 * and raw metrics, and a decision holding the selected path, whether to switch, and every path's
 * score.
 */
using System.Collections.Generic;

namespace ZenroTec.Protocol.Transport;

public sealed record PathQualityScore(
    TransportPathKind Kind,
    bool Eligible,
    string BlockReason,
    double Overall,
    double CapacityScore,
    double LatencyScore,
    double LossScore,
    double FpsScore,
    double StabilityScore,
    double RttBlendedMs,
    double ThroughputP10Kbps,
    double LossAvgPercent,
    double FpsMedian,
    int SampleCount,
    int FreshSampleCount,
    long NewestSampleAgeMs)
{
    /// <summary>
    /// Stays "unknown" unless set through an object initializer.
    /// </summary>
    public string RouteType { get; init; } = "unknown";

    /// <summary>
    /// 链路抖动（毫秒），NaN 表示无数据。
    /// </summary>
    public double JitterMs { get; init; } = double.NaN;
}

public sealed record PathDecision(
    TransportPathKind Selected,
    TransportPathKind? Current,
    bool ShouldSwitch,
    string Reason,
    int DecisionVersion,
    IReadOnlyList<PathQualityScore> Scores)
{
    /// <summary>
    /// Not a constructor parameter, so it stays default unless set with an initializer.
    /// </summary>
    public PathSelectorState State { get; init; }
}
