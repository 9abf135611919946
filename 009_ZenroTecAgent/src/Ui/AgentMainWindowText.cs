/*
 * Turns the raw status strings and flags from the service into user-facing labels, hints and
 * formatted values for the agent window. The class is stateless, and each method is an independent
 * pure mapping. Known service literals are mapped to friendlier wording. Unknown non-blank text is
 * usually passed through unchanged, and null or blank input falls back to a fixed default.
 */
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Ui;

/// <summary>Плейн-язык для пользовательского окна ZenroTec Agent (без IPC/сервисов).</summary>
internal static class AgentMainWindowText
{
    public const string StatusGuidance = "Включите доступ, дождитесь готовности, затем передайте код или создайте подключение.";

    public const string ServiceUnavailableGuidance = "Запустите службу. Если не поможет — переустановите ZenroTec Agent.";

    public const string ConnectingGuidance = "Служба запущена, ждём готовности доступа.";

    public const string SessionsEmptyGuidance = "Пока никто не подключён. Включите доступ и передайте код коллеге.";

    /// <summary>
    /// serviceUnavailable is checked first and overrides serviceText. After that, the two known
    /// labels are remapped, any other non-blank text is shown as is, and null or blank falls back
    /// to the enable-access label.
    /// </summary>
    public static string MapStartStopButtonText(string? serviceText, bool serviceUnavailable = false)
    {
        if (serviceUnavailable)
        {
            return "Запустить службу";
        }

        return serviceText switch
        {
            "Остановить" => "Выключить доступ",
            "Запустить" => "Включить доступ",
            var raw when !string.IsNullOrWhiteSpace(raw) => raw,
            _ => "Включить доступ"
        };
    }

    /// <summary>
    /// Null or blank gives the same label as "Отключено". An unknown title is shown unchanged.
    /// </summary>
    public static string MapFriendlyStatusTitle(string? statusTitle)
    {
        return statusTitle switch
        {
            "Подключено" => "Доступ включён",
            "Отключено" => "Доступ выключен",
            "Подключаемся…" => "Подключаемся…",
            "Останавливаем…" => "Выключаем доступ…",
            "Ошибка" => "Нужна проверка",
            "Служба недоступна" => "Служба недоступна",
            var raw when !string.IsNullOrWhiteSpace(raw) => raw,
            _ => "Доступ выключен"
        };
    }

    public static string MapFooterStatusText(bool isRunning, bool isConnected, string? statusTitle)
    {
        // Connected is checked first, so it wins even when isRunning is false.
        if (isConnected)
        {
            return "Работает нормально";
        }

        if (!isRunning)
        {
            // Only the exact unavailable title gives the "not responding" text; any other title
            // while not running reads as access off.
            return statusTitle == "Служба недоступна" ? "Служба не отвечает" : "Доступ выключен";
        }

        return "Готов к подключению";
    }

    public static string MapStatusGuidance(bool serviceUnavailable, bool isRunning, bool isConnected)
    {
        // When connected no hint is shown, so the method returns an empty string rather than null.
        if (isConnected)
        {
            return string.Empty;
        }

        if (serviceUnavailable)
        {
            return ServiceUnavailableGuidance;
        }

        // Unavailability outranks isRunning, so a running flag alone never hides the service hint.
        return isRunning ? ConnectingGuidance : StatusGuidance;
    }

    public static string MapSessionsEmptyTitle(bool serviceUnavailable, bool isConnected)
    {
        if (serviceUnavailable)
        {
            return "Служба не запущена";
        }

        return isConnected ? "Нет активных подключений" : "Ожидание доступа";
    }

    public static string MapSessionsEmptyDetail(bool serviceUnavailable, bool isConnected)
    {
        if (serviceUnavailable)
        {
            return "Запустите службу, чтобы принимать подключения.";
        }

        return isConnected
            ? "Когда оператор подключится, информация появится здесь."
            : "Включите доступ — после этого здесь появятся сессии.";
    }

    public static string MapCreateConnectionToolTip(bool enabled)
    {
        return enabled
            ? "Создать подключение и получить код для Viewer"
            : "Сначала включите доступ";
    }

    public static string MapScreenAccessCodePlaceholder(bool serviceUnavailable)
    {
        return serviceUnavailable
            ? "Код появится после запуска службы"
            : "Код появится после включения доступа";
    }

    /// <summary>
    /// The trimmed code is cut into groups of three from the left, and the last group may be
    /// shorter: "1234567" becomes "123 456 7". Inner spaces are not removed. Null or blank shows a
    /// dash.
    /// </summary>
    public static string FormatAccessCodeDisplay(string? accessCode)
    {
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return "—";
        }

        var trimmed = accessCode.Trim();
        var groups = new List<string>();
        for (var index = 0; index < trimmed.Length; index += 3)
        {
            groups.Add(trimmed.Substring(index, Math.Min(3, trimmed.Length - index)));
        }

        return string.Join(" ", groups);
    }

    public static string FormatAuthorizationMode(ScreenViewSecurityPolicy? policy)
    {
        // A null policy counts as no factors.
        var factors = policy?.Factors ?? ScreenViewSecurityFactors.None;
        if (factors == ScreenViewSecurityFactors.None)
        {
            return "Без дополнительной авторизации";
        }

        var labels = new List<string>();
        if (factors.HasFlag(ScreenViewSecurityFactors.Password))
        {
            labels.Add("пароль");
        }

        if (factors.HasFlag(ScreenViewSecurityFactors.AgentApproval))
        {
            labels.Add("подтверждение на этом компьютере");
        }

        if (factors.HasFlag(ScreenViewSecurityFactors.PortalUser))
        {
            labels.Add("указанные пользователи");
        }

        if (factors.HasFlag(ScreenViewSecurityFactors.PinCode))
        {
            labels.Add("PIN");
        }

        // Labels always appear in the fixed order above, joined by " + ", so Password|PinCode
        // yields "Требуется: пароль + PIN". Flags outside these four leave the list empty and fall
        // back to the no-authorization text.
        return labels.Count == 0 ? "Без дополнительной авторизации" : "Требуется: " + string.Join(" + ", labels);
    }

    public static string FormatPinStatusText(bool isPinAvailable, DateTimeOffset? expiresUtc)
    {
        // The expiry time appears only when both the flag and the time are present. It is
        // converted to local time and shown as hours and minutes.
        return isPinAvailable && expiresUtc.HasValue
            ? $"PIN действует до {expiresUtc.Value.ToLocalTime():HH:mm}."
            : "Дополнительный PIN не требуется.";
    }

    public static string MapScreenAccessCodeStatus(string? status, bool isAvailable)
    {
        // With no status text, isAvailable alone picks the message.
        if (string.IsNullOrWhiteSpace(status))
        {
            return isAvailable
                ? "Код готов — передайте его в Viewer."
                : "Код ещё не получен.";
        }

        // Known service messages are replaced with shorter wording, and any other text is passed
        // through.
        return status switch
        {
            "Код просмотра экрана готов." => "Код готов — передайте его в Viewer.",
            "Код просмотра экрана еще не получен." => "Код ещё не получен.",
            "Код просмотра экрана скопирован." => "Скопировано",
            "Обновляем код просмотра экрана…" => "Создаём новый код…",
            "Служба агента не отвечает." => "Служба агента не отвечает.",
            _ => status
        };
    }

    public static string FormatOpenedRelative(DateTimeOffset openedUtc, DateTimeOffset nowUtc)
    {
        var openedLocal = openedUtc.ToLocalTime();
        var nowLocal = nowUtc.ToLocalTime();
        var elapsed = nowLocal - openedLocal;
        // A future opened time, such as one caused by clock skew, is clamped to zero and shown as
        // "just now".
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        if (elapsed < TimeSpan.FromMinutes(1))
        {
            return "только что";
        }

        // A gap of 90 seconds has TotalMinutes 1.5, which truncates to 1 and reads as one minute
        // ago.
        if (elapsed < TimeSpan.FromHours(1))
        {
            return FormatRussianMinutesAgo(Math.Max(1, (int)elapsed.TotalMinutes));
        }

        // The day checks use local dates. An opening at 23:30 seen at 00:45 is 75 minutes old, so
        // it skips the minute branch and lands on "вчера в 23:30".
        if (openedLocal.Date == nowLocal.Date)
        {
            return $"сегодня в {openedLocal:HH:mm}";
        }

        if (openedLocal.Date == nowLocal.Date.AddDays(-1))
        {
            return $"вчера в {openedLocal:HH:mm}";
        }

        // Anything older than yesterday gets a short date, formatted under the current culture.
        return openedLocal.ToString("dd.MM.yy HH:mm", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// This picks the Russian plural form from the last one and two digits. 1 and 21 give "минуту",
    /// but 11 does not. 2–4 and 22–24 give "минуты", but 12–14 do not. Everything else gives
    /// "минут", so 12 has mod10 2 and mod100 12 and falls to "минут".
    /// </summary>
    private static string FormatRussianMinutesAgo(int minutes)
    {
        var mod10 = minutes % 10;
        var mod100 = minutes % 100;
        var unit = mod10 switch
        {
            1 when mod100 != 11 => "минуту",
            >= 2 and <= 4 when mod100 is < 12 or > 14 => "минуты",
            _ => "минут"
        };

        return $"{minutes} {unit} назад";
    }
}
