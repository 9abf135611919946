/*
 * Defines error code strings and turns them into Russian user-facing text and short failure
 * titles. IsTerminal is true only for plan_limit_reached, free_session_time_limit,
 * free_session_cooldown, device_limit_reached, viewer_blocked, unauthorized and agent_blocked. It
 * matches exactly and case-sensitively, so codes must be trimmed first, and null or blank codes
 * give false. Map and GetFailureTitle switch on the same constants and give generic text for
 * anything else.
 */
namespace ZenroTec.Protocol;

public static class ViewerErrorCodes
{
    public const string PlanLimitReached = "plan_limit_reached";
    public const string FreeSessionTimeLimit = "free_session_time_limit";
    public const string FreeSessionCooldown = "free_session_cooldown";
    public const string DeviceLimitReached = "device_limit_reached";
    public const string ViewerBlocked = "viewer_blocked";
    public const string AgentOffline = "agent_offline";
    public const string Unauthorized = "unauthorized";
    public const string AgentCancelled = "agent_cancelled";
    public const string AgentBlocked = "agent_blocked";
    public const string AgentError = "agent_error";
    public const string CaptureSoftwareEncoderUnavailable = "capture_software_encoder_unavailable";
    public const string CaptureGdiUnavailable = "capture_gdi_unavailable";
    public const string CaptureEncodeFailed = "capture_encode_failed";
    public const string CaptureFirstFrameTimeout = "capture_first_frame_timeout";
    public const string SessionEndedByHost = "session_ended_by_host";

    /// <summary>Terminal admission outcomes: retry will not help; user must act.</summary>
    public static bool IsTerminal(string code) =>
        !string.IsNullOrWhiteSpace(code) && code is
            PlanLimitReached or
            FreeSessionTimeLimit or
            FreeSessionCooldown or
            DeviceLimitReached or
            ViewerBlocked or
            Unauthorized or
            AgentBlocked;
}

/// <summary>
/// Maps protocol <see cref="ErrorPayload"/> to short, user-facing copy.
/// </summary>
public static class ViewerErrorMessages
{
    /// <summary>
    /// Used for a null payload and for an unknown code without a message; ViewerConnectionPreflight
    /// repeats the same wording as a literal.
    /// </summary>
    public const string DefaultFallback = "Ошибка авторизации или маршрутизации.";
    public const string SessionEndedByHostText = "Сеанс завершён на удалённом компьютере.";

    /// <summary>
    /// A non-blank Message on the payload always wins, trimmed. Only when it is blank does the
    /// per-code default apply, and a null or unknown code falls to DefaultFallback.
    /// </summary>
    public static string Map(ErrorPayload err)
    {
        // A null payload returns before Code or Message is read.
        if (err is null)
            return DefaultFallback;

        // A whitespace-only message counts as absent, so the built-in text appears instead.
        var detail = string.IsNullOrWhiteSpace(err.Message) ? null : err.Message.Trim();

        // A string switch compares ordinally, so codes that differ only in case or spacing take
        // the fallback arm. The default text for free_session_cooldown comes from
        // FreeSessionCooldown.BuildCooldownMessage with the argument 5.
        return err.Code switch
        {
            ViewerErrorCodes.PlanLimitReached =>
                detail ?? "Достигнут лимит одновременных сессий текущего плана. Закройте другие подключения или смените тариф.",
            ViewerErrorCodes.FreeSessionTimeLimit =>
                detail ?? "Сеанс завершён: превышена максимальная длительность для текущего тарифа.",
            ViewerErrorCodes.FreeSessionCooldown =>
                detail ?? FreeSessionCooldown.BuildCooldownMessage(5),
            ViewerErrorCodes.DeviceLimitReached =>
                detail ?? "Достигнут лимит привязанных устройств для текущего тарифа.",
            ViewerErrorCodes.ViewerBlocked =>
                detail ?? "Доступ viewer заблокирован администратором relay.",
            ViewerErrorCodes.AgentOffline =>
                detail ?? "Удалённый ПК сейчас недоступен на relay.",
            ViewerErrorCodes.Unauthorized =>
                detail ?? "Неверный или просроченный токен подключения.",
            ViewerErrorCodes.AgentCancelled =>
                detail ?? "Подключение отклонено на удалённом ПК.",
            ViewerErrorCodes.AgentBlocked =>
                detail ?? "Агент заблокирован администратором.",
            ViewerErrorCodes.AgentError =>
                detail ?? "Ошибка на стороне удалённого агента.",
            ViewerErrorCodes.CaptureSoftwareEncoderUnavailable =>
                detail ?? "На удалённом ПК не удалось загрузить программный H.264-кодер. Переустановите ZenroTec Agent.",
            ViewerErrorCodes.CaptureGdiUnavailable =>
                detail ?? "Удалённый ПК не смог получить изображение экрана через GDI.",
            ViewerErrorCodes.CaptureEncodeFailed =>
                detail ?? "Удалённый ПК не смог закодировать изображение экрана.",
            ViewerErrorCodes.CaptureFirstFrameTimeout =>
                detail ?? "Удалённый ПК не передал первый кадр экрана за отведённое время.",
            ViewerErrorCodes.SessionEndedByHost =>
                detail ?? SessionEndedByHostText,
            _ => detail ?? DefaultFallback
        };
    }

    /// <summary>
    /// Exact, case-sensitive matching as in Map. agent_error and any unlisted or null code get the
    /// generic failed-connection title.
    /// </summary>
    public static string GetFailureTitle(string code) =>
        code switch
        {
            ViewerErrorCodes.PlanLimitReached => "Лимит тарифа",
            ViewerErrorCodes.FreeSessionTimeLimit => "Лимит времени сеанса",
            ViewerErrorCodes.FreeSessionCooldown => "Пауза между free-сессиями",
            ViewerErrorCodes.DeviceLimitReached => "Лимит устройств",
            ViewerErrorCodes.ViewerBlocked => "Доступ заблокирован",
            ViewerErrorCodes.AgentOffline => "ПК офлайн",
            ViewerErrorCodes.Unauthorized => "Ошибка авторизации",
            ViewerErrorCodes.AgentCancelled => "Подключение отклонено",
            ViewerErrorCodes.AgentBlocked => "Агент заблокирован",
            ViewerErrorCodes.CaptureSoftwareEncoderUnavailable => "Программный кодер недоступен",
            ViewerErrorCodes.CaptureGdiUnavailable => "Захват экрана недоступен",
            ViewerErrorCodes.CaptureEncodeFailed => "Ошибка кодирования экрана",
            ViewerErrorCodes.CaptureFirstFrameTimeout => "Первый кадр не получен",
            ViewerErrorCodes.SessionEndedByHost => "Сеанс завершён",
            _ => "Подключение не удалось"
        };
}
