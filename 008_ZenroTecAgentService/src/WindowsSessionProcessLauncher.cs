using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

/// <summary>
/// Starts helper programs from the service (SYSTEM, session 0) inside a Windows user session:
/// with the session user's token, with the service's own SYSTEM token moved into the session,
/// or on the secure (winlogon) desktop. Also answers which sessions exist and who is logged on.
/// </summary>
internal static class WindowsSessionProcessLauncher
{
    private const uint WtsCurrentServerHandle = 0;
    private const uint NoConsoleSession = 0xFFFFFFFF;
    private const string DefaultDesktop = @"winsta0\default";
    private const string WinlogonDesktop = @"winsta0\winlogon";

    public static int GetActiveConsoleSessionId()
    {
        if (!OperatingSystem.IsWindows())
        {
            return -1;
        }

        var sessionId = WTSGetActiveConsoleSessionId();
        return sessionId == NoConsoleSession ? -1 : (int)sessionId;
    }

    /// <summary>Sessions a capture helper can be started in: every user-facing state, id above 0.</summary>
    public static IReadOnlyCollection<int> GetCaptureLaunchableSessionIds()
    {
        return EnumerateSessions()
            .Where(x => x.SessionId > 0 && x.State is WtsConnectState.Active
                or WtsConnectState.Connected
                or WtsConnectState.Shadow
                or WtsConnectState.Disconnected
                or WtsConnectState.Idle)
            .Select(x => x.SessionId)
            .ToArray();
    }

    /// <summary>
    /// The requested session when it is there and usable; otherwise the active console session,
    /// then the lowest other usable session; 0 when none is usable. A request of 0 or less means
    /// no preference.
    /// </summary>
    public static int ResolveCaptureLaunchSessionId(
        int requestedSessionId,
        int activeConsoleSessionId,
        IReadOnlyCollection<int> availableSessionIds,
        Func<int, bool> canUseSession)
    {
        if (requestedSessionId > 0
            && availableSessionIds.Contains(requestedSessionId)
            && canUseSession(requestedSessionId))
        {
            return requestedSessionId;
        }

        if (activeConsoleSessionId > 0
            && availableSessionIds.Contains(activeConsoleSessionId)
            && canUseSession(activeConsoleSessionId))
        {
            return activeConsoleSessionId;
        }

        return availableSessionIds
            .Where(x => x > 0)
            .OrderBy(x => x)
            .FirstOrDefault(canUseSession);
    }

    /// <summary>
    /// Sessions above 0 that have a logged-on user, with whether they are active or connected
    /// (as opposed to disconnected or idle).
    /// </summary>
    public static IReadOnlyList<(int SessionId, bool IsActiveOrConnected)> GetAllSessionStates()
    {
        return EnumerateSessions()
            .Where(x => x.SessionId > 0
                        && x.State is not (WtsConnectState.Listen or WtsConnectState.Down or WtsConnectState.Init)
                        && !string.IsNullOrWhiteSpace(QuerySessionString(x.SessionId, WtsInfoClassUserName)))
            .Select(x => (x.SessionId, x.State is WtsConnectState.Active or WtsConnectState.Connected))
            .ToList();
    }

    public static bool TryGetUserSidForSession(int sessionId, out SecurityIdentifier? userSid)
    {
        userSid = null;
        if (!OperatingSystem.IsWindows() || sessionId <= 0)
        {
            return false;
        }

        if (!WTSQueryUserToken((uint)sessionId, out var token))
        {
            return false;
        }

        try
        {
            GetTokenInformation(token, TokenInformationClass.TokenUser, IntPtr.Zero, 0, out var length);
            if (length <= 0)
            {
                return false;
            }

            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (!GetTokenInformation(token, TokenInformationClass.TokenUser, buffer, length, out _))
                {
                    return false;
                }

                // TOKEN_USER starts with a SID_AND_ATTRIBUTES whose first field points at the SID.
                var sidPointer = Marshal.ReadIntPtr(buffer);
                userSid = new SecurityIdentifier(sidPointer);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(token);
        }
    }

    /// <summary>Starts the program as the user logged on to the session, on its default desktop.</summary>
    public static bool TryStartInSession(
        int sessionId,
        string executablePath,
        string? arguments,
        ILogger logger,
        out int processId,
        out string? error)
    {
        processId = 0;
        if (!TryQueryUserToken(sessionId, out var userToken, out error))
        {
            return false;
        }

        try
        {
            return TryCreateProcess(userToken, executablePath, arguments, DefaultDesktop, useUserEnvironment: true, logger, out processId, out error);
        }
        finally
        {
            CloseHandle(userToken);
        }
    }

    /// <summary>
    /// Capture runs as the session user; a session without one (the console at the logon
    /// screen) gets the SYSTEM token instead.
    /// </summary>
    public static bool TryStartCaptureInSession(
        int sessionId,
        string executablePath,
        string? arguments,
        ILogger logger,
        out int processId,
        out string? error)
    {
        if (TryStartInSession(sessionId, executablePath, arguments, logger, out processId, out error))
        {
            return true;
        }

        logger.LogInformation(
            "Capture helper could not start with the user token of session {SessionId} ({Error}); using the SYSTEM token.",
            sessionId,
            error);
        return TryStartAsSystemInSession(sessionId, executablePath, arguments, logger, out processId, out error);
    }

    /// <summary>Starts the program with the service's SYSTEM token moved into the session.</summary>
    public static bool TryStartAsSystemInSession(
        int sessionId,
        string executablePath,
        string? arguments,
        ILogger logger,
        out int processId,
        out string? error)
    {
        return TryStartSystemProcess(sessionId, executablePath, arguments, DefaultDesktop, logger, out processId, out error);
    }

    /// <summary>
    /// Starts the program as SYSTEM on the secure desktop (logon/UAC screen) of the session,
    /// or of the active console session when none is given.
    /// </summary>
    public static bool TryStartOnWinlogonDesktop(
        string executablePath,
        string? arguments,
        ILogger logger,
        out int processId,
        out string? error,
        int sessionId = 0)
    {
        var targetSessionId = sessionId > 0 ? sessionId : GetActiveConsoleSessionId();
        return TryStartSystemProcess(targetSessionId, executablePath, arguments, WinlogonDesktop, logger, out processId, out error);
    }

    /// <summary>
    /// The command line another process was started with (the Process class only knows the
    /// arguments of processes it started itself). Null when it cannot be read.
    /// </summary>
    public static string? TryReadProcessCommandLine(int processId)
    {
        if (!OperatingSystem.IsWindows() || processId <= 0)
        {
            return null;
        }

        var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            NtQueryInformationProcess(process, ProcessCommandLineInformation, IntPtr.Zero, 0, out var length);
            if (length <= 0)
            {
                return null;
            }

            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                if (NtQueryInformationProcess(process, ProcessCommandLineInformation, buffer, length, out _) != 0)
                {
                    return null;
                }

                // The buffer holds a UNICODE_STRING (byte length, capacity, pointer into the
                // same buffer).
                var byteLength = (ushort)Marshal.ReadInt16(buffer);
                var text = Marshal.ReadIntPtr(buffer, IntPtr.Size);
                return byteLength == 0 ? "" : Marshal.PtrToStringUni(text, byteLength / 2);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        finally
        {
            CloseHandle(process);
        }
    }

    private static bool TryStartSystemProcess(
        int sessionId,
        string executablePath,
        string? arguments,
        string desktop,
        ILogger logger,
        out int processId,
        out string? error)
    {
        processId = 0;
        error = null;
        if (!OperatingSystem.IsWindows())
        {
            error = "windows_required";
            return false;
        }

        if (sessionId < 0)
        {
            error = "session_required";
            return false;
        }

        if (!OpenProcessToken(GetCurrentProcess(), TokenAccessAll, out var ownToken))
        {
            error = "open_process_token_failed:" + Marshal.GetLastWin32Error();
            return false;
        }

        try
        {
            if (!DuplicateTokenEx(ownToken, TokenAccessAll, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out var systemToken))
            {
                error = "duplicate_token_failed:" + Marshal.GetLastWin32Error();
                return false;
            }

            try
            {
                var targetSession = sessionId;
                if (!SetTokenInformation(systemToken, TokenInformationClass.TokenSessionId, ref targetSession, sizeof(int)))
                {
                    error = "set_token_session_failed:" + Marshal.GetLastWin32Error();
                    return false;
                }

                return TryCreateProcess(systemToken, executablePath, arguments, desktop, useUserEnvironment: false, logger, out processId, out error);
            }
            finally
            {
                CloseHandle(systemToken);
            }
        }
        finally
        {
            CloseHandle(ownToken);
        }
    }

    private static bool TryQueryUserToken(int sessionId, out IntPtr primaryToken, out string? error)
    {
        primaryToken = IntPtr.Zero;
        error = null;
        if (!OperatingSystem.IsWindows())
        {
            error = "windows_required";
            return false;
        }

        if (sessionId <= 0)
        {
            error = "user_session_required";
            return false;
        }

        if (!WTSQueryUserToken((uint)sessionId, out var impersonationToken))
        {
            error = "user_token_unavailable:" + Marshal.GetLastWin32Error();
            return false;
        }

        try
        {
            if (!DuplicateTokenEx(impersonationToken, TokenAccessAll, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out primaryToken))
            {
                error = "duplicate_token_failed:" + Marshal.GetLastWin32Error();
                return false;
            }

            return true;
        }
        finally
        {
            CloseHandle(impersonationToken);
        }
    }

    private static bool TryCreateProcess(
        IntPtr token,
        string executablePath,
        string? arguments,
        string desktop,
        bool useUserEnvironment,
        ILogger logger,
        out int processId,
        out string? error)
    {
        processId = 0;
        error = null;
        var environment = IntPtr.Zero;
        if (useUserEnvironment && !CreateEnvironmentBlock(out environment, token, false))
        {
            environment = IntPtr.Zero;
        }

        try
        {
            var commandLine = new StringBuilder("\"" + executablePath + "\"");
            if (!string.IsNullOrWhiteSpace(arguments))
            {
                commandLine.Append(' ').Append(arguments);
            }

            var startupInfo = new StartupInfo
            {
                cb = Marshal.SizeOf<StartupInfo>(),
                lpDesktop = desktop
            };
            var flags = CreateNoWindow | (environment != IntPtr.Zero ? CreateUnicodeEnvironment : 0);
            if (!CreateProcessAsUser(
                    token,
                    executablePath,
                    commandLine,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    false,
                    flags,
                    environment,
                    Path.GetDirectoryName(executablePath),
                    ref startupInfo,
                    out var processInfo))
            {
                var code = Marshal.GetLastWin32Error();
                error = $"create_process_failed:{code}:{new Win32Exception(code).Message}";
                logger.LogWarning("CreateProcessAsUser failed for {Path} on {Desktop}: {Error}", executablePath, desktop, error);
                return false;
            }

            CloseHandle(processInfo.hThread);
            CloseHandle(processInfo.hProcess);
            processId = (int)processInfo.dwProcessId;
            return true;
        }
        finally
        {
            if (environment != IntPtr.Zero)
            {
                DestroyEnvironmentBlock(environment);
            }
        }
    }

    private static List<(int SessionId, WtsConnectState State)> EnumerateSessions()
    {
        var result = new List<(int SessionId, WtsConnectState State)>();
        if (!OperatingSystem.IsWindows()
            || !WTSEnumerateSessions((IntPtr)WtsCurrentServerHandle, 0, 1, out var basePointer, out var count))
        {
            return result;
        }

        try
        {
            var size = Marshal.SizeOf<WtsSessionInfo>();
            for (var i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<WtsSessionInfo>(IntPtr.Add(basePointer, i * size));
                result.Add(((int)info.SessionId, info.State));
            }
        }
        finally
        {
            WTSFreeMemory(basePointer);
        }

        return result;
    }

    private static string? QuerySessionString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation((IntPtr)WtsCurrentServerHandle, sessionId, infoClass, out var buffer, out _))
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    private const int WtsInfoClassUserName = 5;
    private const uint TokenAccessAll = 0xF01FF;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int ProcessCommandLineInformation = 60;

    private enum WtsConnectState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init,
    }

    private enum TokenInformationClass
    {
        TokenUser = 1,
        TokenSessionId = 12,
    }

    private struct WtsSessionInfo
    {
        public uint SessionId;
        public IntPtr WinStationName;
        public WtsConnectState State;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }

    private struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSEnumerateSessions(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes, int impersonationLevel, int tokenType, out IntPtr newToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(IntPtr token, TokenInformationClass informationClass, ref int information, int length);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr token, TokenInformationClass informationClass, IntPtr information, int length, out int returnLength);

    [DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessAsUser(
        IntPtr token,
        string? applicationName,
        StringBuilder commandLine,
        IntPtr processAttributes,
        IntPtr threadAttributes,
        bool inheritHandles,
        uint creationFlags,
        IntPtr environment,
        string? currentDirectory,
        ref StartupInfo startupInfo,
        out ProcessInformation processInformation);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(IntPtr environment);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int informationClass, IntPtr information, int length, out int returnLength);
}
