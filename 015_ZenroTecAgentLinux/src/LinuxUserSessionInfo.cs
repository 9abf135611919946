namespace ZenroTec.Agent.Linux;

/// <summary>
/// One logind session as the launcher resolved it: loginctl properties plus the environment of the
/// session's best process (display, runtime dir, D-Bus, Xauthority, home).
/// </summary>
internal sealed class LinuxUserSessionInfo
{
    public LinuxUserSessionInfo(
        string sessionId,
        int userId,
        string userName,
        string sessionType,
        string service,
        string display,
        string xdgRuntimeDir,
        string dbusSessionBusAddress,
        string? xauthority,
        string homeDirectory,
        bool isLocked,
        bool isLocal,
        string waylandDisplay,
        string shell,
        string path,
        string lang,
        string lcAll,
        string lcCtype)
    {
        SessionId = sessionId;
        UserId = userId;
        UserName = userName;
        SessionType = sessionType;
        Service = service;
        Display = display;
        XdgRuntimeDir = xdgRuntimeDir;
        DbusSessionBusAddress = dbusSessionBusAddress;
        XAuthority = xauthority ?? "";
        HomeDirectory = homeDirectory;
        IsLocked = isLocked;
        IsLocal = isLocal;
        WaylandDisplay = waylandDisplay;
        Shell = shell;
        Path = path;
        Lang = lang;
        LcAll = lcAll;
        LcCtype = lcCtype;
    }

    public string SessionId { get; }
    public int UserId { get; }
    public string UserName { get; }
    public string SessionType { get; }
    public string Service { get; }
    public string Display { get; }
    public string XdgRuntimeDir { get; }
    public string DbusSessionBusAddress { get; }
    public string XAuthority { get; }
    public string HomeDirectory { get; }
    public bool IsLocked { get; }
    public bool IsLocal { get; }
    public string WaylandDisplay { get; }
    public string Shell { get; }
    public string Path { get; }
    public string Lang { get; }
    public string LcAll { get; }
    public string LcCtype { get; }

    /// <summary>
    /// An active user session on X11 or Wayland (loginctl show-session properties). A locked
    /// session stays "active" in logind, so it qualifies too.
    /// </summary>
    public static bool IsActiveGraphicalSession(IReadOnlyDictionary<string, string> properties)
        => Is(properties, "State", "active")
           && Is(properties, "Class", "user")
           && (Is(properties, "Type", "x11") || Is(properties, "Type", "wayland"));

    /// <summary>An active user session on a local text console (Type tty, Remote no).</summary>
    public static bool IsActiveLocalTerminalSession(IReadOnlyDictionary<string, string> properties)
        => Is(properties, "State", "active")
           && Is(properties, "Class", "user")
           && Is(properties, "Type", "tty")
           && Is(properties, "Remote", "no");

    private static bool Is(IReadOnlyDictionary<string, string> properties, string key, string expected)
        => properties.TryGetValue(key, out var value)
           && string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}
