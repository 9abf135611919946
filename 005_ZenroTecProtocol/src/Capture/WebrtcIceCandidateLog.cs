/*
 * Extracts three coarse fields from an ICE candidate string for logging: candidate type, transport
 * and TCP type. Parse splits the text on whitespace and maps each found value through a fixed
 * allowlist, so it returns only known literals or "unknown". Format renders the result as
 * key=value pairs.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>Low-cardinality fields safe for candidate / relay-fail logs.</summary>
public readonly record struct WebrtcIceCandidateLogMeta(
    string CandidateType,
    string Transport,
    string TcpType)
{
    public static WebrtcIceCandidateLogMeta Unknown { get; } = new(
        "unknown",
        "unknown",
        "unknown");
}

public static class WebrtcIceCandidateLog
{
    public static WebrtcIceCandidateLogMeta Parse(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            return WebrtcIceCandidateLogMeta.Unknown;
        string text = candidate.Trim();
        if (text.StartsWith("a=", StringComparison.OrdinalIgnoreCase))
            text = text[2..].TrimStart();
        // A null separator array splits on any whitespace, and repeated spaces leave no empty
        // tokens.
        string[] tokens = text.Split(
            (char[]?)null,
            StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0)
            return WebrtcIceCandidateLogMeta.Unknown;

        string type = "unknown";
        string transport = "unknown";
        string tcpType = "unknown";
        // Transport is the third token, after the foundation and the component. For example,
        // "candidate:1 1 UDP 2122 ..." gives "udp".
        if (tokens.Length > 2)
            transport = AllowTransport(tokens[2]);
        // Stops one token short of the end so tokens[i + 1] always exists. A trailing "typ" with
        // no value leaves "unknown", and a repeated keyword later in the string overrides the
        // earlier one.
        for (int i = 0; i < tokens.Length - 1; i++)
        {
            if (tokens[i].Equals("typ", StringComparison.OrdinalIgnoreCase))
            {
                type = AllowCandidateType(tokens[i + 1]);
            }
            else if (tokens[i].Equals("tcptype", StringComparison.OrdinalIgnoreCase))
            {
                tcpType = AllowTcpType(tokens[i + 1]);
            }
        }

        return new WebrtcIceCandidateLogMeta(type, transport, tcpType);
    }

    public static string Format(WebrtcIceCandidateLogMeta meta)
        => $"candidateType={meta.CandidateType} transport={meta.Transport} tcpType={meta.TcpType}";

    /// <summary>
    /// Returns a fixed literal rather than the input, so "HOST" logs as "host" and any other text
    /// logs as "unknown".
    /// </summary>
    private static string AllowCandidateType(string value)
        => value.ToLowerInvariant() switch
        {
            "host" => "host",
            "srflx" => "srflx",
            "prflx" => "prflx",
            "relay" => "relay",
            _ => "unknown",
        };

    private static string AllowTransport(string value)
        => value.ToLowerInvariant() switch
        {
            "udp" => "udp",
            "tcp" => "tcp",
            _ => "unknown",
        };

    private static string AllowTcpType(string value)
        => value.ToLowerInvariant() switch
        {
            "active" => "active",
            "passive" => "passive",
            "so" => "so",
            _ => "unknown",
        };
}
