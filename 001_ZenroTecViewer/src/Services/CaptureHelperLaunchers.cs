using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Starts the capture helper on the secure (Winlogon) desktop of this process's session. That needs
/// a SYSTEM token: a viewer running as SYSTEM duplicates its own token into the session; any other
/// viewer cannot, says so and returns false (the caller then starts the helper normally).
/// </summary>
internal static class CaptureHelperPortableSecureLauncher
{
    private static readonly TimeSpan DefaultWaitTimeout = TimeSpan.FromSeconds(10);

    public static bool TryStart(string executablePath, string arguments, string workingDirectory, string relaySessionId, Action<string>? log)
    {
        if (!OperatingSystem.IsWindows())
        {
            log?.Invoke("Secure desktop launch is Windows only.");
            return false;
        }

        using var identity = WindowsIdentity.GetCurrent();
        if (!identity.IsSystem)
        {
            log?.Invoke("Secure desktop launch needs a SYSTEM token; this viewer runs as " + identity.Name + ".");
            return false;
        }

        var sessionId = Process.GetCurrentProcess().SessionId;
        if (!CaptureHelperNative.TryDuplicatePrimaryToken(identity.Token, sessionId, out var token, out var error))
        {
            log?.Invoke("Secure desktop token failed: " + error);
            return false;
        }

        using (token)
        {
            if (!CaptureHelperNative.TryCreateProcessAsUser(token, @"winsta0\winlogon", executablePath, arguments, workingDirectory, null, out var pid, out error))
            {
                log?.Invoke("Secure desktop launch failed: " + error);
                return false;
            }

            CaptureHelperProcessMarkers.TryWritePidFileForProcess(relaySessionId, pid);
            log?.Invoke($"Secure capture helper started (pid={pid}, session={sessionId}).");
            return true;
        }
    }

    /// <summary>
    /// Waits for the helper of this relay session to be running: its pid file names a live process.
    /// </summary>
    public static bool TryWaitForHelperProcess(string relaySessionId, out Process? process, TimeSpan? timeout = null)
    {
        process = null;
        var deadline = Stopwatch.StartNew();
        var limit = timeout ?? DefaultWaitTimeout;
        do
        {
            if (CaptureHelperProcessMarkers.TryReadPidFile(relaySessionId, out var pid)
                && pid > 0
                && CaptureHelperProcessDiagnostics.IsProcessAlive(pid))
            {
                try
                {
                    process = Process.GetProcessById(pid);
                    return true;
                }
                catch (ArgumentException)
                {
                }
            }

            Thread.Sleep(100);
        }
        while (deadline.Elapsed < limit);

        return false;
    }
}

/// <summary>
/// Starts the capture helper as the user logged on to a session (for Windows Graphics Capture and
/// the hardware encoder, which need the user's desktop). Takes the session's user token, which
/// only a SYSTEM process may query; otherwise the error says why and the caller falls back.
/// </summary>
internal static class CaptureHelperInteractiveUserLauncher
{
    public static bool TryStart(
        int sessionId,
        string executablePath,
        string arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? environment,
        Action<string>? log,
        out int processId,
        out string? error)
    {
        processId = 0;
        if (!OperatingSystem.IsWindows())
        {
            error = "windows_only";
            return false;
        }

        if (!CaptureHelperNative.WTSQueryUserToken((uint)sessionId, out var userToken))
        {
            error = "WTSQueryUserToken: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }

        using var token = new SafeTokenHandle(userToken);
        if (!CaptureHelperNative.TryDuplicatePrimaryToken(token.DangerousGetHandle(), sessionId, out var primary, out error))
        {
            return false;
        }

        using (primary)
        {
            if (!CaptureHelperNative.TryCreateProcessAsUser(primary, @"winsta0\default", executablePath, arguments, workingDirectory, environment, out processId, out error))
            {
                return false;
            }
        }

        log?.Invoke($"Capture helper started as the interactive user of session {sessionId} (pid={processId}).");
        error = null;
        return true;
    }
}

/// <summary>What the log needs before a secure-desktop launch: who we are and which desktop takes input.</summary>
internal static class WinlogonCaptureLaunchDiagnostics
{
    public static void LogPreLaunch(ILogger logger)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var identity = WindowsIdentity.GetCurrent();
        logger.LogInformation(
            "Secure desktop launch: user={User}, system={IsSystem}, session={Session}, inputDesktop={Desktop}",
            identity.Name,
            identity.IsSystem,
            Process.GetCurrentProcess().SessionId,
            CaptureHelperNative.TryGetInputDesktopName() ?? "<unavailable>");
    }
}

internal sealed class SafeTokenHandle() : Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid(true)
{
    public SafeTokenHandle(IntPtr handle) : this() => SetHandle(handle);

    protected override bool ReleaseHandle() => CaptureHelperNative.CloseHandle(handle);
}

internal static class CaptureHelperNative
{
    private const uint TokenAllAccess = 0xF01FF;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenSessionId = 12;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;
    private const int UoiName = 2;
    private const uint DesktopReadObjects = 0x0001;

    public static bool TryDuplicatePrimaryToken(IntPtr source, int sessionId, out SafeTokenHandle token, out string? error)
    {
        token = new SafeTokenHandle();
        if (!DuplicateTokenEx(source, TokenAllAccess, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var duplicated))
        {
            error = "DuplicateTokenEx: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }

        token = new SafeTokenHandle(duplicated);
        var session = sessionId;
        if (!SetTokenInformation(duplicated, TokenSessionId, ref session, sizeof(int)))
        {
            error = "SetTokenInformation(session): " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
            token.Dispose();
            return false;
        }

        error = null;
        return true;
    }

    public static bool TryCreateProcessAsUser(
        SafeTokenHandle token,
        string desktop,
        string executablePath,
        string arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string>? environment,
        out int processId,
        out string? error)
    {
        processId = 0;
        var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = desktop };
        var commandLine = new StringBuilder($"\"{executablePath}\" {arguments}");
        var environmentBlock = IntPtr.Zero;
        try
        {
            if (environment is { Count: > 0 })
            {
                var merged = Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
                    .ToDictionary(entry => (string)entry.Key, entry => (string?)entry.Value ?? "", StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in environment)
                {
                    merged[key] = value;
                }

                environmentBlock = Marshal.StringToHGlobalUni(string.Concat(merged.Select(pair => pair.Key + "=" + pair.Value + "\0")) + "\0");
            }

            if (!CreateProcessAsUser(token.DangerousGetHandle(), null, commandLine, IntPtr.Zero, IntPtr.Zero, false,
                    CreateUnicodeEnvironment | CreateNoWindow, environmentBlock, workingDirectory, ref startup, out var info))
            {
                error = "CreateProcessAsUser: " + new Win32Exception(Marshal.GetLastWin32Error()).Message;
                return false;
            }

            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
            processId = info.dwProcessId;
            error = null;
            return true;
        }
        finally
        {
            if (environmentBlock != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(environmentBlock);
            }
        }
    }

    public static string? TryGetInputDesktopName()
    {
        var desktop = OpenInputDesktop(0, false, DesktopReadObjects);
        if (desktop == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var buffer = new StringBuilder(256);
            return GetUserObjectInformation(desktop, UoiName, buffer, buffer.Capacity * 2, out _) ? buffer.ToString() : null;
        }
        finally
        {
            CloseDesktop(desktop);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    public static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, int tokenInformationClass, ref int tokenInformation, int tokenInformationLength);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint desiredAccess);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetUserObjectInformation(IntPtr obj, int index, StringBuilder info, int length, out int needed);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(IntPtr desktop);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr handle);
}
