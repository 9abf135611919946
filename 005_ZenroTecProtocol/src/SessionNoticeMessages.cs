/*
 * Builds the Russian session-time warning notice with its code, text and remaining minutes.
 */
namespace ZenroTec.Protocol;

public static class SessionNoticeMessages
{
    public static string BuildTimeWarningMessage(int remainingMinutes)
    {
        // Values below 1 become 1. The value 1 takes the singular form, 2 to 4 take a second form
        // and every other value a third, so 0 yields the 1-minute text.
        var m = Math.Max(1, remainingMinutes);
        var text = m switch
        {
            1 => "До завершения сеанса по лимиту плана осталась 1 минута.",
            >= 2 and <= 4 => $"До завершения сеанса по лимиту плана осталось {m} минуты.",
            _ => $"До завершения сеанса по лимиту плана осталось {m} минут."
        };
        return text;
    }

    public static SessionNoticePayload BuildTimeWarning(int remainingMinutes) =>
        new()
        {
            Code = "session_time_warning",
            Message = SessionNoticeMessages.BuildTimeWarningMessage(remainingMinutes),
            RemainingMinutes = Math.Max(1, remainingMinutes)
        };
}
