using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using ZenroTec.Agent.Capture.Video;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// Starts a process with this (SYSTEM) token moved into a target session, on a given desktop such
/// as winsta0\Winlogon: DuplicateTokenEx, SetTokenInformation(TokenSessionId), CreateProcessAsUser.
/// </summary>
internal static class CaptureHelperWinlogonLauncher
{
    private const string TargetSessionEnvVar = "ZENROTEC_CAPTURE_TARGET_SESSION_ID";
    private const uint TokenAllAccess = 0xF01FF;
    private const int SecurityImpersonation = 2;
    private const int TokenPrimary = 1;
    private const int TokenSessionId = 12;
    private const uint CreateUnicodeEnvironment = 0x00000400;
    private const uint CreateNoWindow = 0x08000000;

    /// <summary>
    /// The session the helper serves: the id its bootstrap parent passed down, else this process's
    /// own session, else the console session (a service in session 0).
    /// </summary>
    internal static int ResolveLaunchSessionId()
    {
        if (int.TryParse(Environment.GetEnvironmentVariable(TargetSessionEnvVar), out var fromParent) && fromParent > 0)
        {
            return fromParent;
        }

        var own = Process.GetCurrentProcess().SessionId;
        return own > 0 ? own : (int)WTSGetActiveConsoleSessionId();
    }

    internal static bool TryStart(
        int sessionId,
        string desktop,
        string exePath,
        string arguments,
        string workingDirectory,
        IReadOnlyDictionary<string, string> environment,
        Action<string>? log,
        bool skipCaptureEnvRefresh,
        out int processId,
        out string? error)
    {
        processId = 0;
        error = null;
        nint processToken = nint.Zero, primary = nint.Zero;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TokenAllAccess, out processToken))
            {
                error = "OpenProcessToken win32=" + Marshal.GetLastWin32Error();
                return false;
            }

            if (!DuplicateTokenEx(processToken, TokenAllAccess, nint.Zero, SecurityImpersonation, TokenPrimary, out primary))
            {
                error = "DuplicateTokenEx win32=" + Marshal.GetLastWin32Error();
                return false;
            }

            var session = sessionId;
            if (!SetTokenInformation(primary, TokenSessionId, ref session, sizeof(int)))
            {
                error = "SetTokenInformation(TokenSessionId) win32=" + Marshal.GetLastWin32Error();
                return false;
            }

            var childEnvironment = skipCaptureEnvRefresh
                ? environment
                : OpenH264NativeLibrary.BuildChildLaunchEnvironment(workingDirectory, environment);
            var block = BuildEnvironmentBlock(childEnvironment);
            var startup = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>(), lpDesktop = desktop };
            var commandLine = new StringBuilder("\"" + exePath + "\" " + arguments);
            if (!CreateProcessAsUser(
                    primary,
                    exePath,
                    commandLine,
                    nint.Zero,
                    nint.Zero,
                    false,
                    CreateUnicodeEnvironment | CreateNoWindow,
                    block,
                    workingDirectory,
                    ref startup,
                    out var info))
            {
                error = "CreateProcessAsUser win32=" + Marshal.GetLastWin32Error();
                return false;
            }

            CloseHandle(info.hThread);
            CloseHandle(info.hProcess);
            processId = info.dwProcessId;
            log?.Invoke($"Winlogon launcher: started pid={processId} in session {sessionId} on {desktop}.");
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            if (primary != nint.Zero)
            {
                CloseHandle(primary);
            }

            if (processToken != nint.Zero)
            {
                CloseHandle(processToken);
            }
        }
    }

    /// <summary>This process's environment with the given variables added or replaced, as a Unicode block.</summary>
    private static string BuildEnvironmentBlock(IReadOnlyDictionary<string, string> overrides)
    {
        var variables = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
        {
            variables[(string)entry.Key] = (string?)entry.Value ?? "";
        }

        foreach (var (key, value) in overrides)
        {
            variables[key] = value;
        }

        var block = new StringBuilder();
        foreach (var (key, value) in variables)
        {
            block.Append(key).Append('=').Append(value).Append('\0');
        }

        return block.Append('\0').ToString();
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
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint hProcess;
        public nint hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll")] private static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(nint handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint token, uint access, nint attributes, int level, int type, out nint newToken);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool SetTokenInformation(nint token, int infoClass, ref int info, int length);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(
        nint token, string application, StringBuilder commandLine, nint processAttributes, nint threadAttributes,
        bool inheritHandles, uint flags, string environment, string currentDirectory, ref StartupInfo startup, out ProcessInformation info);
}
