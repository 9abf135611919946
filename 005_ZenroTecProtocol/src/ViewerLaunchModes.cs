/*
 * Names the launch mode strings and decides which modes take a concurrent-session slot. A null or
 * blank mode counts. Otherwise only files, terminal and taskmanager are exempt, compared trimmed
 * and case-insensitively, so rdp, capture, terminal_standalone and unknown modes all count.
 */
namespace ZenroTec.Protocol;

public static class ViewerLaunchModes
{
    public const string Rdp = "rdp";
    public const string Capture = "capture";
    public const string Files = "files";
    public const string Terminal = "terminal";
    public const string TerminalStandalone = "terminal_standalone";
    public const string TaskManager = "taskmanager";

    /// <summary>Terminal-like tool sessions do not consume a concurrent-session plan slot.</summary>
    public static bool CountsTowardConcurrentSessionLimit(string launchMode) =>
        string.IsNullOrWhiteSpace(launchMode) ||
        (!string.Equals(launchMode.Trim(), Files, StringComparison.OrdinalIgnoreCase) &&
         !string.Equals(launchMode.Trim(), Terminal, StringComparison.OrdinalIgnoreCase) &&
         !string.Equals(launchMode.Trim(), TaskManager, StringComparison.OrdinalIgnoreCase));
}
