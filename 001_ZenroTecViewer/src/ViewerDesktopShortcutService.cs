/*
 * Creates a Windows .lnk that relaunches the viewer for one saved connection, named by either a
 * local shortcut id or an online item id. Create checks the request and creates the target folder.
 * It then picks a free file name, renders a cached icon and drives the WScript.Shell COM object to
 * write the shortcut. Outcomes come back as a ViewerDesktopShortcutResult; only a null request
 * throws.
 */
using System.IO;

namespace ZenroTec.Viewer;

public sealed class ViewerDesktopShortcutRequest
{
    public string ShortcutId { get; init; } = null!;
    public string OnlineItemId { get; init; } = null!;
    public string DisplayName { get; init; } = "";
    public string? IconId { get; init; }
    public string? IconColorId { get; init; }
    public ViewerDesktopShortcutLocation Location { get; init; }
}

/// <summary>
/// Ok tells which of ShortcutPath or ErrorMessage is set, and each factory sets only the matching
/// one.
/// </summary>
public sealed class ViewerDesktopShortcutResult
{
    public bool Ok { get; init; }
    public string? ShortcutPath { get; init; }
    public string? ErrorMessage { get; init; }

    public static ViewerDesktopShortcutResult Success(string shortcutPath) =>
        new() { Ok = true, ShortcutPath = shortcutPath };

    public static ViewerDesktopShortcutResult Failure(string errorMessage) =>
        new() { Ok = false, ErrorMessage = errorMessage };
}

public static class ViewerDesktopShortcutService
{
    public static Task<ViewerDesktopShortcutResult> CreateAsync(ViewerDesktopShortcutRequest request)
    {
        // The blocking file, rendering and COM work runs on a thread-pool thread rather than the
        // caller's.
        return Task.Run(() => Create(request));
    }

    public static ViewerDesktopShortcutResult Create(ViewerDesktopShortcutRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var shortcutId = request.ShortcutId?.Trim() ?? "";
        var onlineItemId = request.OnlineItemId?.Trim() ?? "";
        var hasLocalShortcut = !string.IsNullOrWhiteSpace(shortcutId);
        var hasOnlineItem = !string.IsNullOrWhiteSpace(onlineItemId);
        // Exactly one id must be given. Both set or both blank fails, because the launch arguments
        // and the icon key each come from a single id.
        if (hasLocalShortcut == hasOnlineItem)
        {
            return ViewerDesktopShortcutResult.Failure("Укажите идентификатор локального или облачного подключения.");
        }

        // The shortcut targets the running executable, which must exist on disk.
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath) || !File.Exists(processPath))
        {
            return ViewerDesktopShortcutResult.Failure("Не удалось определить путь к ZenroTec Viewer.");
        }

        try
        {
            var directory = ViewerDesktopShortcutPathHelper.ResolveShortcutDirectory(request.Location);
            Directory.CreateDirectory(directory);

            var shortcutPath = ViewerDesktopShortcutPathHelper.BuildUniqueShortcutPath(directory, request.DisplayName);
            var workingDirectory = AppContext.BaseDirectory;
            // The icon cache is keyed by the same id the shortcut launches, so recreating a
            // shortcut for a connection rewrites one icon file.
            var iconSourceId = hasOnlineItem ? onlineItemId : shortcutId;
            var iconPath = ViewerDesktopShortcutIconRenderer.CreateOrUpdateIconFile(
                workingDirectory,
                iconSourceId,
                request.IconId,
                request.IconColorId,
                request.DisplayName);

            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return ViewerDesktopShortcutResult.Failure("Не удалось создать ярлык Windows (WScript.Shell недоступен).");
            }

            object shell = Activator.CreateInstance(shellType) ?? throw new InvalidOperationException("Не удалось создать WScript.Shell.");
            // Late binding through dynamic lets the COM shortcut object be used without an interop
            // assembly. Nothing is written to disk until Save runs.
            dynamic shellDynamic = shell;
            dynamic link = shellDynamic.CreateShortcut(shortcutPath);
            link.TargetPath = processPath;
            link.Arguments = hasOnlineItem
                ? ViewerLaunchArguments.FormatOnlineItemArguments(onlineItemId)
                : ViewerLaunchArguments.FormatShortcutArguments(shortcutId);
            link.WorkingDirectory = workingDirectory;
            link.Description = $"ZenroTec — {request.DisplayName.Trim()}";
            link.IconLocation = ViewerDesktopShortcutIconRenderer.FormatIconLocation(iconPath);
            link.Save();

            return ViewerDesktopShortcutResult.Success(shortcutPath);
        }
        catch (Exception ex)
        {
            // Any exception, including from directory creation or the COM calls, becomes a failure
            // carrying its message.
            return ViewerDesktopShortcutResult.Failure($"Не удалось создать ярлык: {ex.Message}");
        }
    }
}
