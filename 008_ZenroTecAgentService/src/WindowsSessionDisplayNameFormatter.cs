/*
 * Turns raw session text into display labels. SanitizeSessionText maps blank input to null, keeps
 * whitespace, and drops characters in the control, format, surrogate, private-use and unassigned
 * categories. It then trims the result and returns null when nothing readable is left.
 * BuildDisplayName combines the sanitized user with a session-kind label and the session id.
 */
using System.Linq;

namespace ZenroTec.Agent.Service;

internal static class WindowsSessionDisplayNameFormatter
{
    public static string BuildDisplayName(int sessionId, string? userName, bool isRdp, bool isConsole)
    {
        var safeUser = SanitizeSessionText(userName);
        // RDP takes precedence over console when both flags are set; with neither flag the generic
        // desktop label is used.
        var kindLabel = isRdp ? "Удалённый рабочий стол" : isConsole ? "Консоль" : "Рабочий стол";

        // Example: session 3 with a null user and isConsole true yields the console label followed
        // by the session id in parentheses; a non-empty user is put in front with a dash
        // separator.
        return safeUser is null
            ? $"{kindLabel} (сессия {sessionId})"
            : $"{safeUser} — {kindLabel} (сессия {sessionId})";
    }

    public static string? SanitizeSessionText(string? value)
    {
        // Null, empty and whitespace-only input all become null, so callers can fall back with the
        // ?? operator.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var filtered = new string(value.Where(IsSafeDisplayCharacter).ToArray());
        var trimmed = filtered.Replace("\0", string.Empty, StringComparison.Ordinal).Trim();
        if (trimmed.Length == 0 || LooksUnreadable(trimmed))
        {
            return null;
        }

        return trimmed;
    }

    private static bool IsSafeDisplayCharacter(char ch)
    {
        if (char.IsWhiteSpace(ch))
        {
            return true;
        }

        var category = char.GetUnicodeCategory(ch);
        // Each UTF-16 half of a surrogate pair has category Surrogate, so characters outside the
        // Basic Multilingual Plane, such as most emoji, are removed completely rather than
        // half-kept.
        return category is not (
            System.Globalization.UnicodeCategory.Control
            or System.Globalization.UnicodeCategory.Format
            or System.Globalization.UnicodeCategory.Surrogate
            or System.Globalization.UnicodeCategory.PrivateUse
            or System.Globalization.UnicodeCategory.OtherNotAssigned);
    }

    /// <summary>
    /// Counts characters in hidden categories against everything else; with hidden 2 and 2 others
    /// the text counts as unreadable, with 1 against 2 it is kept.
    /// </summary>
    private static bool LooksUnreadable(string value)
    {
        var hidden = 0;
        var others = 0;
        foreach (var ch in value)
        {
            if (char.IsWhiteSpace(ch) || ch is '-' or '.' or '_' or '@' or '\\' or '(' or ')')
            {
                others++;
                continue;
            }

            var category = char.GetUnicodeCategory(ch);
            if (category is System.Globalization.UnicodeCategory.Control
                or System.Globalization.UnicodeCategory.Format
                or System.Globalization.UnicodeCategory.Surrogate
                or System.Globalization.UnicodeCategory.PrivateUse
                or System.Globalization.UnicodeCategory.OtherNotAssigned)
            {
                hidden++;
                continue;
            }

            others++;
        }

        // Text with no hidden character is never rejected, however short it is.
        return hidden > 0 && hidden >= others;
    }
}
