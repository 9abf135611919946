namespace ZenroTec.Protocol;

/// <summary>
/// Classification of the post-<c>time_limit</c> cooldown for click-to-share (Free)
/// endpoints. Endpoints with unlimited duration are always clear.
/// </summary>
public static class FreeSessionCooldown
{
    /// <summary>
    /// Returns cooldown error details when the endpoint recently reached its time
    /// limit and the cooldown has not elapsed; otherwise <c>null</c>.
    /// </summary>
    public static ErrorPayload? TryBuildError(
        AgentEntitlement entitlement,
        DateTimeOffset? lastTimeLimitReachedUtc,
        int cooldownMinutes,
        DateTimeOffset now)
    {
        if (entitlement.IsUnlimitedDuration)
        {
            return null;
        }

        if (!lastTimeLimitReachedUtc.HasValue)
        {
            return null;
        }

        // Any cooldown below one minute, including zero or negative, becomes one minute.
        var cooldown = TimeSpan.FromMinutes(Math.Max(1, cooldownMinutes));
        var freeUntilUtc = lastTimeLimitReachedUtc.Value + cooldown;
        // Exactly at the end of the cooldown the gate is open.
        if (now >= freeUntilUtc)
        {
            return null;
        }

        // Round the remaining wait UP so the operator never sees "0 мин" while the
        // gate is still closed (50s left shows as 1 мин, not 0 via truncation).
        var remainingMinutes = Math.Max(1, (int)Math.Ceiling((freeUntilUtc - now).TotalMinutes));
        return new ErrorPayload
        {
            Code = "free_session_cooldown",
            Message = BuildCooldownMessage(remainingMinutes)
        };
    }

    /// <summary>
    /// The number is shown as given; TryBuildError always passes at least 1.
    /// </summary>
    public static string BuildCooldownMessage(int remainingMinutes) =>
        $"Free-сеанс недавно завершён по лимиту. Повторите подключение через {remainingMinutes} мин.";
}
