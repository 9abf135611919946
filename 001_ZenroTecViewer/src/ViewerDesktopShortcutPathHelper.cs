/*
 * Turns display names into usable Windows file names and picks a free .lnk path on the desktop or
 * in a Start menu folder, so an existing shortcut is not overwritten.
 */
namespace ZenroTec.Viewer;

public static class ViewerDesktopShortcutPathHelper
{
    private const string DefaultShortcutName = "Подключение";

    public static string SanitizeShortcutFileName(string displayName)
    {
        // Null or blank names, and names made only of invalid characters, all become the fixed
        // default, so the result is never empty.
        var trimmed = (displayName ?? "").Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
            return DefaultShortcutName;

        var invalid = System.IO.Path.GetInvalidFileNameChars();
        var buffer = new char[trimmed.Length];
        var written = 0;
        foreach (var ch in trimmed)
        {
            // Tabs and line breaks are dropped explicitly, along with the platform's invalid file
            // name characters.
            if (invalid.Contains(ch) || ch is '\r' or '\n' or '\t')
                continue;
            buffer[written++] = ch;
        }

        var sanitized = new string(buffer, 0, written).Trim();
        if (string.IsNullOrWhiteSpace(sanitized))
            return DefaultShortcutName;

        // Names are capped at 120 characters and trimmed again, since the cut can leave trailing
        // spaces.
        if (sanitized.Length > 120)
            sanitized = sanitized[..120].Trim();

        return string.IsNullOrWhiteSpace(sanitized) ? DefaultShortcutName : sanitized;
    }

    public static string BuildUniqueShortcutPath(string directory, string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        var baseName = SanitizeShortcutFileName(displayName);
        var candidate = System.IO.Path.Combine(directory, baseName + ".lnk");
        if (!System.IO.File.Exists(candidate))
            return candidate;

        // Taken names are skipped by numbering from 2, so "Server.lnk" is followed by "Server
        // (2).lnk". After 998 taken numbers, a GUID suffix is used without an existence check.
        for (var index = 2; index < 1000; index++)
        {
            candidate = System.IO.Path.Combine(directory, $"{baseName} ({index}).lnk");
            if (!System.IO.File.Exists(candidate))
                return candidate;
        }

        return System.IO.Path.Combine(directory, $"{baseName} ({Guid.NewGuid():N}).lnk");
    }

    public static string ResolveShortcutDirectory(ViewerDesktopShortcutLocation location)
    {
        // Start menu shortcuts go into a "ZenroTec" folder under Programs. This only builds the
        // path and does not create the folder.
        return location switch
        {
            ViewerDesktopShortcutLocation.Desktop =>
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            ViewerDesktopShortcutLocation.StartMenu =>
                System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "ZenroTec"),
            _ => throw new ArgumentOutOfRangeException(nameof(location), location, null),
        };
    }
}
