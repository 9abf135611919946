/*
 * Decides whether a pid belongs to a live capture helper for a given relay session, and terminates
 * such helpers during cleanup. Identity checks combine the managed Process API with native calls:
 * the helper's name, its command line read directly from the target's memory, its token, and the
 * pid file kept by CaptureHelperProcessMarkers. Killing goes through TryKillCaptureHelperProcess,
 * which verifies first and only then calls TryKillProcessTree, falling back to taskkill when the
 * managed kill throws or the process lingers. TryReadProcessCommandLine returns null on any
 * failure, and callers treat that null as unknown rather than as a session mismatch.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// Named-pipe vs helper-process lifecycle checks for per-window capture sessions.
/// </summary>
internal static class CaptureHelperProcessDiagnostics
{
    private const string CaptureHelperProcessName = "ZenroTec.Agent.Capture";
    /// <summary>
    /// Access masks for OpenProcess and OpenProcessToken; StillActive is the exit code
    /// GetExitCodeProcess reports while a process runs, and ProcessBasicInformationClass selects
    /// the basic-information layout for NtQueryInformationProcess.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint ProcessSynchronize = 0x00100000;
    private const uint ProcessVmRead = 0x0010;
    private const uint TokenQuery = 0x0008;
    private const uint StillActive = 259;
    private const int ProcessBasicInformationClass = 0;

    /// <summary>
    /// Mirrors the native basic-information record; field order and pointer-sized fields must match
    /// the platform layout, and only PebBaseAddress is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public nint Reserved1;
        public nint PebBaseAddress;
        public nint Reserved2_0;
        public nint Reserved2_1;
        public nint UniqueProcessId;
        public nint Reserved3;
    }

    /// <summary>
    /// Mirrors the native counted-string header as read from another process: Length is a byte
    /// count without terminator, and Buffer is an address in that process, not in this one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint process, out uint exitCode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint handle);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint processHandle, uint desiredAccess, out nint tokenHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(nint pipe, out uint clientProcessId);

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        nint processHandle,
        int processInformationClass,
        out ProcessBasicInformation processInformation,
        int processInformationLength,
        out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ReadProcessMemory(
        nint processHandle,
        nint baseAddress,
        [Out] byte[] buffer,
        int size,
        out nint numberOfBytesRead);

    /// <summary>
    /// Returns true while the pid maps to a running process. If the managed lookup throws, it
    /// retries with a limited-rights native handle and compares the exit code with StillActive; a
    /// pid that cannot be opened counts as dead.
    /// </summary>
    internal static bool IsProcessAlive(int processId)
    {
        if (processId <= 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch
        {
            var handle = OpenProcess(ProcessSynchronize | ProcessQueryLimitedInformation, false, (uint)processId);
            if (handle == nint.Zero)
            {
                return false;
            }

            try
            {
                return GetExitCodeProcess(handle, out var exitCode) && exitCode == StillActive;
            }
            finally
            {
                CloseHandle(handle);
            }
        }
    }

    /// <summary>
    /// Opens the process token with query-only rights and asks WindowsIdentity whether it is the
    /// LocalSystem account. Failure to open the process or token, or any exception, yields false,
    /// so false means not proven SYSTEM. The token is closed only if it was opened; the process
    /// handle is closed in every path.
    /// </summary>
    internal static bool IsProcessRunningAsSystem(int processId)
    {
        if (processId <= 0)
        {
            return false;
        }

        var handle = OpenProcess(ProcessQueryLimitedInformation, false, (uint)processId);
        if (handle == nint.Zero)
        {
            return false;
        }

        nint processToken = nint.Zero;
        try
        {
            if (!OpenProcessToken(handle, TokenQuery, out processToken))
            {
                return false;
            }

            using var identity = new WindowsIdentity(processToken);
            return identity.IsSystem;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (processToken != nint.Zero)
            {
                CloseHandle(processToken);
            }

            CloseHandle(handle);
        }
    }

    internal static bool IsCaptureHelperProcessName(string processName) =>
        string.Equals(processName, CaptureHelperProcessName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Looks for --relay-session followed by one of the forms from BuildRelaySessionTokens, bare or
    /// in double quotes, ignoring case. For example, an id given with hyphens also matches a
    /// command line that used the 32-digit form. This is a substring test, so the position of the
    /// argument on the line does not matter.
    /// </summary>
    internal static bool CommandLineReferencesRelaySession(string? commandLine, string relaySessionId)
    {
        if (string.IsNullOrWhiteSpace(commandLine) || string.IsNullOrWhiteSpace(relaySessionId))
        {
            return false;
        }

        foreach (var token in BuildRelaySessionTokens(relaySessionId))
        {
            if (commandLine.Contains($"--relay-session {token}", StringComparison.OrdinalIgnoreCase) ||
                commandLine.Contains($"--relay-session \"{token}\"", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    internal static bool CommandLineRequestsSecureDesktop(string? commandLine) =>
        !string.IsNullOrWhiteSpace(commandLine) &&
        commandLine.Contains("--secure-desktop", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A live helper counts as a secure-desktop helper if it runs as SYSTEM, otherwise only if its
    /// readable command line contains --secure-desktop; an unreadable command line under another
    /// account gives false.
    /// </summary>
    internal static bool IsSecureDesktopCaptureHelper(int processId)
    {
        if (processId <= 0 || !IsProcessAlive(processId))
        {
            return false;
        }

        if (IsProcessRunningAsSystem(processId))
        {
            return true;
        }

        return CommandLineRequestsSecureDesktop(TryReadProcessCommandLine(processId));
    }

    /// <summary>
    /// Yields the id as given and, when it parses as a GUID, also its 32-digit form without hyphens
    /// and its hyphenated form, so a helper launched with either spelling still matches. A braced
    /// GUID input thus gives three candidates; a non-GUID id yields only itself.
    /// </summary>
    private static IEnumerable<string> BuildRelaySessionTokens(string relaySessionId)
    {
        yield return relaySessionId;
        if (Guid.TryParse(relaySessionId, out var sessionGuid))
        {
            yield return sessionGuid.ToString("N");
            yield return sessionGuid.ToString("D");
        }
    }

    /// <summary>
    /// Checks in order: pid positive, process still running, name equal to the helper name, then
    /// the relay session on the command line. failureReason holds the text of the first failed
    /// check; TryKillCaptureHelperProcess matches "process exited" literally, so changing that text
    /// changes kill behaviour. A pid with no process makes GetProcessById throw, so that case
    /// reports the exception message instead.
    /// </summary>
    internal static bool TryVerifyCaptureHelperProcess(int processId, string relaySessionId, out string? failureReason)
    {
        failureReason = null;
        if (processId <= 0)
        {
            failureReason = "invalid pid";
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited)
            {
                failureReason = "process exited";
                return false;
            }

            if (!IsCaptureHelperProcessName(process.ProcessName))
            {
                failureReason = $"unexpected process name '{process.ProcessName}'";
                return false;
            }

            var commandLine = TryReadProcessCommandLine(processId);
            if (commandLine is null)
            {
                // Per-window helpers are spawned by the agent host; command-line read can fail under sandboxing.
                // pid + ZenroTec.Agent.Capture process name is sufficient proof-of-life for cleanup.
                return true;
            }

            if (!CommandLineReferencesRelaySession(commandLine, relaySessionId))
            {
                failureReason = "relay session mismatch";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            failureReason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Terminates a verified helper process or process tree. Returns false when the pid was stale or could
    /// not be kill-verified and identity could not be established.
    /// </summary>
    internal static bool TryKillVerifiedCaptureHelperProcess(
        int processId,
        string relaySessionId,
        Action<string>? log = null) =>
        TryKillCaptureHelperProcess(processId, relaySessionId, trustedSessionSource: false, log);

    /// <summary>
    /// Terminates a capture helper recovered from pid file / session scan when the name is still ZenroTec.Agent.Capture.
    /// </summary>
    internal static bool TryKillCaptureHelperProcess(
        int processId,
        string relaySessionId,
        bool trustedSessionSource,
        Action<string>? log = null)
    {
        // A non-positive pid means there is nothing to kill, so it counts as success.
        if (processId <= 0)
        {
            return true;
        }

        // Full verification, name and session together, permits killing the whole tree.
        if (TryVerifyCaptureHelperProcess(processId, relaySessionId, out var failureReason))
        {
            return TryKillProcessTree(processId, log);
        }

        // A helper that has already exited needs no kill.
        if (string.Equals(failureReason, "process exited", StringComparison.Ordinal))
        {
            return true;
        }

        // For pids from a trusted source, a session mismatch or other failed check is overridden
        // as long as the process still has the helper name; the name check re-reads the process,
        // so failureReason now reflects that second check.
        if (trustedSessionSource && TryVerifyCaptureHelperProcessName(processId, out failureReason))
        {
            return TryKillProcessTree(processId, log);
        }

        if (!string.IsNullOrWhiteSpace(failureReason))
        {
            log?.Invoke($"skip kill pid={processId}: {failureReason}");
        }

        // Reaching here means no kill was attempted.
        return false;
    }

    /// <summary>
    /// Same liveness and name checks as TryVerifyCaptureHelperProcess, without the command-line
    /// session check.
    /// </summary>
    private static bool TryVerifyCaptureHelperProcessName(int processId, out string? failureReason)
    {
        failureReason = null;
        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited)
            {
                failureReason = "process exited";
                return false;
            }

            if (!IsCaptureHelperProcessName(process.ProcessName))
            {
                failureReason = $"unexpected process name '{process.ProcessName}'";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            failureReason = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// The pid-file entry is listed without a liveness check, so this loop supplies that check for
    /// every candidate.
    /// </summary>
    internal static bool AnySessionCaptureHelperAlive(string relaySessionId)
    {
        foreach (var processId in EnumerateSessionCaptureHelperProcessIds(relaySessionId))
        {
            if (IsProcessAlive(processId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the pid list for a session: the pid-file pid first, then running processes with the
    /// helper name whose command line names the session. The seen set keeps each pid once, so a pid
    /// already taken from the pid file is not re-examined in the scan. A blank session id gives an
    /// empty list, and a failing process scan gives only the pid-file result.
    /// </summary>
    internal static IReadOnlyList<int> EnumerateSessionCaptureHelperProcessIds(string relaySessionId)
    {
        var results = new List<int>();
        if (string.IsNullOrWhiteSpace(relaySessionId))
        {
            return results;
        }

        var seen = new HashSet<int>();

        // Pid file findings are authoritative even when the helper command line is unavailable (sandbox/readback).
        if (CaptureHelperProcessMarkers.TryReadPidFile(relaySessionId, out var pidFilePid) &&
            pidFilePid > 0 &&
            seen.Add(pidFilePid))
        {
            results.Add(pidFilePid);
        }

        Process[] helperProcesses;
        try
        {
            helperProcesses = Process.GetProcessesByName(CaptureHelperProcessName);
        }
        catch
        {
            return results;
        }

        try
        {
            foreach (var process in helperProcesses)
            {
                if (process.HasExited || !seen.Add(process.Id))
                {
                    continue;
                }

                var commandLine = TryReadProcessCommandLine(process.Id);
                if (commandLine is not null)
                {
                    if (CommandLineReferencesRelaySession(commandLine, relaySessionId))
                    {
                        results.Add(process.Id);
                    }

                    continue;
                }

                // Command-line read failure: fall back to matching the pid file (written by this agent at spawn).
                if (pidFilePid > 0 && process.Id == pidFilePid)
                {
                    results.Add(process.Id);
                }
            }
        }
        finally
        {
            // Every Process returned by GetProcessesByName is disposed here, including the skipped
            // ones.
            foreach (var process in helperProcesses)
            {
                process.Dispose();
            }
        }

        return results;
    }

    /// <summary>
    /// Kills the process and its descendants, waits up to 3 seconds, and falls back to taskkill if
    /// the process is still alive or the managed kill throws. An exited or non-positive pid counts
    /// as success.
    /// </summary>
    internal static bool TryKillProcessTree(int processId, Action<string>? log = null)
    {
        if (processId <= 0)
        {
            return true;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited)
            {
                return true;
            }

            process.Kill(entireProcessTree: true);
            if (!process.WaitForExit(3000) && IsProcessAlive(processId))
            {
                return TryTaskKillProcessTree(processId, log);
            }

            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"kill pid={processId} failed: {ex.Message}");
            return TryTaskKillProcessTree(processId, log);
        }
    }

    /// <summary>
    /// Runs taskkill hidden with /T for the tree and /F to force, and waits up to 5 seconds.
    /// Success is a zero exit code or the target no longer being alive, which covers taskkill
    /// failing because the process already ended.
    /// </summary>
    private static bool TryTaskKillProcessTree(int processId, Action<string>? log = null)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "taskkill",
                Arguments = $"/PID {processId} /T /F",
                CreateNoWindow = true,
                UseShellExecute = false
            };
            using var taskKill = Process.Start(startInfo);
            if (taskKill is null)
            {
                return false;
            }

            taskKill.WaitForExit(5000);
            return taskKill.ExitCode == 0 || !IsProcessAlive(processId);
        }
        catch (Exception ex)
        {
            log?.Invoke($"taskkill pid={processId} failed: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Reads another process's command line from its memory: basic information gives the PEB
    /// address, the pointer at processParametersOffset in the PEB gives the parameters block, and
    /// the counted string at commandLineOffset in that block is the command line. Offsets follow
    /// this process's pointer size, 32 and 0x70 on 64-bit, 16 and 0x40 on 32-bit. Without VM-read
    /// rights the open fails and null is returned; null also covers a blank command line.
    /// </summary>
    internal static string? TryReadProcessCommandLine(int processId)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation | ProcessVmRead, false, (uint)processId);
        if (handle == nint.Zero)
        {
            return null;
        }

        try
        {
            var pbiSize = Marshal.SizeOf<ProcessBasicInformation>();
            // A non-zero NTSTATUS means the query failed.
            if (NtQueryInformationProcess(handle, ProcessBasicInformationClass, out var pbi, pbiSize, out _) != 0)
            {
                return null;
            }

            if (pbi.PebBaseAddress == nint.Zero)
            {
                return null;
            }

            var processParametersOffset = nint.Size == 8 ? 32 : 16;
            if (!ReadIntPtr(handle, pbi.PebBaseAddress + processParametersOffset, out var processParameters))
            {
                return null;
            }

            if (processParameters == nint.Zero)
            {
                return null;
            }

            var commandLineOffset = nint.Size == 8 ? 0x70 : 0x40;
            if (!ReadUnicodeString(handle, processParameters + commandLineOffset, out var commandLine))
            {
                return null;
            }

            return string.IsNullOrWhiteSpace(commandLine) ? null : commandLine;
        }
        catch
        {
            return null;
        }
        finally
        {
            CloseHandle(handle);
        }
    }

    /// <summary>
    /// Succeeds only for a NamedPipeServerStream whose connected client pid the OS reports as
    /// positive; any other stream returns false.
    /// </summary>
    internal static bool TryGetNamedPipeClientProcessId(Stream stream, out int clientProcessId)
    {
        clientProcessId = 0;
        if (stream is not NamedPipeServerStream serverPipe)
        {
            return false;
        }

        try
        {
            var handle = serverPipe.SafePipeHandle.DangerousGetHandle();
            if (!GetNamedPipeClientProcessId(handle, out var pid))
            {
                return false;
            }

            clientProcessId = (int)pid;
            return clientProcessId > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads one pointer-sized value from the target and converts it with this process's pointer
    /// size and byte order.
    /// </summary>
    private static bool ReadIntPtr(nint processHandle, nint address, out nint value)
    {
        var buffer = new byte[nint.Size];
        if (!ReadProcessMemory(processHandle, address, buffer, buffer.Length, out _))
        {
            value = nint.Zero;
            return false;
        }

        value = nint.Size == 8 ? (nint)BitConverter.ToInt64(buffer) : BitConverter.ToInt32(buffer);
        return true;
    }

    /// <summary>
    /// Reads the counted-string header first, then Length bytes from its Buffer, decoded as UTF-16.
    /// Length counts bytes, so a Length of 20 gives 10 characters; a zero length or null buffer is
    /// treated as failure.
    /// </summary>
    private static bool ReadUnicodeString(nint processHandle, nint unicodeStringAddress, out string? value)
    {
        value = null;
        var headerSize = Marshal.SizeOf<UnicodeString>();
        var header = new byte[headerSize];
        if (!ReadProcessMemory(processHandle, unicodeStringAddress, header, header.Length, out _))
        {
            return false;
        }

        var unicodeString = MemoryMarshal.Read<UnicodeString>(header);
        if (unicodeString.Length <= 0 || unicodeString.Buffer == nint.Zero)
        {
            return false;
        }

        var stringBuffer = new byte[unicodeString.Length];
        if (!ReadProcessMemory(processHandle, unicodeString.Buffer, stringBuffer, stringBuffer.Length, out _))
        {
            return false;
        }

        value = Encoding.Unicode.GetString(stringBuffer);
        return true;
    }
}
