/*
 * Turns an RDP tunnel snapshot into short HUD strings: a connection label, the receive speed, the
 * session length and a tooltip. Whenever IsDirect is null, each label falls back to a dash
 * placeholder and the tooltip is empty. Bitrate and connection wording come from CaptureStreamHud,
 * and negative rates are clamped to zero before formatting.
 */
using System.Globalization;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// A null IsDirect means the connection state is unknown, and every formatter below then treats the
/// snapshot as having nothing to show.
/// </summary>
internal readonly record struct RdpTunnelHudSnapshot(
    bool? IsDirect,
    int ReceiveKbps,
    int SendKbps,
    TimeSpan Duration,
    string? Transport = null,
    string? FallbackReason = null);

internal static class RdpTunnelHud
{
    private const string Placeholder = "—";

    public static string FormatConnectionLabel(bool? isDirect) =>
        CaptureStreamHud.FormatConnection(isDirect) ?? Placeholder;

    /// <summary>
    /// Only the receive rate is shown here; the send rate appears only in the tooltip.
    /// </summary>
    public static string FormatSpeedLabel(in RdpTunnelHudSnapshot snapshot) =>
        snapshot.IsDirect.HasValue
            ? CaptureStreamHud.FormatBitrate(Math.Max(0, snapshot.ReceiveKbps))
            : Placeholder;

    public static string FormatDurationLabel(in RdpTunnelHudSnapshot snapshot) =>
        snapshot.IsDirect.HasValue ? FormatDuration(snapshot.Duration) : Placeholder;

    public static string FormatTooltip(in RdpTunnelHudSnapshot snapshot)
    {
        // Returns an empty string here, not the placeholder that the labels use.
        if (!snapshot.IsDirect.HasValue)
            return "";

        return string.Join(
            " · ",
            EnumerateTooltipParts(snapshot));
    }

    /// <summary>
    /// Короткое локализованное «сколько длится сессия» (<c>Русский</c> через
    /// <c>CultureInfo.InvariantCulture</c> для числовых компонентов, что единообразно с остальным HUD).
    /// </summary>
    public static string FormatDuration(TimeSpan elapsed)
    {
        // Floors the seconds and clamps negatives to zero, so 59.9 s gives "59 с" and a negative
        // span gives "0 с".
        var totalSeconds = Math.Max(0, (int)Math.Floor(elapsed.TotalSeconds));
        if (totalSeconds < 60)
            return totalSeconds.ToString(CultureInfo.InvariantCulture) + " с";

        // Integer division truncates, so 119 s gives "1 мин".
        var totalMinutes = totalSeconds / 60;
        if (totalMinutes < 60)
            return totalMinutes.ToString(CultureInfo.InvariantCulture) + " мин";

        // For example, 125 minutes gives 2 hours with 5 left over, "2 ч 5 мин", while 120 minutes
        // gives just "2 ч".
        var hours = totalMinutes / 60;
        var minutesRemainder = totalMinutes % 60;
        if (minutesRemainder == 0)
            return hours.ToString(CultureInfo.InvariantCulture) + " ч";

        return hours.ToString(CultureInfo.InvariantCulture) + " ч "
                + minutesRemainder.ToString(CultureInfo.InvariantCulture) + " мин";
    }

    private static IEnumerable<string> EnumerateTooltipParts(RdpTunnelHudSnapshot snapshot)
    {
        // An explicit Transport text replaces the connection label, and the fallback reason
        // appears only when it is non-empty. The parts are joined with " · ", for example "… · ↓ …
        // · ↑ … · 3 мин".
        yield return snapshot.Transport ?? FormatConnectionLabel(snapshot.IsDirect);
        if (!string.IsNullOrEmpty(snapshot.FallbackReason))
            yield return snapshot.FallbackReason!;
        yield return "↓ " + CaptureStreamHud.FormatBitrate(Math.Max(0, snapshot.ReceiveKbps));
        yield return "↑ " + CaptureStreamHud.FormatBitrate(Math.Max(0, snapshot.SendKbps));
        yield return FormatDuration(snapshot.Duration);
    }
}
