using ZenroTec.Agent.Service;

namespace ZenroTec.Agent.Service.Tests;

public class WindowsSessionRulesTests
{
    [Fact]
    public void Capture_target_falls_back_from_requested_to_console_to_lowest_usable_session()
    {
        int[] available = [2, 3, 5];
        Assert.Equal(3, WindowsSessionProcessLauncher.ResolveCaptureLaunchSessionId(3, 2, available, _ => true));
        // Requested session gone or unusable: the console session.
        Assert.Equal(2, WindowsSessionProcessLauncher.ResolveCaptureLaunchSessionId(7, 2, available, _ => true));
        Assert.Equal(2, WindowsSessionProcessLauncher.ResolveCaptureLaunchSessionId(5, 2, available, id => id != 5));
        // No preference and no usable console: the lowest usable one.
        Assert.Equal(5, WindowsSessionProcessLauncher.ResolveCaptureLaunchSessionId(0, 2, available, id => id == 5));
        Assert.Equal(0, WindowsSessionProcessLauncher.ResolveCaptureLaunchSessionId(3, -1, available, _ => false));
    }

    [Fact]
    public void Only_the_active_userless_console_session_is_the_logon_screen()
    {
        Assert.True(WindowsSessionEnumerator.IsWinlogonConsoleSessionCandidate(1, "", isRdp: false, isConsole: true, "WtsActive", 1));
        Assert.True(WindowsSessionEnumerator.IsWinlogonConsoleSessionCandidate(1, null, false, true, "Winlogon", 1));
        Assert.False(WindowsSessionEnumerator.IsWinlogonConsoleSessionCandidate(1, "bob", false, true, "WtsActive", 1));
        Assert.False(WindowsSessionEnumerator.IsWinlogonConsoleSessionCandidate(2, "", false, true, "WtsActive", 1));
        Assert.False(WindowsSessionEnumerator.IsWinlogonConsoleSessionCandidate(1, "", isRdp: true, isConsole: false, "WtsActive", 1));
        Assert.False(WindowsSessionEnumerator.IsWinlogonConsoleSessionCandidate(1, "", false, true, "WtsDisconnected", 1));
        Assert.False(WindowsSessionEnumerator.IsWinlogonConsoleSessionCandidate(1, "", false, true, "WtsActive", -1));
    }

    [Fact]
    public void Session_names_are_built_from_readable_user_text_only()
    {
        Assert.Equal("bob — Удалённый рабочий стол (сессия 3)", WindowsSessionDisplayNameFormatter.BuildDisplayName(3, " bob\u0000 ", isRdp: true, isConsole: false));
        Assert.Equal("Консоль (сессия 1)", WindowsSessionDisplayNameFormatter.BuildDisplayName(1, "\u0001\u0002", isRdp: false, isConsole: true));
        Assert.Equal("Рабочий стол (сессия 4)", WindowsSessionDisplayNameFormatter.BuildDisplayName(4, "  ", false, false));
        Assert.Equal("a b", WindowsSessionDisplayNameFormatter.SanitizeSessionText("\uE000a\u200B b\t"));
    }

    [Fact]
    public void Rdp_watch_binds_the_newest_new_or_newly_logged_on_session_not_bound_elsewhere()
    {
        var baseline = new Dictionary<int, string> { [2] = "alice", [3] = "" };
        WindowsRdpSessionState[] sessions =
        [
            new(2, "alice", "", true),   // existed before with a user: not a candidate
            new(3, "bob", "", true),     // logon screen that became a logon: candidate
            new(4, "carol", "", false),  // disconnected: not a candidate
            new(6, "dave", "", true)     // new: candidate, but bound to another watch
        ];

        Assert.Equal(3, AgentRdpIdentityWatchCoordinator.TryAssignWindowsSessionId(sessions, baseline, [6]));
        Assert.Equal(6, AgentRdpIdentityWatchCoordinator.TryAssignWindowsSessionId(sessions, baseline, []));
        Assert.Null(AgentRdpIdentityWatchCoordinator.TryAssignWindowsSessionId(sessions, baseline, [3, 6]));
    }
}
