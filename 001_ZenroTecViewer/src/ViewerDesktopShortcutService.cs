namespace ZenroTec.Viewer;

/// <summary>
/// ShortcutId and OnlineItemId are declared non-null with no default, so callers must set them.
/// </summary>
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
/// Built through the factories, Ok=true carries only ShortcutPath and Ok=false carries only
/// ErrorMessage.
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
