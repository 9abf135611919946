/*
 * Maps a plan name and an optional expiry time to an urgency tone, and a tone to a CSS class name.
 * Resolve counts days rounded up, so any part of a day counts as a whole day.
 */
namespace ZenroTec.Protocol;

/// <summary>
/// Visual urgency tone for the subscription expiry display.
/// Lifecycle (expiry) wins over the plan check.
/// </summary>
public static class SubscriptionExpiryToneResolver
{
    public const int LongThresholdDays = 90;
    public const int MidThresholdDays = 30;
    public const int NoticeThresholdDays = 14;
    public const int SoonThresholdDays = 7;

    /// <param name="nowUtc">Defaults to <see cref="DateTimeOffset.UtcNow"/>; inject for tests.</param>
    public static SubscriptionExpiryTone Resolve(
        string? effectivePlanName,
        DateTimeOffset? planExpiresUtc,
        DateTimeOffset? nowUtc = null)
    {
        var now = nowUtc ?? DateTimeOffset.UtcNow;
        // Only a case-insensitive match of "Pro" counts as the plan; null or any other name gives
        // None unless the expiry has already passed.
        var plan = string.Equals(effectivePlanName, "Pro", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(effectivePlanName, "pro", StringComparison.OrdinalIgnoreCase);

        if (planExpiresUtc is { } exp && exp <= now)
            return SubscriptionExpiryTone.Expired;

        if (!plan)
            return SubscriptionExpiryTone.None;

        // A Pro plan with no expiry time is treated as long-lived.
        if (planExpiresUtc is not { } at)
            return SubscriptionExpiryTone.Long;

        // Example: 10.2 days left becomes 11, which is above 7 and within 14, so Soon. Seven days
        // or fewer give Critical, 15 to 30 give Notice, 31 to 90 give Mid, and anything beyond
        // gives Long.
        var days = (int)Math.Ceiling((at - now).TotalDays);
        if (days <= 0)
            return SubscriptionExpiryTone.Critical;
        if (days <= SoonThresholdDays)
            return SubscriptionExpiryTone.Critical;
        if (days <= NoticeThresholdDays)
            return SubscriptionExpiryTone.Soon;
        if (days <= MidThresholdDays)
            return SubscriptionExpiryTone.Notice;
        if (days <= LongThresholdDays)
            return SubscriptionExpiryTone.Mid;
        return SubscriptionExpiryTone.Long;
    }

    /// <summary>
    /// None and any unlisted tone map to an empty string.
    /// </summary>
    public static string ToCssModifier(SubscriptionExpiryTone tone) =>
        tone switch
        {
            SubscriptionExpiryTone.Long => "expiry-long",
            SubscriptionExpiryTone.Mid => "expiry-mid",
            SubscriptionExpiryTone.Notice => "expiry-notice",
            SubscriptionExpiryTone.Soon => "expiry-soon",
            SubscriptionExpiryTone.Critical => "expiry-critical",
            SubscriptionExpiryTone.Expired => "expiry-expired",
            _ => ""
        };
}
