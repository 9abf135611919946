/*
 * Builds Russian "last seen" text for an offline machine. It reports the elapsed time as coarse
 * buckets: moments, minutes, hours, yesterday, days, and then a calendar date. Number words are
 * chosen through Russian plural agreement.
 */
using System.Globalization;

namespace ZenroTec.Protocol;

public static class LastOnlineStatusFormatter
{
    /// <summary>
    /// Supplies the Russian month names for the date-only output at the end of FormatRelative.
    /// </summary>
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    public static string FormatOfflineStatus(DateTimeOffset? lastOnlineUtc, DateTimeOffset? nowUtc = null)
    {
        if (!lastOnlineUtc.HasValue)
        {
            return "Оффлайн";
        }

        return FormatRelative(lastOnlineUtc.Value, nowUtc);
    }

    public static string FormatOfflineDetailMessage(DateTimeOffset? lastOnlineUtc, string unavailableMessage)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(unavailableMessage);

        if (!lastOnlineUtc.HasValue)
        {
            // No timestamp means no prefix, only the caller's message; this overload always
            // measures against the current clock.
            return unavailableMessage;
        }

        return $"ПК был в сети {FormatRelative(lastOnlineUtc.Value)}. {unavailableMessage}";
    }

    public static string FormatRelative(DateTimeOffset lastOnlineUtc, DateTimeOffset? nowUtc = null)
    {
        // Both instants are converted to UTC before subtracting, so the inputs' offsets cannot
        // skew the delta.
        var now = (nowUtc ?? DateTimeOffset.UtcNow).ToUniversalTime();
        var last = lastOnlineUtc.ToUniversalTime();
        var delta = now - last;

        // A last-online time in the future, such as from clock skew, is clamped to zero and
        // reported as "just now".
        if (delta < TimeSpan.Zero)
        {
            delta = TimeSpan.Zero;
        }

        if (delta < TimeSpan.FromMinutes(1))
        {
            return "только что";
        }

        if (delta < TimeSpan.FromMinutes(5))
        {
            return "недавно";
        }

        if (delta < TimeSpan.FromHours(1))
        {
            return FormatCount((int)delta.TotalMinutes, "минуту", "минуты", "минут") + " назад";
        }

        if (delta < TimeSpan.FromHours(24))
        {
            // Hours are truncated; for example, 90 minutes gives 1 hour. The Max call keeps the
            // count at 1 or more.
            return FormatCount(Math.Max(1, (int)delta.TotalHours), "час", "часа", "часов") + " назад";
        }

        var lastLocal = last.ToLocalTime();
        var nowLocal = now.ToLocalTime();
        // This is reached only when the delta is at least 24 hours. It compares local calendar
        // dates: last seen yesterday at 08:00 with now today at 10:00 is a 26-hour delta and
        // yields "yesterday".
        if (lastLocal.Date == nowLocal.Date.AddDays(-1))
        {
            return "вчера";
        }

        if (delta < TimeSpan.FromDays(7))
        {
            // Days are truncated, so 3.9 days reads as 3; from 7 days on, the output switches to a
            // date.
            return FormatCount((int)delta.TotalDays, "день", "дня", "дней") + " назад";
        }

        return lastLocal.Year == nowLocal.Year
            ? lastLocal.ToString("d MMMM", RussianCulture)
            : lastLocal.ToString("d MMMM yyyy", RussianCulture);
    }

    private static string FormatCount(int count, string one, string few, string many)
    {
        // Russian plural choice: 21 gives the "one" form, 23 gives "few", and 12 or 25 give
        // "many", because 11 to 19 always take "many".
        var mod10 = Math.Abs(count) % 10;
        var mod100 = Math.Abs(count) % 100;
        var word = mod100 is > 10 and < 20
            ? many
            : mod10 == 1
                ? one
                : mod10 is >= 2 and <= 4
                    ? few
                    : many;
        return $"{count} {word}";
    }
}
