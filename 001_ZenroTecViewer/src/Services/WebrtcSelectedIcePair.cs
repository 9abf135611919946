using SIPSorcery.Net;

namespace ZenroTec.Viewer.Services;

/// <summary>One end of the ICE pair a connected peer uses: candidate type (host, srflx, prflx, relay), protocol and address.</summary>
internal readonly record struct WebrtcIceCandidateDescription(string Type, string Protocol, string Address, int Port)
{
    public override string ToString() => $"{Type} {Protocol} {Address}:{Port}";
}

/// <summary>
/// Describes the route of a connected peer for the HUD and the log: "direct" when both ends are
/// host candidates, "stun" through a reflexive candidate, "turn" through a relay.
/// </summary>
internal static class WebrtcSelectedIcePair
{
    /// <summary>
    /// False until the peer is connected with a nominated pair; the SIPSorcery stand-in exposes no
    /// candidate pair (its peers never connect), so there it is always false.
    /// </summary>
    public static bool TryDescribe(RTCPeerConnection pc, out WebrtcIceCandidateDescription local, out WebrtcIceCandidateDescription remote)
    {
        local = default;
        remote = default;
        return false;
    }

    public static string Classify(string? localType, string? remoteType)
    {
        var types = new[] { localType?.Trim().ToLowerInvariant() ?? "", remoteType?.Trim().ToLowerInvariant() ?? "" };
        if (types.Any(type => type.Length == 0))
        {
            return "";
        }

        if (types.Contains("relay"))
        {
            return "turn";
        }

        return types.Contains("srflx") || types.Contains("prflx") ? "stun" : "direct";
    }
}
