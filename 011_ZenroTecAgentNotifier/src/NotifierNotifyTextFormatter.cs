/*
 * Builds the short multi-line text for a tray icon, held to 63 characters. BuildNotifyText joins a
 * product line, a status line and optional code and PIN lines, then FitNotifyText shortens long
 * lines and drops trailing lines until the text fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenroTec.Agent.Notifier;

internal static class NotifierNotifyTextFormatter
{
    /// <summary>
    /// Limit in characters for the whole text; a longer line is cut to 62 characters plus an
    /// ellipsis, which makes exactly 63.
    /// </summary>
    private const int NotifyTextMaxLength = 63;

    internal static string BuildNotifyText(string stateText, string screenAccessCode, string? pinCode = null)
    {
        // A null or blank status falls back to a fixed placeholder, so the status line is never
        // empty.
        var safeState = string.IsNullOrWhiteSpace(stateText) ? "неизвестно" : stateText.Trim();
        const string prefix = "ZenroTec Agent";

        var normalizedCode = (screenAccessCode ?? string.Empty).Trim();
        var normalizedPin = (pinCode ?? string.Empty).Trim();

        var parts = new List<string>
        {
            prefix,
            $"Статус: {safeState}"
        };

        // Code and PIN lines are added only when not blank; as the last lines, they are the first
        // ones dropped when the text is too long.
        if (!string.IsNullOrWhiteSpace(normalizedCode))
        {
            parts.Add($"Код: {FormatAccessCode(normalizedCode)}");
        }

        if (!string.IsNullOrWhiteSpace(normalizedPin))
        {
            parts.Add($"PIN: {normalizedPin}");
        }

        var raw = string.Join(Environment.NewLine, parts);
        return FitNotifyText(raw);
    }

    internal static string FitNotifyText(string value)
    {
        // Carriage returns are removed so that splitting on '\n' handles both line-ending styles;
        // input that is all blank gives an empty string.
        var normalized = (value ?? string.Empty).Replace("\r", "", StringComparison.Ordinal).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return "";
        }

        var lines = normalized
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Length <= NotifyTextMaxLength
                ? line
                : $"{line[..62]}…")
            .ToArray();

        var full = string.Join(Environment.NewLine, lines);
        if (full.Length <= NotifyTextMaxLength)
        {
            return full;
        }

        var acc = new List<string>();
        int length = 0;

        // Keeps whole lines in order until the next line plus its separator would pass the limit;
        // the first line that does not fit ends the loop.
        foreach (var line in lines)
        {
            var separatorLength = acc.Count == 0 ? 0 : Environment.NewLine.Length;
            if (length + separatorLength + line.Length > NotifyTextMaxLength)
            {
                break;
            }

            acc.Add(line);
            length += separatorLength + line.Length;
        }

        if (acc.Count == 0)
        {
            return $"{lines[0][..Math.Min(lines[0].Length, 62)]}…";
        }

        return string.Join(Environment.NewLine, acc);
    }

    private static string FormatAccessCode(string accessCode)
    {
        if (string.IsNullOrWhiteSpace(accessCode))
        {
            return "";
        }

        var groups = new List<string>();
        // Groups of three from the left, with a shorter last group: "12345678" becomes "123 456
        // 78".
        for (var index = 0; index < accessCode.Length; index += 3)
        {
            groups.Add(accessCode.Substring(index, Math.Min(3, accessCode.Length - index)));
        }

        return string.Join(" ", groups);
    }
}
