/*
 * Holds the H.264 RTP payload settings offered to the viewer, and checks a remote codec's name and
 * format parameters against them.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>H.264 SDP format expected by viewer WebRTC (<c>browser.js</c>).</summary>
public static class WebrtcH264RtpFormat
{
    public const int PayloadType = 96;
    public const int ClockRate = 90000;
    public const string CodecName = "H264";
    public const string Parameters = "level-asymmetry-allowed=1;packetization-mode=1;profile-level-id=42e01f";

    public static bool IsH264CodecName(string? name)
    {
        // Null never matches.
        return string.Equals(name, CodecName, StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasRequiredParameters(string? parameters)
    {
        if (string.IsNullOrWhiteSpace(parameters))
        {
            return false;
        }

        // Spaces are removed and case is folded, so "Packetization-Mode = 1" matches.
        // level-asymmetry-allowed is not required.
        var normalized = parameters.Replace(" ", "", StringComparison.Ordinal).ToLowerInvariant();
        return normalized.Contains("packetization-mode=1", StringComparison.Ordinal)
               && normalized.Contains("profile-level-id=42e01f", StringComparison.Ordinal);
    }
}
