/*
 * Reduces a WebRTC teardown or stall reason to a bounded code, then turns that code into the
 * viewer HUD status line. Allow is the single gate: FormatHud formats only what Allow returns, so
 * raw reason text reaches the HUD only when it is short. MentionsUpdateAgent is a separate check
 * on finished text.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Maps WebRTC teardown / stall reasons to viewer HUD copy and TCP video switch.
/// </summary>
public static class ViewerWebrtcFallback
{
    public const string ConnectTimeout = "connect-timeout";
    public const string FirstFrameTimeout = "first-frame-timeout";
    public const string NegotiationFailed = "webrtc_negotiation_failed";
    public const string PeerCreateFailed = "webrtc_peer_create_failed";
    public const string RemoteSdpFailed = "webrtc_remote_sdp_failed";
    public const string Failed = "failed";
    public const string Closed = "closed";
    public const string TcpRecover = "tcp-recover";
    public const string Fallback = "fallback";
    public const string IceUnavailable = "ice_unavailable";
    public const string PortalUnreachable = "portal_unreachable";

    public static string Allow(string? reason)
    {
        // An empty sanitized result becomes Fallback.
        var trimmed = WebrtcPeerConnectionStates.SanitizeErrorCode(reason);
        if (trimmed.Length == 0)
        {
            return Fallback;
        }

        // Listed codes map to themselves, and any other code of up to 32 characters passes through
        // unchanged. So PortalUnreachable, which has no arm of its own, still survives as itself,
        // while a 33-character code collapses to Fallback.
        return trimmed switch
        {
            ConnectTimeout => ConnectTimeout,
            FirstFrameTimeout => FirstFrameTimeout,
            NegotiationFailed => NegotiationFailed,
            PeerCreateFailed => PeerCreateFailed,
            RemoteSdpFailed => RemoteSdpFailed,
            Failed => Failed,
            Closed => Closed,
            TcpRecover => TcpRecover,
            Fallback => Fallback,
            IceUnavailable => IceUnavailable,
            "agent-error" => "agent-error",
            _ => trimmed.Length <= 32 ? trimmed : Fallback,
        };
    }

    /// <summary>Short status line for the viewer HUD while TCP stays on.</summary>
    public static string FormatHud(string? reason)
    {
        var safe = Allow(reason);
        // Only IceUnavailable yields the bare "TCP". Every other code gets the default wording,
        // for example "closed" gives "WebRTC closed — TCP video". The NegotiationFailed arm shows
        // a hyphenated wording instead of its underscore code.
        return safe switch
        {
            FirstFrameTimeout => "WebRTC first-frame-timeout — TCP video",
            ConnectTimeout => "WebRTC connect-timeout — TCP video",
            TcpRecover => "WebRTC tcp-recover — TCP video",
            NegotiationFailed => "WebRTC negotiation-failed — TCP video",
            IceUnavailable => "TCP",
            _ => $"WebRTC {safe} — TCP video",
        };
    }

    /// <summary>True when copy would imply the user must update the agent.</summary>
    public static bool MentionsUpdateAgent(string text)
    {
        // Case-insensitive substring match against one Russian word and two English phrases; any
        // one of them is enough.
        return text.Contains("обновите", StringComparison.OrdinalIgnoreCase)
               || text.Contains("update the agent", StringComparison.OrdinalIgnoreCase)
               || text.Contains("update agent", StringComparison.OrdinalIgnoreCase);
    }
}
