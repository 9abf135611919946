/*
 * Builds a one-line summary of a signaling payload for logs. SDP and candidate bodies appear only
 * as lengths, and ICE servers only as a count. Candidate details go through WebrtcIceCandidateLog,
 * states through the WebrtcPeerConnectionStates allowlists, and failure-report fields through
 * WebrtcAddIceCandidateFailure helpers.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Log-safe WebRTC signaling diagnostics. Never logs SDP, ICE candidate bodies,
/// tickets, or credentials.
/// </summary>
public static class WebrtcSignalingLog
{
    public static string Describe(WebrtcSignalingPayload payload)
    {
        if (payload is null)
            return "kind=<null>";
        // These are string lengths in characters, not encoded byte sizes, and null counts as 0.
        int sdpBytes = payload.Sdp?.Length ?? 0;
        int candidateBytes = payload.Candidate?.Length ?? 0;
        int iceServerCount = payload.IceServers?.Length ?? 0;
        string summary =
            $"kind={payload.Kind} session={payload.SessionId} " +
            $"sdpBytes={sdpBytes} candidateBytes={candidateBytes} " +
            $"iceServers={iceServerCount} " +
            $"state={payload.State ?? "-"} error={payload.ErrorCode ?? "-"}";
        // This also runs for an ice-candidate kind with no candidate text, in which case Parse
        // yields "unknown" for all three fields.
        if (candidateBytes > 0 ||
            string.Equals(payload.Kind, "ice-candidate", StringComparison.OrdinalIgnoreCase))
        {
            summary += " " + WebrtcIceCandidateLog.Format(
                WebrtcIceCandidateLog.Parse(payload.Candidate));
        }

        // Each state is appended only when it matches an allowlist entry, so missing or unknown
        // values are left out instead of printed.
        string allowedConnection = WebrtcPeerConnectionStates.AllowConnectionState(payload.ConnectionState);
        if (allowedConnection.Length > 0)
            summary += " connectionState=" + allowedConnection;
        string allowedIce = WebrtcPeerConnectionStates.AllowIceConnectionState(payload.IceConnectionState);
        if (allowedIce.Length > 0)
            summary += " iceConnectionState=" + allowedIce;
        string allowedGathering = WebrtcPeerConnectionStates.AllowIceGatheringState(payload.IceGatheringState);
        if (allowedGathering.Length > 0)
            summary += " iceGatheringState=" + allowedGathering;
        // Failure fields are added only when HasReport returns true. The bool? flags print "false"
        // for both false and null, and an index the helper returns as null prints "-".
        if (WebrtcAddIceCandidateFailure.HasReport(payload))
        {
            summary +=
                " iceAddError=" + WebrtcAddIceCandidateFailure.AllowErrorName(payload.IceAddError);
            summary += " hasSdpMid=" +
                       (payload.HasSdpMid is true ? "true" : "false");
            summary += " hasSdpMLineIndex=" +
                       (payload.HasSdpMLineIndex is true ? "true" : "false");
            int? lineIndex =
                WebrtcAddIceCandidateFailure.AllowSdpMLineIndex(payload.SdpMLineIndex);
            summary += " sdpMLineIndex=" +
                       (lineIndex.HasValue ? lineIndex.Value.ToString() : "-");
            summary += " candidateType=" +
                       WebrtcAddIceCandidateFailure.AllowCandidateType(payload.CandidateType);
        }

        return summary;
    }
}
