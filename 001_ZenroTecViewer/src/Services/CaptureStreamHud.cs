/*
 * Turns a CaptureStreamHudSnapshot into short Russian labels joined by " · " for the capture HUD
 * line and its tooltip. EnumerateLineParts yields resolution, fps, bitrate, quality band,
 * connection kind and transport. It skips any part whose value is non-positive, null or
 * unrecognised. EnumerateTooltipParts repeats those parts, then adds decode time, codec, ICE
 * candidate type and fallback reason. Helpers return null when they have nothing to show, so no
 * empty segments appear.
 */
using System.Globalization;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>Compact labels for the Capture HUD — what is on the wire, not internal counters.</summary>
internal static class CaptureStreamHud
{
    /// <summary>
    /// A fixed ru-RU culture makes the megabit value print with a decimal comma on any machine,
    /// e.g. 2500 kbps becomes "2,5 Мбит/с".
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");

    public static string FormatLine(in CaptureStreamHudSnapshot snapshot) =>
        string.Join(" · ", EnumerateLineParts(snapshot));

    public static string FormatTooltip(in CaptureStreamHudSnapshot snapshot) =>
        string.Join(" · ", EnumerateTooltipParts(snapshot));

    /// <summary>
    /// This order is the on-screen order, and the tooltip reuses it as its prefix, so reordering
    /// changes both.
    /// </summary>
    public static IEnumerable<string> EnumerateLineParts(CaptureStreamHudSnapshot snapshot)
    {
        if (snapshot.Width > 0 && snapshot.Height > 0)
            yield return $"{snapshot.Width}×{snapshot.Height}";

        if (snapshot.Fps > 0)
            yield return FormatFps(snapshot.Fps);

        if (snapshot.ReceiveKbps > 0)
            yield return FormatBitrate(snapshot.ReceiveKbps);

        var quality = FormatQuality(snapshot);
        if (quality != null)
            yield return quality;

        var connection = FormatConnection(snapshot.IsDirect);
        if (connection != null)
            yield return connection;

        var transport = FormatTransport(snapshot.Transport);
        if (transport != null)
            yield return transport;
    }

    public static IEnumerable<string> EnumerateTooltipParts(CaptureStreamHudSnapshot snapshot)
    {
        foreach (var part in EnumerateLineParts(snapshot))
            yield return part;

        if (snapshot.DecodeMs > 0)
            yield return $"декод {snapshot.DecodeMs} мс";

        var codec = FormatCodec(snapshot);
        if (codec != null)
            yield return codec;

        var ice = FormatIce(snapshot.IceCandidateType);
        if (ice != null)
            yield return ice;

        var fallback = FormatFallback(snapshot.FallbackReason);
        if (fallback != null)
            yield return fallback;
    }

    /// <summary>Human quality band from resolution, fps and measured bitrate — not a raw codec name.</summary>
    public static string? FormatQuality(in CaptureStreamHudSnapshot snapshot)
    {
        // All four measurements must be positive; if any is missing, no band is shown rather than
        // a misleading low one.
        if (snapshot.Width <= 0 || snapshot.Height <= 0 || snapshot.Fps <= 0 || snapshot.ReceiveKbps <= 0)
            return null;

        // The long edge, fps and bitrate each score 0–2, for a total of 0–6. For example,
        // 1920×1080 at 30 fps and 2500 kbps scores 2+2+1 = 5, giving "высокое"; a total of 3–4
        // gives "среднее".
        var longEdge = Math.Max(snapshot.Width, snapshot.Height);
        var score = 0;
        if (longEdge >= 1600) score += 2;
        else if (longEdge >= 1280) score += 1;

        if (snapshot.Fps >= 24) score += 2;
        else if (snapshot.Fps >= 15) score += 1;

        if (snapshot.ReceiveKbps >= 3500) score += 2;
        else if (snapshot.ReceiveKbps >= 1800) score += 1;

        var band = score >= 5 ? "высокое" : score >= 3 ? "среднее" : "низкое";
        return "качество " + band;
    }

    public static string? FormatConnection(bool? isDirect) => isDirect switch
    {
        true => "Локальная сеть",
        false => "Relay",
        _ => null,
    };

    public static string? FormatTransport(string? transport)
    {
        if (string.Equals(transport, "WebRTC", StringComparison.OrdinalIgnoreCase))
            return "WebRTC";
        if (string.Equals(transport, "TCP", StringComparison.OrdinalIgnoreCase))
            return "TCP";
        return null;
    }

    public static string? FormatIce(string? candidateType)
    {
        var allowed = WebrtcAddIceCandidateFailure.AllowCandidateType(candidateType);
        // Only the four known candidate types produce a label; any other value AllowCandidateType
        // returns hides the ICE segment.
        return allowed is "host" or "srflx" or "prflx" or "relay" ? "ICE " + allowed : null;
    }

    /// <summary>Operator-facing fallback / WebRTC disable label (Russian HUD).</summary>
    public static string? FormatFallback(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return null;

        var line = ViewerWebrtcFallback.FormatHud(reason);
        // Labels that MentionsUpdateAgent flags are dropped from the HUD entirely.
        return ViewerWebrtcFallback.MentionsUpdateAgent(line) ? null : line;
    }

    /// <summary>
    /// Rounds half away from zero and clamps to at least 1, so a positive rate such as 0.4 shows "1
    /// кадр/с", not 0.
    /// </summary>
    public static string FormatFps(double fps) =>
        Math.Max(1, (int)Math.Round(fps, MidpointRounding.AwayFromZero)) + " кадр/с";

    public static string FormatBitrate(int kbps) =>
        kbps >= 1000
            ? (kbps / 1000.0).ToString("0.0", Ru) + " Мбит/с"
            : kbps + " кбит/с";

    private static string? FormatCodec(in CaptureStreamHudSnapshot snapshot)
    {
        var codec = (snapshot.VideoCodec ?? "").Trim();
        if (codec.Length == 0)
            return null;

        if (codec.Equals("h264", StringComparison.OrdinalIgnoreCase))
            codec = "H.264";

        var encoder = (snapshot.Encoder ?? "").Trim();
        // A missing or "software" encoder is left off, so only a named encoder is appended after
        // the codec.
        if (encoder.Length == 0 || encoder.Equals("software", StringComparison.OrdinalIgnoreCase))
            return codec;

        return codec + " " + encoder;
    }
}
