/*
 * Limits WebRTC connectivity to direct paths. Server lists keep only stun: and stuns: URLs, and
 * candidates pass only when their type is host, server-reflexive or peer-reflexive.
 * FilterRemoteSdp applies the candidate rule line by line to a remote description.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Filters ICE servers and candidates to STUN and host/reflexive paths, dropping TURN relay.
/// </summary>
public static class DirectWebrtcIcePolicy
{
    public static bool IsStunUrl(string url) =>
        !string.IsNullOrWhiteSpace(url) &&
        (url.Trim().StartsWith("stun:", StringComparison.OrdinalIgnoreCase) ||
         url.Trim().StartsWith("stuns:", StringComparison.OrdinalIgnoreCase));

    public static WebrtcIceServerDto[] SelectServers(WebrtcIceServerDto[]? servers)
    {
        // Only Urls is set on the rebuilt entries, and servers left with no STUN URL are dropped;
        // duplicate URLs differing only in case collapse to one.
        var list = servers ?? Array.Empty<WebrtcIceServerDto>();
        return list
            .Select(server => new WebrtcIceServerDto
            {
                Urls = (server.Urls ?? Array.Empty<string>())
                    .Where(IsStunUrl)
                    .Select(url => url.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
            })
            .Where(server => server.Urls.Length > 0)
            .ToArray();
    }

    public static bool AllowsCandidate(string candidate)
    {
        var parsed = WebrtcIceCandidateLog.Parse(candidate);
        return parsed.CandidateType is "host" or "srflx" or "prflx";
    }

    public static string? FilterRemoteSdp(string? sdp)
    {
        if (sdp is null)
            return null;
        // Splits on LF after normalizing CRLF, then rejoins with CRLF, so the output uses CRLF
        // even for LF input; non-candidate lines pass through unchanged.
        var lines = sdp.Replace("\r\n", "\n").Split('\n');
        var kept = lines.Where(line =>
        {
            if (!line.StartsWith("a=candidate:", StringComparison.OrdinalIgnoreCase))
                return true;
            // Strips the "a=" prefix so the parser sees the "candidate:" form.
            var candidate = line[2..];
            return AllowsCandidate(candidate);
        });
        return string.Join("\r\n", kept);
    }
}
