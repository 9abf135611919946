/*
 * Turns a raw ICE candidate string and an optional media id and line index into a
 * WebrtcBrowserIceCandidate, or returns false. The input is trimmed, an "a=" SDP attribute prefix
 * is removed and the "candidate:" prefix is added when missing. A missing or unusable mid falls
 * back to "0", and a missing or negative index falls back to 0.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Normalized ICE candidate for browser-side JavaScript <c>addIceCandidate</c>.
/// </summary>
public readonly record struct WebrtcBrowserIceCandidate(
    string Candidate,
    string SdpMid,
    int SdpMLineIndex);

public static class WebrtcIceCandidateFormat
{
    public const string CandidatePrefix = "candidate:";
    public const string DefaultSdpMid = "0";
    public const int DefaultSdpMLineIndex = 0;

    /// <summary>
    /// Accepts SDP a=candidate lines or bare candidate payloads (without line breaks)
    /// and emits a JSON-safe payload for the browser.
    /// </summary>
    public static bool TryNormalizeForBrowser(
        string? rawCandidate,
        string? sdpMid,
        int? sdpMLineIndex,
        out WebrtcBrowserIceCandidate normalized)
    {
        normalized = default;
        if (rawCandidate is null)
            return false;
        if (ContainsLineBreak(rawCandidate))
            return false;

        string candidate = rawCandidate.Trim();
        if (candidate.Length == 0)
            return false;

        // Example: "a=candidate:1 1 udp 5 h 9 typ host" becomes "candidate:1 1 udp 5 h 9 typ
        // host". A lone "a=" ends up empty here and is rejected.
        if (candidate.StartsWith("a=", StringComparison.OrdinalIgnoreCase))
        {
            candidate = candidate[2..].TrimStart();
            if (candidate.Length == 0 || ContainsLineBreak(candidate))
                return false;
        }

        if (!candidate.StartsWith(CandidatePrefix, StringComparison.OrdinalIgnoreCase))
            candidate = CandidatePrefix + candidate;
        // Rejects input that was only the prefix, such as "candidate:" itself, because nothing
        // follows it. A prefix in another case, such as "CANDIDATE:", is kept as written.
        if (candidate.Length <= CandidatePrefix.Length)
            return false;

        string mid = string.IsNullOrWhiteSpace(sdpMid) ? DefaultSdpMid : sdpMid.Trim();
        if (mid.Length == 0 || ContainsLineBreak(mid))
            mid = DefaultSdpMid;

        int lineIndex = sdpMLineIndex ?? DefaultSdpMLineIndex;
        // A negative index is replaced rather than rejected, so a non-null result never carries
        // one.
        if (lineIndex < 0)
            lineIndex = DefaultSdpMLineIndex;

        normalized = new WebrtcBrowserIceCandidate(candidate, mid, lineIndex);
        return true;
    }

    private static bool ContainsLineBreak(string text)
        => text.AsSpan().IndexOfAny('\r', '\n') >= 0;
}
