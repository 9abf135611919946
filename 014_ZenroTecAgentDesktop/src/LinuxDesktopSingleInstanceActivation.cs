/*
 * Keeps one desktop process per role and session on Linux by using a Unix domain socket as a
 * meeting point. A starting process calls the TrySignal or TryRequest methods, which build the
 * same socket path the running process listens on and send it one command byte. The running
 * process calls StartListener, which binds that path and, on a background task, turns each
 * received byte into one of three supplied callbacks run on the Avalonia UI thread. The path
 * depends on the runtime directory, the role from SetRole, a session key and, for the admin role,
 * the effective user id, so SetRole must run before either side builds a path.
 */
using System.Net.Sockets;
using Avalonia.Threading;

namespace ZenroTec.Agent.Desktop;

internal static partial class LinuxDesktopSingleInstanceActivation
{
    private const string ActivationSocketFileNamePrefix = "desktop-activate";
    private const byte ActivateCommand = 1;
    private const byte ShutdownCommand = 2;
    private const byte OpenSettingsCommand = 3;
    /// <summary>
    /// Zero is a probe that only tests whether a listener answers; the listener ignores it.
    /// </summary>
    private const byte ProbeCommand = 0;
    /// <summary>
    /// Shared by the accept loop, which runs while it is non-null, and StopListener, which disposes
    /// and clears it.
    /// </summary>
    private static Socket? _listener;
    private static string _role = "tray";

    public static void SetRole(string? role)
    {
        // Null or blank resets the role to "tray"; any other value goes through
        // SanitizePathComponent because it becomes part of the socket file name.
        _role = string.IsNullOrWhiteSpace(role) ? "tray" : SanitizePathComponent(role);
    }

    public static bool TrySignalExistingInstance(bool openSettings = false, bool activate = true)
        => TrySendCommand(GetActivationCommand(openSettings, activate));

    /// <summary>
    /// When activate is false the probe is sent whatever openSettings is; (true, true) gives 3 and
    /// (false, true) gives 1.
    /// </summary>
    internal static byte GetActivationCommand(bool openSettings, bool activate)
        => activate ? (openSettings ? OpenSettingsCommand : ActivateCommand) : ProbeCommand;

    public static bool TryRequestShutdown(string role) => TrySendCommand(ShutdownCommand, role);

    public static bool TrySignalExistingInstance(string role) => TrySendCommand(ActivateCommand, role);

    /// <summary>
    /// True only means the connect and one-byte send succeeded, not that the listener acted; a
    /// missing socket file or any socket error gives false.
    /// </summary>
    private static bool TrySendCommand(byte command, string? role = null)
    {
        var path = GetSocketPath(role);
        if (!SocketPathExists(path))
        {
            return false;
        }

        try
        {
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(path));
            socket.Send([command]);

            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool SocketPathExists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;

        try
        {
            // Looks for any filesystem entry with that exact name in the parent directory, so a
            // socket file is found as well as a regular one; any I/O error reports false.
            var dir = Path.GetDirectoryName(path);
            var fileName = Path.GetFileName(path);
            return !string.IsNullOrWhiteSpace(dir)
                   && !string.IsNullOrWhiteSpace(fileName)
                   && Directory.Exists(dir)
                   && Directory.EnumerateFileSystemEntries(dir, fileName, SearchOption.TopDirectoryOnly).Any();
        }
        catch
        {
            return false;
        }
    }

    public static void StartListener(
        Action activateMainWindow,
        Action shutdownApplication,
        Action openSettings)
    {
        var path = GetSocketPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? Path.GetTempPath());
        // Binding fails on an existing path, so a file left behind by an earlier process is
        // removed first.
        TryDeleteSocket(path);

        _listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        _listener.Bind(new UnixDomainSocketEndPoint(path));
        _listener.Listen(4);

        _ = Task.Run(async () =>
        {
            // Ends when StopListener clears _listener or when an accept or receive throws, which
            // includes disposal of the listener during a pending accept.
            while (_listener is not null)
            {
                Socket? accepted = null;
                try
                {
                    accepted = await _listener.AcceptAsync().ConfigureAwait(false);
                    var buffer = new byte[1];
                    var received = await accepted.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false);
                    // Each connection carries a single command, so it is closed right after the
                    // first read.
                    accepted.Dispose();

                    // A client that connects and closes without sending receives zero bytes, which
                    // is treated as activate.
                    var command = received > 0 ? buffer[0] : ActivateCommand;
                    if (command == ProbeCommand)
                    {
                        continue;
                    }

                    var action = ResolveCommand(command, activateMainWindow, shutdownApplication, openSettings);
                    // Awaiting the UI-thread call before the next accept runs commands one at a
                    // time in arrival order.
                    await Dispatcher.UIThread.InvokeAsync(action);
                }
                catch
                {
                    accepted?.Dispose();
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Any byte other than 2 and 3, including 1, falls back to activate; probes never reach here
    /// because the loop filters them out.
    /// </summary>
    internal static Action ResolveCommand(
        byte command,
        Action activate,
        Action shutdown,
        Action openSettings)
        => command switch
        {
            OpenSettingsCommand => openSettings,
            ShutdownCommand => shutdown,
            _ => activate
        };

    public static void StopListener()
    {
        var path = GetSocketPath();
        try
        {
            // Exceptions here are swallowed so the socket file is still deleted below.
            _listener?.Dispose();
            _listener = null;
        }
        catch
        {
        }

        TryDeleteSocket(path);
    }

    private static string GetSocketPath(string? roleOverride = null)
    {
        var runtimeRoot = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrWhiteSpace(runtimeRoot))
        {
            runtimeRoot = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenroTec");
        }

        var sessionScopeKey = ResolveSessionScopeKey();
        var role = string.IsNullOrWhiteSpace(roleOverride) ? _role : SanitizePathComponent(roleOverride);

        // Both sides must compute the same path, so every input here has to match between the
        // signalling and listening processes.
        return BuildSocketPath(runtimeRoot, role, sessionScopeKey, LinuxPrivilegeHelper.EffectiveUserId);
    }

    internal static string BuildSocketPath(string root, string role, string sessionScopeKey, uint effectiveUserId)
    {
        // For example root "/run/user/1000", role "admin", key "7" and uid 1000 give
        // "/run/user/1000/desktop-activate-admin-uid1000-7.sock"; role "tray" gives
        // "desktop-activate-tray-7.sock".
        var roleName = role == "admin"
            ? $"admin-uid{effectiveUserId}"
            : role;

        return Path.Combine(root, $"{ActivationSocketFileNamePrefix}-{roleName}-{sessionScopeKey}.sock");
    }

    internal static string ResolveSessionScopeKey()
    {
        // Reads the real environment and /proc/self/cgroup, passing them to the overload below.
        return ResolveSessionScopeKey(
            key => Environment.GetEnvironmentVariable(key),
            TryReadSelfCgroup());
    }

    /// <summary>
    /// Precedence: ZENROTEC_SESSION_ID, XDG_SESSION_ID, cgroup session, DISPLAY, then "default".
    /// </summary>
    internal static string ResolveSessionScopeKey(Func<string, string?> environmentReader, string? cgroupContent)
    {
        // Each source that wins is sanitized before use; an unreadable or absent cgroup simply
        // falls through to DISPLAY.
        var zenroTecSessionId = environmentReader("ZENROTEC_SESSION_ID");
        if (!string.IsNullOrWhiteSpace(zenroTecSessionId))
            return SanitizePathComponent(zenroTecSessionId);

        var xdgSessionId = environmentReader("XDG_SESSION_ID");
        if (!string.IsNullOrWhiteSpace(xdgSessionId))
            return SanitizePathComponent(xdgSessionId);

        var cgroupSessionId = TryExtractSessionIdFromCgroup(cgroupContent);
        if (!string.IsNullOrWhiteSpace(cgroupSessionId))
            return SanitizePathComponent(cgroupSessionId);

        var display = environmentReader("DISPLAY");
        if (!string.IsNullOrWhiteSpace(display))
            return SanitizePathComponent(display);

        return "default";
    }

    internal static string? TryExtractSessionIdFromCgroup(string? cgroupContent)
    {
        if (string.IsNullOrWhiteSpace(cgroupContent)) return null;

        const string marker = "session-";
        const string suffix = ".scope";

        // The first line containing "session-" followed by ".scope" wins;
        // "0::/user.slice/user-1000.slice/session-7.scope" yields "7".
        foreach (var line in cgroupContent.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var markerIndex = line.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0) continue;

            var start = markerIndex + marker.Length;
            var scopeIndex = line.IndexOf(suffix, start, StringComparison.Ordinal);
            // Rejects a missing suffix and an empty id such as "session-.scope".
            if (scopeIndex <= start) continue;

            return line[start..scopeIndex];
        }

        return null;
    }

    private static string? TryReadSelfCgroup()
    {
        try
        {
            return File.ReadAllText("/proc/self/cgroup");
        }
        catch
        {
            // Any read failure gives null, which TryExtractSessionIdFromCgroup treats as no cgroup
            // session.
            return null;
        }
    }

    private static void TryDeleteSocket(string? path)
    {
        try
        {
            if (SocketPathExists(path))
            {
                // Failure to delete is ignored; StartListener's later Bind would then report it.
                File.Delete(path!);
            }
        }
        catch
        {
        }
    }
}
