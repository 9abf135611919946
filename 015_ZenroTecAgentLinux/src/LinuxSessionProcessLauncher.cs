/*
 * Discovers logged-in Linux user sessions by combining loginctl session properties with
 * per-process data from /proc (cgroup, environ, status, comm and cmdline).
 * GetActiveGraphicalSessions and GetActiveLocalTerminalSessions list loginctl sessions, index
 * /proc processes by the session id in their cgroup, and build each LinuxUserSessionInfo from the
 * richest process environment in that session plus fixed fallbacks. Start methods turn a session
 * into a detached `nohup env -i ...` shell command and run it as the session user through runuser,
 * so helpers get only a rebuilt environment that carries ZENROTEC_SESSION_ID. Detection and stop
 * methods rescan /proc on every call, matching command lines and that variable; nothing is cached
 * between calls.
 */
using System.Diagnostics;
using System.Text;
using ZenroTec.Agent.Control;
using ZenroTec.ConnectionFile;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Linux;

/// <summary>
/// Finds logind sessions through loginctl and /proc, and starts, finds, unlocks and stops ZenroTec
/// helper processes inside them as the session user via runuser.
/// </summary>
internal sealed class LinuxSessionProcessLauncher
{
    /// <summary>
    /// Each path is checked with File.Exists before launching; the session-host path also contains
    /// the name that IsSessionHostRunningInSession and the capture scans search for in command
    /// lines.
    /// </summary>
    private const string UiExecutablePath = "/usr/bin/zenrotec-agent-ui";
    private const string SessionHostExecutablePath = "/opt/zenrotec-agent/ZenroTec.Agent.Linux.SessionHost";
    private const string FileHelperExecutablePath = "/opt/zenrotec-agent/ZenroTec.Agent.Linux.FileHelper";

    /// <summary>
    /// Names compared with /proc/&lt;pid&gt;/comm; a process with one of these names gets a +5
    /// bonus in SelectBestProcessEnvironment when choosing whose DISPLAY, bus address and similar
    /// variables describe the session.
    /// </summary>
    private static readonly string[] PreferredEnvironmentProcesses =
    [
        "gnome-shell",
        "gnome-session-binary",
        "dbus-run-session",
        "startplasma-wayland",
        "startplasma-x11",
        "xfce4-session",
        "mate-session",
        "cinnamon-session"
    ];

    private readonly ILogger<LinuxSessionProcessLauncher> _logger;

    public LinuxSessionProcessLauncher(ILogger<LinuxSessionProcessLauncher> logger) =>
        _logger = logger;

    /// <summary>
    /// Returns graphical sessions sorted by user name (case-insensitive), then session id. Sessions
    /// that pass the graphical filter but cannot be built are logged and skipped. With
    /// requireDisplay false, a session whose DISPLAY cannot be resolved is still returned, with an
    /// empty Display.
    /// </summary>
    public IReadOnlyList<LinuxUserSessionInfo> GetActiveGraphicalSessions(bool requireDisplay = true)
    {
        // Off Linux there is no loginctl or /proc to query, so an empty list is returned without
        // spawning anything.
        if (!OperatingSystem.IsLinux())
        {
            return [];
        }

        var sessionIds = ReadLoginCtlSessionIds();
        if (sessionIds.Count == 0)
        {
            return [];
        }

        // The /proc index is built once per call and shared by every session in the loop, instead
        // of rescanning /proc per session id.
        var sessionProcessIndex = BuildSessionProcessIndex();
        var sessions = new List<LinuxUserSessionInfo>();
        foreach (var sessionId in sessionIds)
        {
            var properties = ReadLoginCtlSessionProperties(sessionId);
            if (!IsEligibleGraphicalSession(properties))
            {
                continue;
            }

            // The process list is null when no process was found in that session's cgroup;
            // TryBuildSessionInfo then relies on loginctl values and defaults only.
            if (!TryBuildSessionInfo(
                    sessionId,
                    properties,
                    sessionProcessIndex.TryGetValue(sessionId, out var processIds) ? processIds : null,
                    out var sessionInfo,
                    out var skipReason,
                    requireDisplay))
            {
                _logger.LogWarning(
                    "Skipping Linux desktop session {SessionId}: {Reason}",
                    sessionId,
                    skipReason ?? "unknown reason");
                continue;
            }

            // sessionInfo is non-null whenever TryBuildSessionInfo returns true.
            sessions.Add(sessionInfo!);
        }

        // Sorting makes the result independent of loginctl order: users bob and Alice in sessions
        // 3 and 2 come out as Alice, then bob.
        return sessions
            .OrderBy(session => session.UserName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(session => session.SessionId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Same discovery as GetActiveGraphicalSessions, but filtered by
    /// LinuxUserSessionInfo.IsActiveLocalTerminalSession, never requiring a display, and excluding
    /// root.
    /// </summary>
    public IReadOnlyList<LinuxUserSessionInfo> GetActiveLocalTerminalSessions()
    {
        if (!OperatingSystem.IsLinux())
        {
            return [];
        }

        var sessionIds = ReadLoginCtlSessionIds();
        if (sessionIds.Count == 0)
        {
            return [];
        }

        var sessionProcessIndex = BuildSessionProcessIndex();
        var sessions = new List<LinuxUserSessionInfo>();
        foreach (var sessionId in sessionIds)
        {
            var properties = ReadLoginCtlSessionProperties(sessionId);
            if (!LinuxUserSessionInfo.IsActiveLocalTerminalSession(properties))
            {
                continue;
            }

            if (!TryBuildSessionInfo(
                    sessionId,
                    properties,
                    sessionProcessIndex.TryGetValue(sessionId, out var processIds) ? processIds : null,
                    out var sessionInfo,
                    out var skipReason,
                    requireDisplay: false))
            {
                _logger.LogWarning(
                    "Skipping Linux terminal session {SessionId}: {Reason}",
                    sessionId,
                    skipReason ?? "unknown reason");
                continue;
            }

            // TryBuildSessionInfo already rejects uids <= 0, so this mainly drops sessions whose
            // user name is exactly "root" (ordinal, case-sensitive).
            if (sessionInfo!.UserId <= 0 || string.Equals(sessionInfo.UserName, "root", StringComparison.Ordinal))
            {
                continue;
            }

            sessions.Add(sessionInfo);
        }

        return sessions
            .OrderBy(session => session.UserName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(session => session.SessionId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Scans all of /proc for desktop UI processes and accepts the first that matches the session
    /// in any of three ways, in order: ZENROTEC_SESSION_ID in its environment, the session id in
    /// its cgroup, or the same real uid with an equal normalized DISPLAY. An unreadable environ
    /// yields an empty dictionary, so such a process can still match through its cgroup.
    /// </summary>
    public bool IsUiRunningInSession(LinuxUserSessionInfo session)
    {
        foreach (var processId in EnumerateProcessIds())
        {
            if (!IsDesktopUiProcess(processId))
            {
                continue;
            }

            var environment = TryReadProcessEnvironment(processId);
            if (environment.TryGetValue("ZENROTEC_SESSION_ID", out var sessionId) &&
                string.Equals(sessionId, session.SessionId, StringComparison.Ordinal))
            {
                return true;
            }

            var cgroupSession = TryReadSessionIdFromCGroup(processId);
            if (string.Equals(cgroupSession, session.SessionId, StringComparison.Ordinal))
            {
                return true;
            }

            // Last test: ":0.0" and ":0" compare equal after NormalizeDisplay.
            if (TryReadUid(processId) == session.UserId &&
                environment.TryGetValue("DISPLAY", out var display) &&
                string.Equals(NormalizeDisplay(display), NormalizeDisplay(session.Display), StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Starts the UI with no arguments and no log file, so its output goes to /dev/null.
    /// </summary>
    public bool TryStartUiInSession(LinuxUserSessionInfo session, out string? error) =>
        TryStartProcessInSession(session, UiExecutablePath, "UI launcher", out error);

    /// <summary>
    /// The name is matched as a substring, so capture hosts started by TryStartCaptureInSession
    /// from the same executable with the same ZENROTEC_SESSION_ID also count as running.
    /// </summary>
    public bool IsSessionHostRunningInSession(LinuxUserSessionInfo session) =>
        IsProcessRunningInSession(session, "ZenroTec.Agent.Linux.SessionHost");

    public bool TryStartSessionHostInSession(LinuxUserSessionInfo session, out string? error)
    {
        // LinuxSessionHostAvailability decides whether the session can host it and supplies the
        // error text; nothing is spawned when it refuses.
        if (!LinuxSessionHostAvailability.CanStartSessionHost(session, out error))
        {
            return false;
        }

        return TryStartProcessInSession(session, SessionHostExecutablePath, "session host", out error);
    }

    /// <summary>
    /// Starts the session-host executable in capture mode with the request's relay session, display
    /// mode and encoder limits, writing its output to the per-session capture log.
    /// </summary>
    public bool TryStartCaptureInSession(
        LinuxUserSessionInfo session,
        AgentControlCaptureStartRequest request,
        out string? error)
    {
        // Numbers are formatted with the invariant culture so the helper sees culture-independent
        // digits. A null RelaySessionId becomes an empty argument, which QuoteForShellWord still
        // passes as ''.
        var arguments = new List<string>
        {
            "--capture",
            "--relay-session",
            request.RelaySessionId ?? "",
            "--display-mode",
            request.CaptureDisplayMode,
            "--bitrate-kbps",
            request.CaptureMaxBitrateKbps.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--target-fps",
            request.CaptureTargetFps.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--gop-frames",
            request.CaptureGopFrames.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        // The audio option pair is appended only when CaptureNegotiation.IsOpusAudio accepts the
        // requested codec; otherwise no audio option is passed at all.
        arguments.AddRange(
            ZenroTec.Protocol.Capture.CaptureNegotiation.IsOpusAudio(request.CaptureAudioCodec)
                ? new[] { "--audio-codec", "opus" }
                : Array.Empty<string>());

        // Uses the overload with a log file, so the host's stdout and stderr go to
        // CaptureSessionLogPath instead of /dev/null.
        return TryStartProcessInSession(
            session,
            SessionHostExecutablePath,
            "PipeWire capture host",
            CaptureSessionLogPath(session),
            arguments,
            out error);
    }

    /// <summary>
    /// Runs loginctl unlock-session for the session and waits up to five seconds. An already
    /// unlocked session returns true without running anything. On failure the error is loginctl's
    /// trimmed stderr, or a message with the exit code when stderr is empty.
    /// </summary>
    public bool TryUnlockSession(LinuxUserSessionInfo session, out string? error)
    {
        error = null;
        if (!session.IsLocked)
        {
            return true;
        }

        // The absolute path is used when present, otherwise the name is resolved through PATH.
        // ArgumentList passes the session id as one argument with no quoting needed.
        var startInfo = new ProcessStartInfo
        {
            FileName = File.Exists("/usr/bin/loginctl") ? "/usr/bin/loginctl" : "loginctl",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        startInfo.ArgumentList.Add("unlock-session");
        startInfo.ArgumentList.Add(session.SessionId);

        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                error = "loginctl failed to start.";
                return false;
            }

            // On timeout the process tree is killed; exceptions from Kill, such as the process
            // having exited meanwhile, are ignored.
            if (!process.WaitForExit(timeout: TimeSpan.FromSeconds(5)))
            {
                try { process.Kill(entireProcessTree: true); }
                catch { }

                error = "loginctl timed out.";
                return false;
            }

            if (process.ExitCode == 0)
            {
                return true;
            }

            var stderr = process.StandardError.ReadToEnd().Trim();
            error = string.IsNullOrWhiteSpace(stderr)
                ? $"loginctl exited with code {process.ExitCode}."
                : stderr;
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Kills every process whose command line contains the session-host name, --capture and the
    /// relay marker. Invalid or empty GUIDs do nothing.
    /// </summary>
    public void StopCaptureInSession(string relaySessionId)
    {
        if (!Guid.TryParse(relaySessionId, out var relaySession) || relaySession == Guid.Empty)
        {
            return;
        }

        // The N format gives 32 hex digits without dashes, so a process matches only if it was
        // started with the id in that form. TryReadCommandLine turns the NUL separators into
        // spaces, so the marker matches the two adjacent arguments.
        var marker = $"--relay-session {relaySession:N}";
        foreach (var processId in EnumerateProcessIds())
        {
            var commandLine = TryReadCommandLine(processId);
            if (!commandLine.Contains("ZenroTec.Agent.Linux.SessionHost", StringComparison.Ordinal) ||
                !commandLine.Contains("--capture", StringComparison.Ordinal) ||
                !commandLine.Contains(marker, StringComparison.Ordinal))
            {
                continue;
            }

            // Kill failures, such as the process having exited already, are swallowed so the
            // remaining matches are still tried.
            try { Process.GetProcessById(processId).Kill(entireProcessTree: true); }
            catch { }
        }
    }

    /// <summary>
    /// Same matching rules as StopCaptureInSession, stopping at the first match; false for an
    /// unparsable or empty id.
    /// </summary>
    public bool IsCaptureRunning(string relaySessionId)
    {
        if (!Guid.TryParse(relaySessionId, out var relaySession) || relaySession == Guid.Empty)
        {
            return false;
        }

        var marker = $"--relay-session {relaySession:N}";
        return EnumerateProcessIds().Any(processId =>
        {
            var commandLine = TryReadCommandLine(processId);
            return commandLine.Contains("ZenroTec.Agent.Linux.SessionHost", StringComparison.Ordinal) &&
                   commandLine.Contains("--capture", StringComparison.Ordinal) &&
                   commandLine.Contains(marker, StringComparison.Ordinal);
        });
    }

    /// <summary>
    /// No log file is given, so the file helper's output goes to /dev/null, and
    /// BuildDetachedCommand does not export WAYLAND_DISPLAY because there is no --capture argument.
    /// </summary>
    public bool TryStartFileHelperInSession(
        LinuxUserSessionInfo session,
        AgentControlFileHelperStartRequest request,
        out string? error)
    {
        var arguments = new[]
        {
            "--pipe", request.PipeName,
            "--pipe-token", request.PipeToken,
            "--relay-session", request.RelaySessionId ?? ""
        };
        return TryStartProcessInSession(session, FileHelperExecutablePath, "file helper", arguments, out error);
    }

    /// <summary>
    /// Like StopCaptureInSession, but matches the file-helper name and relay marker only, with no
    /// mode flag.
    /// </summary>
    public void StopFileHelperInSession(string relaySessionId)
    {
        if (!Guid.TryParse(relaySessionId, out var relaySession) || relaySession == Guid.Empty)
        {
            return;
        }

        var marker = $"--relay-session {relaySession:N}";
        foreach (var processId in EnumerateProcessIds())
        {
            var commandLine = TryReadCommandLine(processId);
            if (!commandLine.Contains("ZenroTec.Agent.Linux.FileHelper", StringComparison.Ordinal) ||
                !commandLine.Contains(marker, StringComparison.Ordinal))
            {
                continue;
            }

            try { Process.GetProcessById(processId).Kill(entireProcessTree: true); }
            catch { }
        }
    }

    /// <summary>
    /// Overload without a log file; the helper's output is discarded.
    /// </summary>
    private bool TryStartProcessInSession(
        LinuxUserSessionInfo session,
        string executablePath,
        string processDescription,
        IReadOnlyList<string>? arguments,
        out string? error) =>
        TryStartProcessInSession(session, executablePath, processDescription, logFilePath: null, arguments, out error);

    /// <summary>
    /// Checks that the executable exists, wraps it in BuildDetachedCommand's shell text, and runs
    /// `runuser -u &lt;user&gt; -- /bin/sh -lc &lt;command&gt;` from the user's home directory.
    /// Because the command ends with '&amp;', the shell returns once the helper is backgrounded, so
    /// success means runuser and the shell exited with 0, not that the helper is still running.
    /// </summary>
    private bool TryStartProcessInSession(
        LinuxUserSessionInfo session,
        string executablePath,
        string processDescription,
        string? logFilePath,
        IReadOnlyList<string>? arguments,
        out string? error)
    {
        error = null;
        if (!File.Exists(executablePath))
        {
            error = $"{processDescription} not found: {executablePath}";
            return false;
        }

        // runuser is resolved like loginctl: the sbin path if it exists, otherwise a PATH lookup.
        var runuserPath = File.Exists("/usr/sbin/runuser") ? "/usr/sbin/runuser" : "runuser";
        var detachedCommand = BuildDetachedCommand(session, executablePath, arguments, logFilePath);

        // Arguments is a single string that .NET splits into argv using double-quote rules, hence
        // QuoteForProcessArgument; the inner command is already single-quoted for /bin/sh.
        var startInfo = new ProcessStartInfo
        {
            FileName = runuserPath,
            Arguments = $"-u {QuoteForProcessArgument(session.UserName)} -- /bin/sh -lc {QuoteForProcessArgument(detachedCommand)}",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = session.HomeDirectory
        };

        try
        {
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                error = "runuser failed to start.";
                return false;
            }

            // If runuser is still running after five seconds, ExitCode throws
            // InvalidOperationException and the catch below returns that exception's message as
            // the error.
            process.WaitForExit(timeout: TimeSpan.FromSeconds(5));
            if (process.ExitCode == 0)
            {
                return true;
            }

            // The error prefers stderr, then stdout, then a message with the exit code.
            var stderr = process.StandardError.ReadToEnd().Trim();
            var stdout = process.StandardOutput.ReadToEnd().Trim();
            error = string.IsNullOrWhiteSpace(stderr)
                ? string.IsNullOrWhiteSpace(stdout) ? $"runuser exited with code {process.ExitCode}." : stdout
                : stderr;
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    private bool TryStartProcessInSession(
        LinuxUserSessionInfo session,
        string executablePath,
        string processDescription,
        out string? error) =>
        TryStartProcessInSession(session, executablePath, processDescription, arguments: null, out error);

    private static bool IsEligibleGraphicalSession(IReadOnlyDictionary<string, string> properties)
    {
        return LinuxUserSessionInfo.IsActiveGraphicalSession(properties);
    }

    /// <summary>
    /// Builds a LinuxUserSessionInfo from loginctl properties, refines it with the environment of
    /// the best process in the session, and fills gaps with fixed fallbacks. Fails with a reason
    /// when User is missing, unparsable or &lt;= 0, when Name is blank, or when requireDisplay is
    /// set and no DISPLAY can be found.
    /// </summary>
    private static bool TryBuildSessionInfo(
        string sessionId,
        IReadOnlyDictionary<string, string> properties,
        IReadOnlyList<int>? processIds,
        out LinuxUserSessionInfo? sessionInfo,
        out string? skipReason,
        bool requireDisplay = true)
    {
        sessionInfo = null;
        skipReason = null;

        if (!properties.TryGetValue("User", out var userIdValue) ||
            !int.TryParse(userIdValue, out var userId) ||
            userId <= 0)
        {
            skipReason = "session user id is missing.";
            return false;
        }

        if (!properties.TryGetValue("Name", out var userName) || string.IsNullOrWhiteSpace(userName))
        {
            skipReason = "session user name is missing.";
            return false;
        }

        // Home comes from /etc/passwd or /home/<name>; a non-blank HOME in the chosen process
        // environment overrides it below.
        var homePath = TryGetHomeDirectory(userName, userId);
        // Each starting value (loginctl Display, /run/user/<uid>, default shell and PATH, empty
        // locale values) is replaced only by a non-blank value from the chosen environment.
        var display = properties.TryGetValue("Display", out var propertyDisplay) ? propertyDisplay : string.Empty;
        var runtimeDirectory = $"/run/user/{userId}";
        var dbusAddress = string.Empty;
        var discoveredXauthority = default(string?);
        var waylandDisplay = string.Empty;
        var shell = "/bin/bash";
        var path = "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin";
        var lang = string.Empty;
        var lcAll = string.Empty;
        var lcCtype = string.Empty;

        if (processIds != null)
        {
            // An empty dictionary means no process environment in the session was readable, so
            // every default stays in place.
            var environment = SelectBestProcessEnvironment(processIds);
            if (environment.Count > 0)
            {
                display = FirstNonEmpty(environment, "DISPLAY", display);
                runtimeDirectory = FirstNonEmpty(environment, "XDG_RUNTIME_DIR", runtimeDirectory);
                dbusAddress = FirstNonEmpty(environment, "DBUS_SESSION_BUS_ADDRESS", dbusAddress);
                discoveredXauthority = FirstNonEmpty(environment, "XAUTHORITY", discoveredXauthority);
                homePath = FirstNonEmpty(environment, "HOME", homePath);
                waylandDisplay = FirstNonEmpty(environment, "WAYLAND_DISPLAY", waylandDisplay);
                shell = FirstNonEmpty(environment, "SHELL", shell);
                path = FirstNonEmpty(environment, "PATH", path);
                lang = FirstNonEmpty(environment, "LANG", lang);
                lcAll = FirstNonEmpty(environment, "LC_ALL", lcAll);
                lcCtype = FirstNonEmpty(environment, "LC_CTYPE", lcCtype);
            }
        }

        // ":1.0" becomes ":1". When nothing is known and the X0 socket exists, display :0 is
        // assumed, for example when every environment in the session was unreadable.
        display = NormalizeDisplay(display);
        if (string.IsNullOrWhiteSpace(display) && File.Exists("/tmp/.X11-unix/X0"))
        {
            display = ":0";
        }

        if (requireDisplay && string.IsNullOrWhiteSpace(display))
        {
            skipReason = "DISPLAY could not be resolved.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            runtimeDirectory = $"/run/user/{userId}";
        }

        // Without a discovered bus address, the standard per-user bus socket is used if it exists,
        // e.g. unix:path=/run/user/1000/bus; SocketFileExists is a second check through a
        // directory listing.
        if (string.IsNullOrWhiteSpace(dbusAddress))
        {
            var busPath = Path.Combine(runtimeDirectory, "bus");
            if (File.Exists(busPath) || SocketFileExists(busPath))
            {
                dbusAddress = $"unix:path={busPath}";
            }
        }

        var xauthority = ResolveXAuthority(discoveredXauthority, homePath, runtimeDirectory, display);

        // Type defaults to x11 when loginctl omits it. LockedHint must be "yes" and Remote must be
        // "no" (case-insensitive) for IsLocked and IsLocal to be true, so a missing property
        // counts as unlocked and not local.
        sessionInfo = new LinuxUserSessionInfo(
            sessionId,
            userId,
            userName,
            sessionType: properties.TryGetValue("Type", out var type) ? type : "x11",
            service: properties.TryGetValue("Service", out var service) ? service : string.Empty,
            display: display,
            xdgRuntimeDir: runtimeDirectory,
            dbusSessionBusAddress: dbusAddress,
            xauthority: xauthority,
            homeDirectory: homePath,
            isLocked: properties.TryGetValue("LockedHint", out var lockedHint) && string.Equals(lockedHint, "yes", StringComparison.OrdinalIgnoreCase),
            isLocal: properties.TryGetValue("Remote", out var remote) && string.Equals(remote, "no", StringComparison.OrdinalIgnoreCase),
            waylandDisplay: waylandDisplay,
            shell: shell,
            path: path,
            lang: lang,
            lcAll: lcAll,
            lcCtype: lcCtype);
        return true;
    }

    /// <summary>
    /// The capture log goes under the runtime directory, for example
    /// /run/user/1000/zenrotec-capture-session.log, or under the home directory when no runtime
    /// directory is known.
    /// </summary>
    private static string CaptureSessionLogPath(LinuxUserSessionInfo session) =>
        Path.Combine(
            string.IsNullOrWhiteSpace(session.XdgRuntimeDir) ? session.HomeDirectory : session.XdgRuntimeDir,
            "zenrotec-capture-session.log");

    /// <summary>
    /// Produces one /bin/sh command: `nohup env -i KEY='value' ... '/path' 'arg' ... &gt;log
    /// 2&gt;&amp;1 &amp;`. env -i clears the inherited environment so the helper sees only these
    /// variables, and every value is single-quoted so spaces or shell characters stay literal.
    /// SHELL and PATH are fixed here, not the session's Shell and Path.
    /// </summary>
    internal static string BuildDetachedCommand(
        LinuxUserSessionInfo session,
        string executablePath,
        IReadOnlyList<string>? arguments = null,
        string? logFilePath = null)
    {
        // HOME through XDG_SESSION_TYPE are always emitted; ZENROTEC_SESSION_ID is the marker that
        // IsUiRunningInSession and IsProcessRunningInSession look for.
        var environment = new Dictionary<string, string?>(StringComparer.Ordinal)
        {
            ["HOME"] = session.HomeDirectory,
            ["USER"] = session.UserName,
            ["LOGNAME"] = session.UserName,
            ["SHELL"] = "/bin/bash",
            ["PATH"] = "/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin",
            ["DISPLAY"] = session.Display,
            ["XDG_RUNTIME_DIR"] = session.XdgRuntimeDir,
            ["ZENROTEC_SESSION_ID"] = session.SessionId,
            ["XDG_SESSION_ID"] = session.SessionId,
            ["XDG_SESSION_TYPE"] = session.SessionType
        };

        // Optional variables are added only when non-blank, so an unknown bus address or
        // Xauthority is left unset rather than exported as an empty value.
        if (!string.IsNullOrWhiteSpace(session.DbusSessionBusAddress))
        {
            environment["DBUS_SESSION_BUS_ADDRESS"] = session.DbusSessionBusAddress;
        }

        if (!string.IsNullOrWhiteSpace(session.XAuthority))
        {
            environment["XAUTHORITY"] = session.XAuthority;
        }

        // WAYLAND_DISPLAY is only exported when capture is being launched
        // (recognised by the --capture argument).
        if (arguments is not null &&
            arguments.Contains("--capture") &&
            !string.IsNullOrWhiteSpace(session.WaylandDisplay))
        {
            environment["WAYLAND_DISPLAY"] = session.WaylandDisplay;
        }

        var builder = new StringBuilder();
        builder.Append("nohup env -i");
        foreach (var (key, value) in environment)
        {
            builder.Append(' ');
            builder.Append(key);
            builder.Append('=');
            builder.Append(QuoteForShellWord(value!));
        }

        builder.Append(' ');
        builder.Append(QuoteForShellWord(executablePath));
        if (arguments is not null)
        {
            foreach (var argument in arguments)
            {
                builder.Append(' ');
                builder.Append(QuoteForShellWord(argument));
            }
        }

        // Without a log path all output is discarded; with one, '>' truncates the file on each
        // start and stderr goes to the same file. The trailing '&' backgrounds the helper so the
        // shell can exit.
        if (string.IsNullOrWhiteSpace(logFilePath))
        {
            builder.Append(" >/dev/null 2>&1 &");
        }
        else
        {
            builder.Append(" >");
            builder.Append(QuoteForShellWord(logFilePath));
            builder.Append(" 2>&1 &");
        }
        return builder.ToString();
    }

    /// <summary>
    /// Matches by substring of the command line plus the ZENROTEC_SESSION_ID variable, so only
    /// helpers started through BuildDetachedCommand are found.
    /// </summary>
    private static bool IsProcessRunningInSession(LinuxUserSessionInfo session, string executableName)
    {
        foreach (var processId in EnumerateProcessIds())
        {
            var commandLine = TryReadCommandLine(processId);
            if (!commandLine.Contains(executableName, StringComparison.Ordinal))
            {
                continue;
            }

            var environment = TryReadProcessEnvironment(processId);
            if (environment.TryGetValue("ZENROTEC_SESSION_ID", out var sessionId) &&
                string.Equals(sessionId, session.SessionId, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the environment value only when present and not blank, otherwise the fallback with
    /// null turned into an empty string, so a null discovered XAUTHORITY becomes "".
    /// </summary>
    private static string FirstNonEmpty(
        IReadOnlyDictionary<string, string> environment,
        string key,
        string? fallback)
    {
        if (environment.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        return fallback ?? string.Empty;
    }

    /// <summary>
    /// Scores each readable environment: DISPLAY 4, XDG_RUNTIME_DIR 3, DBUS_SESSION_BUS_ADDRESS 3,
    /// XAUTHORITY 2, plus 5 for a preferred process name. A gnome-shell with all four variables
    /// scores 17 and beats a terminal with the same variables at 12. Only a strictly higher score
    /// replaces the best, so ties keep the earlier process.
    /// </summary>
    private static Dictionary<string, string> SelectBestProcessEnvironment(IReadOnlyList<int> processIds)
    {
        // Starting at int.MinValue lets a first environment that scores 0 still be chosen; empty
        // environments are skipped and never chosen.
        var bestScore = int.MinValue;
        Dictionary<string, string>? bestEnvironment = null;

        foreach (var processId in processIds)
        {
            var environment = TryReadProcessEnvironment(processId);
            if (environment.Count == 0)
            {
                continue;
            }

            var score = 0;
            if (environment.ContainsKey("DISPLAY"))
            {
                score += 4;
            }

            if (environment.ContainsKey("XDG_RUNTIME_DIR"))
            {
                score += 3;
            }

            if (environment.ContainsKey("DBUS_SESSION_BUS_ADDRESS"))
            {
                score += 3;
            }

            if (environment.ContainsKey("XAUTHORITY"))
            {
                score += 2;
            }

            var processName = TryReadProcessName(processId);
            if (PreferredEnvironmentProcesses.Contains(processName, StringComparer.Ordinal))
            {
                score += 5;
            }

            if (score <= bestScore)
            {
                continue;
            }

            bestScore = score;
            bestEnvironment = environment;
        }

        return bestEnvironment ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// Maps each session id found in a process's cgroup file to the pids in it; processes outside
    /// any session scope are not indexed.
    /// </summary>
    private static Dictionary<string, List<int>> BuildSessionProcessIndex()
    {
        var index = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        foreach (var processId in EnumerateProcessIds())
        {
            var sessionId = TryReadSessionIdFromCGroup(processId);
            if (string.IsNullOrWhiteSpace(sessionId))
            {
                continue;
            }

            if (!index.TryGetValue(sessionId, out var processList))
            {
                processList = [];
                index[sessionId] = processList;
            }

            processList.Add(processId);
        }

        return index;
    }

    /// <summary>
    /// Takes the first whitespace-separated column of each list-sessions line as the session id; a
    /// failed loginctl gives empty output and so an empty list.
    /// </summary>
    private static List<string> ReadLoginCtlSessionIds()
    {
        var output = RunProcessAndReadOutput("loginctl", "list-sessions --no-legend");
        var sessionIds = new List<string>();

        foreach (var line in SplitLines(output))
        {
            var columns = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (columns.Length > 0)
            {
                sessionIds.Add(columns[0]);
            }
        }

        return sessionIds;
    }

    /// <summary>
    /// Parses key=value lines into a case-insensitive dictionary; lines without '=' or starting
    /// with '=' are ignored, and "Display=" maps Display to an empty string.
    /// </summary>
    private static Dictionary<string, string> ReadLoginCtlSessionProperties(string sessionId)
    {
        var output = RunProcessAndReadOutput(
            "loginctl",
            $"show-session {QuoteForProcessArgument(sessionId)} -p Id -p Name -p User -p State -p Remote -p Class -p Type -p Display -p Service -p LockedHint");
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in SplitLines(output))
        {
            var separatorIndex = line.IndexOf('=');
            if (separatorIndex <= 0)
            {
                continue;
            }

            properties[line[..separatorIndex]] = separatorIndex + 1 >= line.Length
                ? string.Empty
                : line[(separatorIndex + 1)..];
        }

        return properties;
    }

    /// <summary>
    /// Runs a command without a shell and returns stdout only on exit code 0, empty when
    /// Process.Start returns null. stdout is read to its end before waiting. Exceptions from
    /// Process.Start or from ExitCode are not caught here and reach the caller.
    /// </summary>
    private static string RunProcessAndReadOutput(string fileName, string arguments)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        using var process = Process.Start(startInfo);
        if (process is null)
        {
            return string.Empty;
        }

        var stdout = process.StandardOutput.ReadToEnd();
        process.WaitForExit(timeout: TimeSpan.FromSeconds(5));
        return process.ExitCode == 0 ? stdout : string.Empty;
    }

    /// <summary>
    /// Splits on CR and LF, trimming each line and dropping blanks, so CRLF output yields no empty
    /// entries.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        return text.Split(['\r', '\n'], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Lazily yields the numeric /proc entries, skipping others such as self; every caller
    /// enumerates /proc again, and a listed process may be gone before it is read, which the Try
    /// readers tolerate.
    /// </summary>
    private static IEnumerable<int> EnumerateProcessIds()
    {
        if (!Directory.Exists("/proc"))
        {
            yield break;
        }

        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            var processName = Path.GetFileName(directory);
            if (int.TryParse(processName, out var processId))
            {
                yield return processId;
            }
        }
    }

    /// <summary>
    /// Returns the text between "session-" and ".scope" on the first cgroup line that has both,
    /// e.g. "0::/user.slice/user-1000.slice/session-3.scope" gives "3"; null when nothing matches
    /// or the file cannot be read.
    /// </summary>
    private static string? TryReadSessionIdFromCGroup(int processId)
    {
        try
        {
            foreach (var line in File.ReadLines($"/proc/{processId}/cgroup"))
            {
                var markerIndex = line.IndexOf("session-", StringComparison.Ordinal);
                if (markerIndex < 0)
                {
                    continue;
                }

                var start = markerIndex + "session-".Length;
                var end = line.IndexOf(".scope", start, StringComparison.Ordinal);
                if (end > start)
                {
                    return line[start..end];
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// environ holds NUL-separated KEY=VALUE entries; each is decoded as UTF-8 and parsed by
    /// AddEnvironmentEntry, and a final entry without a trailing NUL is still added. An unreadable
    /// file yields an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> TryReadProcessEnvironment(int processId)
    {
        try
        {
            var bytes = File.ReadAllBytes($"/proc/{processId}/environ");
            var environment = new Dictionary<string, string>(StringComparer.Ordinal);
            var start = 0;
            for (var index = 0; index < bytes.Length; index++)
            {
                if (bytes[index] != 0)
                {
                    continue;
                }

                if (index > start)
                {
                    AddEnvironmentEntry(environment, Encoding.UTF8.GetString(bytes, start, index - start));
                }

                start = index + 1;
            }

            if (start < bytes.Length)
            {
                AddEnvironmentEntry(environment, Encoding.UTF8.GetString(bytes, start, bytes.Length - start));
            }

            return environment;
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Splits at the first '=', so values may contain '='; entries with an empty key are ignored
    /// and later duplicates overwrite earlier ones.
    /// </summary>
    private static void AddEnvironmentEntry(IDictionary<string, string> environment, string entry)
    {
        var separatorIndex = entry.IndexOf('=');
        if (separatorIndex <= 0)
        {
            return;
        }

        environment[entry[..separatorIndex]] = entry[(separatorIndex + 1)..];
    }

    /// <summary>
    /// The Uid: line lists real, effective, saved and filesystem uids after the label, so index 1
    /// is the real uid and index 2 the effective one. Null when the line is missing or the file is
    /// unreadable.
    /// </summary>
    private static int? TryReadUid(int processId, bool effective = false)
    {
        try
        {
            foreach (var line in File.ReadLines($"/proc/{processId}/status"))
            {
                if (!line.StartsWith("Uid:", StringComparison.Ordinal))
                {
                    continue;
                }

                var parts = line.Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
                var index = effective ? 2 : 1;
                if (parts.Length > index && int.TryParse(parts[index], out var uid))
                {
                    return uid;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// A process counts as the desktop UI when its comm name equals the Desktop executable name or
    /// its command line contains that name.
    /// </summary>
    private static bool IsDesktopUiProcess(int processId)
    {
        var processName = TryReadProcessName(processId);
        if (string.Equals(processName, "ZenroTec.Agent.Desktop", StringComparison.Ordinal))
        {
            return true;
        }

        var commandLine = TryReadCommandLine(processId);
        return commandLine.Contains("ZenroTec.Agent.Desktop", StringComparison.Ordinal);
    }

    /// <summary>
    /// comm holds the kernel's short process name; Trim drops its trailing newline. Empty on any
    /// read failure.
    /// </summary>
    private static string TryReadProcessName(int processId)
    {
        try
        {
            return File.ReadAllText($"/proc/{processId}/comm").Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Converting the NUL separators to spaces makes substring matches across arguments possible.
    /// Empty for unreadable entries and for processes with an empty cmdline, such as kernel
    /// threads.
    /// </summary>
    private static string TryReadCommandLine(int processId)
    {
        try
        {
            var bytes = File.ReadAllBytes($"/proc/{processId}/cmdline");
            return Encoding.UTF8.GetString(bytes)
                .Replace('\0', ' ')
                .Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Trims and removes a trailing ".0" screen suffix so ":0.0" and ":0" compare equal; only ".0"
    /// is removed, so ":0.1" stays as it is.
    /// </summary>
    private static string NormalizeDisplay(string display)
    {
        if (string.IsNullOrWhiteSpace(display))
        {
            return string.Empty;
        }

        var normalized = display.Trim();
        if (normalized.EndsWith(".0", StringComparison.Ordinal))
        {
            normalized = normalized[..^2];
        }

        return normalized;
    }

    /// <summary>
    /// Keeps the discovered path only if that file exists; otherwise returns the first existing
    /// candidate, or an empty string. For display :0 the order is &lt;runtime&gt;/gdm/Xauthority,
    /// any .mutter-Xwaylandauth.* files, then ~/.Xauthority; for other displays ~/.Xauthority comes
    /// first, then the mutter files.
    /// </summary>
    private static string? ResolveXAuthority(
        string? currentValue,
        string homeDirectory,
        string runtimeDirectory,
        string display)
    {
        if (!string.IsNullOrWhiteSpace(currentValue) && File.Exists(currentValue))
        {
            return currentValue;
        }

        // ":1.0" gives "1"; an empty display gives "" and counts as not primary.
        var numericDisplay = display.TrimStart(':');
        var dotIndex = numericDisplay.IndexOf('.', StringComparison.Ordinal);
        if (dotIndex >= 0)
        {
            numericDisplay = numericDisplay[..dotIndex];
        }

        var candidates = new List<string>();
        var isPrimaryDisplay = string.Equals(numericDisplay, "0", StringComparison.Ordinal);
        if (!isPrimaryDisplay && !string.IsNullOrWhiteSpace(homeDirectory))
        {
            candidates.Add(Path.Combine(homeDirectory, ".Xauthority"));
        }

        if (!string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            if (isPrimaryDisplay)
            {
                candidates.Add(Path.Combine(runtimeDirectory, "gdm", "Xauthority"));
            }

            foreach (var file in SafeEnumerateFiles(runtimeDirectory, ".mutter-Xwaylandauth.*"))
            {
                candidates.Add(file);
            }
        }

        if (!string.IsNullOrWhiteSpace(homeDirectory))
        {
            candidates.Add(Path.Combine(homeDirectory, ".Xauthority"));
        }

        if (isPrimaryDisplay && !string.IsNullOrWhiteSpace(runtimeDirectory))
        {
            candidates.Add(Path.Combine(runtimeDirectory, "gdm", "Xauthority"));
        }

        // Candidates that appear twice only re-check the same path; FirstOrDefault stops at the
        // first file that exists.
        return candidates.FirstOrDefault(File.Exists) ?? string.Empty;
    }

    /// <summary>
    /// Returns no files instead of throwing when the directory is missing or cannot be listed.
    /// </summary>
    private static IEnumerable<string> SafeEnumerateFiles(string root, string pattern)
    {
        try
        {
            return Directory.Exists(root)
                ? Directory.EnumerateFiles(root, pattern)
                : [];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Returns the sixth field of the passwd line whose name and uid both match, e.g.
    /// "demo:x:1000:1000::/srv/demo:/bin/bash" gives /srv/demo. A read error or no match falls back
    /// to /home/&lt;userName&gt;.
    /// </summary>
    private static string TryGetHomeDirectory(string userName, int userId)
    {
        try
        {
            foreach (var line in File.ReadLines("/etc/passwd"))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith('#'))
                {
                    continue;
                }

                var parts = line.Split(':');
                if (parts.Length < 7)
                {
                    continue;
                }

                if (string.Equals(parts[0], userName, StringComparison.Ordinal) &&
                    int.TryParse(parts[2], out var entryUid) &&
                    entryUid == userId)
                {
                    return parts[5];
                }
            }
        }
        catch
        {
        }

        return $"/home/{userName}";
    }

    /// <summary>
    /// Checks existence by listing the parent directory for an entry with this name; false on any
    /// error.
    /// </summary>
    private static bool SocketFileExists(string path)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            var fileName = Path.GetFileName(path);
            return !string.IsNullOrWhiteSpace(directory) &&
                   !string.IsNullOrWhiteSpace(fileName) &&
                   Directory.Exists(directory) &&
                   Directory.EnumerateFileSystemEntries(directory, fileName, SearchOption.TopDirectoryOnly).Any();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Quotes for the .NET Arguments string only when the value contains a space, escaping embedded
    /// double quotes; an empty value becomes "" so it still counts as one argument.
    /// </summary>
    private static string QuoteForProcessArgument(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        if (!value.Contains(' '))
        {
            return value;
        }

        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Wraps in single quotes for /bin/sh, turning each embedded ' into '"'"' (close, quoted quote,
    /// reopen), so it's becomes 'it'"'"'s'; nothing else needs escaping inside single quotes.
    /// </summary>
    private static string QuoteForShellWord(string value) =>
        "'" + value.Replace("'", "'\"'\"'", StringComparison.Ordinal) + "'";
}
