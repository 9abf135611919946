/*
 * Immutable snapshot of the transport path applied to RDP traffic, with its reason, backlog and
 * acknowledgement figures.
 */
using ZenroTec.Protocol.Transport;

namespace ZenroTec.Protocol.Rdp;

public sealed record RdpPathSelectionState(
    TransportPathKind Applied,
    string Reason,
    PathDecision? Decision,
    int PendingChunks,
    long PendingBytes,
    long AckProgressAgeMs,
    int PeerReplayRounds,
    int PeerPendingChunks,
    long AckStallThresholdMs)
{
    /// <summary>
    /// Builds one diagnostic line. Capacity and loss always print as unknown, and the decision text
    /// after the bar is empty when Decision is null.
    /// </summary>
    public override string ToString()
    {
        return $"rdp path: applied={Applied} reason={Reason} pendingChunks={PendingChunks} "
            + $"pendingBytes={PendingBytes} ackProgressAgeMs={AckProgressAgeMs} peerReplayRounds={PeerReplayRounds} "
            + $"peerPendingChunks={PeerPendingChunks} ackStallThresholdMs={AckStallThresholdMs} "
            + $"capacity=unknown loss=unknown | {(Decision is null ? "" : PathQualitySelector.FormatDecision(Decision))}";
    }
}
