namespace ZenroTec.Agent;

/// <summary>
/// Immutable telemetry snapshot for a connection.
/// </summary>
public readonly record struct AgentConnectionTelemetry(int TotalFiles, int ActiveFiles);

/// <summary>No-op telemetry provider that never reports connection telemetry.</summary>
internal sealed class NullAgentTelemetryProvider : IAgentTelemetryProvider
{
    /// <summary>
    /// Shared instance, since the provider holds no state.
    /// </summary>
    internal static readonly NullAgentTelemetryProvider Instance = new();

    /// <summary>
    /// Null means no telemetry is available, as opposed to a snapshot of zero counts.
    /// </summary>
    public AgentConnectionTelemetry? GetConnectionTelemetry() => null;
}
