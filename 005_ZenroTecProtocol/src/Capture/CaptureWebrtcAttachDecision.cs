/*
 * Maps capture session flags to WebRTC attach reason codes. ForAttach checks the factory switch,
 * then P2P negotiation, then the ticket, so the first failing check decides the code. The bool
 * helpers are pure conjunctions with no shared state.
 */
namespace ZenroTec.Protocol.Capture;

public static class CaptureWebrtcAttachDecision
{
    public const string Attach = "attach";
    public const string FactoryDisabled = "factory_disabled";
    public const string NotNegotiated = "not_negotiated";
    public const string TicketMissing = "ticket_missing";
    public const string FactoryReturnedNull = "factory_returned_null";
    public const string SessionBusy = "session_busy";
    public const string NegotiationFailed = "webrtc_negotiation_failed";

    /// <summary>
    /// Example: factory enabled, P2P negotiated, no ticket gives "ticket_missing"; with every flag
    /// false it gives "factory_disabled".
    /// </summary>
    public static string ForAttach(bool factoryEnabled, bool useWebrtcP2p, bool ticketPresent)
    {
        if (!factoryEnabled)
            return FactoryDisabled;
        if (!useWebrtcP2p)
            return NotNegotiated;
        if (!ticketPresent)
            return TicketMissing;
        return Attach;
    }

    public static bool ShouldKeepNegotiatedP2p(bool agentWebRtcEnabled, bool negotiatedP2p, bool ticketPresent) =>
        agentWebRtcEnabled && negotiatedP2p && ticketPresent;

    public static bool ShouldStartBrowserPeer(bool portalEnabled, bool agentUseWebrtcP2p, bool ticketPresent) =>
        portalEnabled && agentUseWebrtcP2p && ticketPresent;

    /// <summary>
    /// True only when the portal is enabled, the browser advertised P2P and a ticket was issued,
    /// yet the agent did not take P2P.
    /// </summary>
    public static bool IsNegotiationFailed(
        bool portalEnabled,
        bool browserAdvertisedP2p,
        bool ticketIssued,
        bool agentUseWebrtcP2p) =>
        portalEnabled && browserAdvertisedP2p && ticketIssued && !agentUseWebrtcP2p;
}
