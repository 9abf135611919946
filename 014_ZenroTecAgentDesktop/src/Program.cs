/*
 * Starts the desktop agent, either as a tray process or as an admin window. Main reads the
 * command-line flags, then forces tray mode for non-root Linux processes. On Linux it fills in
 * missing X11 variables. If an existing instance accepts the activation signal, this process
 * exits. Otherwise Avalonia starts with a shutdown mode that depends on the launch mode. The
 * static properties keep the parsed launch state for later reads.
 */
using Avalonia;
using Avalonia.Controls;

namespace ZenroTec.Agent.Desktop;

internal static class Program
{
    internal static LinuxDesktopLaunchMode LaunchMode { get; private set; }
    internal static bool OpenSettingsRequested { get; private set; }
    internal static bool OpenMainRequested { get; private set; }

    [STAThread]
    public static int Main(string[] args)
    {
        var requestedMode = ParseLaunchMode(args);
        OpenSettingsRequested = args.Contains("--open-settings", StringComparer.OrdinalIgnoreCase);
        // The main window is wanted for an admin launch or whenever settings are asked for; for
        // example, "--tray --open-settings" gives Tray mode but still sets OpenMainRequested.
        OpenMainRequested = requestedMode == LinuxDesktopLaunchMode.AdminWindow || OpenSettingsRequested;
        LaunchMode = ResolveProcessMode(
            requestedMode,
            OperatingSystem.IsLinux(),
            LinuxPrivilegeHelper.IsRunningAsRoot());
        // This has to run before Avalonia is built, so that its platform detection sees the
        // filled-in DISPLAY and XAUTHORITY.
        BootstrapLinuxDesktopEnvironment();

        LinuxDesktopSingleInstanceActivation.SetRole(
            LaunchMode == LinuxDesktopLaunchMode.AdminWindow ? "admin" : "tray");
        // When another instance takes the signal, this process returns 0 without opening any UI.
        if (LinuxDesktopSingleInstanceActivation.TrySignalExistingInstance(OpenSettingsRequested, OpenMainRequested))
            return 0;

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, GetShutdownMode(LaunchMode));
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
    }

    private static void BootstrapLinuxDesktopEnvironment()
    {
        if (!OperatingSystem.IsLinux())
            return;

        TrySetDisplay();
        TrySetXAuthority();
    }

    internal static ShutdownMode GetShutdownMode(LinuxDesktopLaunchMode mode)
    {
        // Admin mode ends when its last window closes, while tray mode keeps running until
        // shutdown is requested explicitly.
        return mode == LinuxDesktopLaunchMode.AdminWindow
            ? ShutdownMode.OnLastWindowClose
            : ShutdownMode.OnExplicitShutdown;
    }

    internal static bool ShouldStartHidden(LinuxDesktopLaunchMode mode, bool openSettings)
        => mode == LinuxDesktopLaunchMode.Tray;

    internal static LinuxDesktopLaunchMode ResolveProcessMode(
        LinuxDesktopLaunchMode requested,
        bool isLinux,
        bool isRoot)
    {
        // Off Linux, or as root, the requested mode stands; for example, (AdminWindow, isLinux
        // true, isRoot false) yields Tray.
        if (!isLinux || isRoot)
            return requested;

        return LinuxDesktopLaunchMode.Tray;
    }

    internal static LinuxDesktopLaunchMode ParseLaunchMode(IReadOnlyList<string> args)
    {
        // Any "--tray" argument, in any letter case, selects Tray; no arguments yields
        // AdminWindow.
        foreach (var arg in args)
        {
            if (string.Equals(arg, "--tray", StringComparison.OrdinalIgnoreCase))
                return LinuxDesktopLaunchMode.Tray;
        }

        return LinuxDesktopLaunchMode.AdminWindow;
    }

    private static void TrySetDisplay()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DISPLAY")))
            return;

        const string x11Dir = "/tmp/.X11-unix";
        if (!Directory.Exists(x11Dir))
            return;

        var displays = new List<string>();
        foreach (var path in Directory.EnumerateFiles(x11Dir, "X*"))
        {
            var name = Path.GetFileName(path);
            // A bare "X" entry is skipped, so every display keeps a number after the colon; for
            // example, socket "X1" becomes ":1".
            if (string.IsNullOrWhiteSpace(name) || name.Length <= 1)
                continue;

            displays.Add($":{name[1..]}");
        }

        if (displays.Count == 0)
            return;

        // ":0" sorts first and the rest sort ordinally, so [":1", ":10", ":0"] picks ":0", and
        // [":10", ":2"] picks ":10".
        displays.Sort((left, right) =>
        {
            if (string.Equals(left, ":0", StringComparison.Ordinal))
                return -1;
            if (string.Equals(right, ":0", StringComparison.Ordinal))
                return 1;
            return string.CompareOrdinal(left, right);
        });
        Environment.SetEnvironmentVariable("DISPLAY", displays[0]);
    }

    private static void TrySetXAuthority()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("XAUTHORITY")))
            return;

        var runtimeDir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrWhiteSpace(runtimeDir) || !Directory.Exists(runtimeDir))
            return;

        // The first file returned by enumeration is used, and that order is not sorted.
        foreach (var file in Directory.EnumerateFiles(runtimeDir, ".mutter-Xwaylandauth.*"))
        {
            Environment.SetEnvironmentVariable("XAUTHORITY", file);
            return;
        }
    }
}

/// <summary>
/// Only the first TryEnter succeeds until Exit clears the flag, so overlapping settings requests
/// are turned away.
/// </summary>
internal sealed class DesktopSettingsRequestGate
{
    private bool _pending;

    internal bool TryEnter()
    {
        if (_pending)
            return false;

        _pending = true;
        return true;
    }

    internal void Exit() => _pending = false;
}
