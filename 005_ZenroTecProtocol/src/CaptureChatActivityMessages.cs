/*
 * Turns an activity kind such as "terminal_opened" into a Russian sentence whose subject is the
 * operator, so it can be shown as a chat row. TryFormat normalises the kind, builds the subject
 * through FormatOperatorSubject and appends a fixed predicate for that kind; an unknown kind
 * leaves the text empty and returns false.
 */
namespace ZenroTec.Protocol;

/// <summary>
/// Localised activity lines ("Оператор … подключился") carried as <see cref="ChatSendPayload"/>
/// rows.
/// </summary>
public static class CaptureChatActivityMessages
{
    /// <summary>Fallback when the operator has no profile nickname yet.</summary>
    public const string DefaultOperatorName = "Оператор";

    /// <summary>Returns <c>false</c> when <paramref name="activityKind"/> is unknown or empty.</summary>
    public static bool TryFormat(string activityKind, string operatorName, out string text)
    {
        // Matching ignores surrounding whitespace and case, so " Connected " selects the
        // "connected" line, and a null kind becomes empty and falls to the default arm.
        var kind = (activityKind ?? "").Trim().ToLowerInvariant();
        var subject = FormatOperatorSubject(operatorName);
        text = kind switch
        {
            "connected" => subject + " подключился",
            "disconnected" => subject + " отключился",
            "file_manager_opened" => subject + " открыл файловый менеджер",
            "file_manager_closed" => subject + " закрыл файловый менеджер",
            "terminal_opened" => subject + " открыл терминал",
            "terminal_closed" => subject + " закрыл терминал",
            "terminal_elevated" => subject + " повысил права терминала",
            "task_manager_opened" => subject + " открыл диспетчер задач",
            "task_manager_closed" => subject + " закрыл диспетчер задач",
            "input_enabled" => subject + " включил управление клавиатурой и мышью",
            "input_disabled" => subject + " выключил управление клавиатурой и мышью",
            "sound_enabled" => subject + " включил звук",
            "sound_disabled" => subject + " выключил звук",
            "recording_started" => subject + " начал запись экрана",
            "recording_stopped" => subject + " остановил запись экрана",
            _ => ""
        };
        // The default arm yields an empty string, so this is false exactly when no kind matched;
        // the out text is still assigned in that case, as an empty string.
        return !string.IsNullOrWhiteSpace(text);
    }

    public static string FormatOperatorSubject(string operatorName)
    {
        // A blank name, or one equal to the fallback word in any case, collapses to the bare
        // fallback so the word is never doubled; otherwise the trimmed name is appended, so " ops1
        // " gives the fallback word, a space and "ops1".
        var trimmed = (operatorName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(trimmed) ||
            string.Equals(trimmed, DefaultOperatorName, StringComparison.OrdinalIgnoreCase))
        {
            return DefaultOperatorName;
        }

        return DefaultOperatorName + " " + trimmed;
    }
}
