/*
 * Enumerates transport path kinds, path-selector phases from Discovering to Recovered, and handoff
 * states for pending TCP or WebRTC.
 */
namespace ZenroTec.Protocol.Transport;

public enum TransportPathKind
{
    LanTcp,
    RelayTcp,
    WebRtc
}

public enum PathSelectorState
{
    Discovering,
    Probing,
    CandidateSelected,
    Warmup,
    Stable,
    Degraded,
    Switching,
    Recovered
}

public enum TransportHandoffState
{
    Stable,
    PendingTcp,
    PendingWebrtc
}
