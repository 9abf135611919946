/*
 * Applies an update package handed over on the command line, either by running an MSI through
 * msiexec or by unpacking a ZIP over an install folder, then writes a JSON result file and
 * restarts the updated software. Run parses the arguments, takes a machine-wide mutex for MSI
 * updates only, waits for the calling process to exit, then dispatches on package-kind. Every step
 * appends to a runtime log whose write failures are swallowed. UpdaterTestHooks is a set of
 * process-wide static delegates and flags that, when set, replace sleeps, process starts, process
 * lookups and folder paths, or force the fallback and failure branches.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using ZenroTec.Update;

namespace ZenroTec.Updater;

internal static class Program
{
    /// <summary>
    /// Returns Run's exit code: 0 when an install path finished, 1 when any exception reached Run's
    /// catch.
    /// </summary>
    static int Main(string[] args) => UpdaterApplication.Run(args);
}

internal static class UpdaterApplication
{
    /// <summary>
    /// The "Global\" prefix places the mutex in the machine-wide namespace, so updaters running in
    /// different sessions contend for the same lock.
    /// </summary>
    const string MsiMutexName = "Global\\ZenroTec.Updater.AgentMsi";

    /// <summary>
    /// Order matters: arguments are parsed first, so a missing required argument fails before a log
    /// path exists, and the catch then builds one. The MSI lock is taken before anything is logged
    /// or waited on, so a second MSI updater exits without touching the result file.
    /// </summary>
    internal static int Run(string[] args)
    {
        // These four are declared outside the try so the catch and finally can see how far
        // execution got.
        var resultPath = "";
        var version = "";
        var runtimeLogPath = "";
        Mutex? msiMutex = null;
        var mutexAcquired = false;
        var requiresMsiLock = false;

        try
        {
            var argsMap = ParseArgs(args);
            var packageKind = GetRequired(argsMap, "package-kind");
            var packagePath = GetRequired(argsMap, "package-path");
            resultPath = GetRequired(argsMap, "result-path");
            version = GetRequired(argsMap, "version");
            // A missing or non-numeric value gives 0, which skips the wait for the caller below.
            var processId = GetInt(argsMap, "process-id", 0);
            var targetDir = GetOptional(argsMap, "target-dir");
            var executablePath = GetOptional(argsMap, "executable-path");
            var serviceName = GetOptional(argsMap, "service-name");
            var restartService = GetBool(argsMap, "restart-service", false);

            runtimeLogPath = BuildRuntimeLogPath();

            if (string.Equals(packageKind, "msi", StringComparison.OrdinalIgnoreCase))
            {
                requiresMsiLock = true;
                // WaitOne(0) is a non-blocking attempt, so a busy lock fails at once instead of
                // queueing behind the other updater.
                msiMutex = UpdaterTestHooks.CreateMsiMutex?.Invoke() ?? new Mutex(false, MsiMutexName);
                try
                {
                    mutexAcquired = msiMutex.WaitOne(0);
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex means the previous owner ended without releasing it; the
                    // waiting thread now owns it, so this counts as acquired.
                    mutexAcquired = true;
                }

                if (!mutexAcquired)
                {
                    throw new InvalidOperationException("Another ZenroTec agent MSI updater is already running.");
                }
            }

            AppendRuntimeLog(runtimeLogPath, $"Start updater. package-kind={packageKind}; package-path={packagePath}; result-path={resultPath}; version={version}; process-id={processId}");

            if (processId > 0)
            {
                AppendRuntimeLog(runtimeLogPath, $"Waiting for process {processId} to exit.");
                WaitForProcessExit(processId, TimeSpan.FromSeconds(60));
            }

            // This one-second pause runs every time, including when no process id was passed.
            Pause(TimeSpan.FromSeconds(1));

            if (string.Equals(packageKind, "msi", StringComparison.OrdinalIgnoreCase))
            {
                InstallMsi(packagePath, resultPath, version, runtimeLogPath);
                return 0;
            }

            if (string.Equals(packageKind, "zip", StringComparison.OrdinalIgnoreCase))
            {
                InstallZip(packagePath, targetDir, executablePath, serviceName, restartService, resultPath, version, runtimeLogPath);
                return 0;
            }

            throw new InvalidOperationException($"Unsupported package kind: {packageKind}");
        }
        catch (Exception ex)
        {
            if (string.IsNullOrWhiteSpace(runtimeLogPath))
            {
                runtimeLogPath = BuildRuntimeLogPath();
            }

            AppendRuntimeLog(runtimeLogPath, $"Updater failed: {ex}");
            // Without the lock check, an MSI updater that lost the mutex race would overwrite the
            // result file owned by the instance holding it. Failures that occur before result-path
            // is parsed leave resultPath empty, so no result is written.
            if ((!requiresMsiLock || mutexAcquired) && !string.IsNullOrWhiteSpace(resultPath))
            {
                TryWriteResult(resultPath, new UpdateInstallResult(false, version, ex.Message, DateTimeOffset.UtcNow), runtimeLogPath);
            }

            return 1;
        }
        finally
        {
            if (mutexAcquired)
            {
                // Only the acquiring thread may release the mutex, so release is tied to
                // mutexAcquired; the mutex is disposed whether or not it was held.
                msiMutex!.ReleaseMutex();
            }

            msiMutex?.Dispose();
        }
    }

    /// <summary>
    /// 15 minutes is 900000 ms, which fits the int millisecond count passed to WaitForExit.
    /// </summary>
    static readonly TimeSpan MsiExitTimeout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Every delay in this class goes through Pause, so a ThreadSleep hook can make the one-second
    /// and retry waits instant.
    /// </summary>
    static void Pause(TimeSpan duration)
    {
        if (UpdaterTestHooks.ThreadSleep != null)
        {
            UpdaterTestHooks.ThreadSleep(duration);
            return;
        }

        Thread.Sleep(duration);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Delegates to UpdaterTestHooks in tests; production uses Process.Start/GetProcessesByName at runtime.")]
    static IChildProcess? StartChild(ProcessStartInfo psi)
    {
        if (UpdaterTestHooks.StartChildProcess != null)
        {
            return UpdaterTestHooks.StartChildProcess(psi);
        }

        var process = Process.Start(psi);
        return process is null ? null : new ChildProcessAdapter(process);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Delegates to UpdaterTestHooks in tests; production uses Process.Start at runtime.")]
    static void StartDetached(ProcessStartInfo psi)
    {
        if (UpdaterTestHooks.StartDetachedProcess != null)
        {
            UpdaterTestHooks.StartDetachedProcess(psi);
            return;
        }

        Process.Start(psi);
    }

    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage(Justification = "Delegates to UpdaterTestHooks in tests; production uses Process.GetProcessesByName at runtime.")]
    static ILocalProcess[] GetLocalProcessesForName(string processName)
    {
        if (UpdaterTestHooks.GetLocalProcessesByName != null)
        {
            return UpdaterTestHooks.GetLocalProcessesByName(processName);
        }

        return Process.GetProcessesByName(processName)
            .Select(p => (ILocalProcess)new ProcessLocalAdapter(p))
            .ToArray();
    }

    /// <summary>
    /// The file check happens before any agent process is terminated, so a missing package leaves
    /// the running agent untouched.
    /// </summary>
    static void InstallMsi(string msiPath, string resultPath, string version, string runtimeLogPath)
    {
        if (!File.Exists(msiPath))
        {
            throw new FileNotFoundException("MSI package not found.", msiPath);
        }

        InstallMsiUnderLock(msiPath, resultPath, version, runtimeLogPath);
    }

    static void InstallMsiUnderLock(string msiPath, string resultPath, string version, string runtimeLogPath)
    {
        // Agent processes are closed first, and the failures are gathered as warnings rather than
        // thrown, so the install still runs when a process cannot be stopped. Those warnings are
        // added to the error only if msiexec later fails.
        var preKillWarnings = TryTerminateProcesses(
            ["ZenroTec.Agent.exe", "ZenroTec.Agent.Notifier.exe", "ZenroTec.Agent.Capture.exe", "ZenroTec.Agent.FileHelper.exe", "ZenroTec.Agent.TaskManager.exe"],
            TimeSpan.FromSeconds(5));
        if (preKillWarnings.Count > 0)
        {
            AppendRuntimeLog(runtimeLogPath, $"Pre-kill warnings: {string.Join(" | ", preKillWarnings)}");
        }

        var logPath = BuildMsiLogPath(msiPath, resultPath);
        AppendRuntimeLog(runtimeLogPath, $"MSI log path: {logPath}");

        // /qn runs without UI, /norestart suppresses reboots, and /l*v writes a verbose log to
        // logPath. Paths are quoted so spaces survive.
        var arguments = $"/i \"{msiPath}\" /qn /norestart /l*v \"{logPath}\"";
        AppendRuntimeLog(runtimeLogPath, $"Starting msiexec with args: {arguments}");

        // Only exit code 1618 is retried. The loop makes at most three runs with one-second pauses
        // between them, so at most two pauses. If all three return 1618, exitCode stays 1618 and
        // the check below throws.
        const int msiBusyExitCode = 1618;
        var exitCode = msiBusyExitCode;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            // The using declaration disposes each attempt's process at the end of that loop
            // iteration.
            using var process = StartChild(psi)
                ?? throw new InvalidOperationException($"Failed to start msiexec.exe. MSI log: {logPath}.");

            if (!process.WaitForExit((int)MsiExitTimeout.TotalMilliseconds))
            {
                // On timeout msiexec is left running, not killed, and the exception goes to Run's
                // catch, which writes a failure result.
                throw new TimeoutException($"Timed out waiting for msiexec (PID {process.Id}); installation may still be running. MSI log: {logPath}.");
            }

            exitCode = process.ExitCode;
            AppendRuntimeLog(runtimeLogPath, $"msiexec finished with code {exitCode}; attempt={attempt + 1}");

            if (exitCode != msiBusyExitCode)
            {
                break;
            }

            if (attempt < 2)
            {
                Pause(TimeSpan.FromSeconds(1));
            }
        }

        // Exit codes 0, 1641 and 3010 are all accepted as success; any other code throws with the
        // MSI log path attached.
        if (exitCode is not 0 and not 1641 and not 3010)
        {
            var warningsSuffix = preKillWarnings.Count > 0
                ? $" Pre-kill warnings: {string.Join(" | ", preKillWarnings)}."
                : string.Empty;
            throw new InvalidOperationException($"msiexec finished with code {exitCode}. MSI log: {logPath}.{warningsSuffix}");
        }

        // The success result is written before the notifier starts, and a failed notifier start is
        // only logged, so it cannot turn a finished install into a failure.
        TryWriteResult(resultPath, new UpdateInstallResult(true, version, "Обновление успешно установлено.", DateTimeOffset.UtcNow), runtimeLogPath);
        TryLaunchInstalledNotifier(runtimeLogPath);
    }

    /// <summary>
    /// The steps run in a fixed order: validate, stop the service, extract, copy over targetDir,
    /// write the result, then restart the service or launch the executable. A stop or start failure
    /// is swallowed by TryRunProcess, while extraction or copy failures throw to Run's catch.
    /// </summary>
    static void InstallZip(
        string zipPath,
        string? targetDir,
        string? executablePath,
        string? serviceName,
        bool restartService,
        string resultPath,
        string version,
        string runtimeLogPath)
    {
        if (!File.Exists(zipPath))
        {
            throw new FileNotFoundException("ZIP package not found.", zipPath);
        }

        if (string.IsNullOrWhiteSpace(targetDir))
        {
            throw new InvalidOperationException("target-dir is required for ZIP updates.");
        }

        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new InvalidOperationException("executable-path is required for ZIP updates.");
        }

        // The stop only happens when restartService is true and a service name is set; a stop
        // failure is ignored and the copy still proceeds.
        if (restartService && !string.IsNullOrWhiteSpace(serviceName))
        {
            TryRunProcess("sc.exe", $"stop \"{serviceName}\"");
            Pause(TimeSpan.FromSeconds(1));
        }

        // Extraction goes into an "extracted" folder next to the ZIP. A previous extraction is
        // deleted first, so stale files from it are not copied into targetDir.
        var extractDir = Path.Combine(Path.GetDirectoryName(zipPath)!, "extracted");
        if (Directory.Exists(extractDir))
        {
            Directory.Delete(extractDir, true);
        }

        ZipFile.ExtractToDirectory(zipPath, extractDir);

        // Only the file name of executable-path is used to locate the payload inside the archive;
        // the full path is used later to launch it.
        var executableName = Path.GetFileName(executablePath);
        var sourceDir = ResolveSourceDir(extractDir, executableName);
        CopyDirectoryContents(sourceDir, targetDir);

        TryWriteResult(resultPath, new UpdateInstallResult(true, version, "Обновление успешно установлено.", DateTimeOffset.UtcNow), runtimeLogPath);

        if (restartService && !string.IsNullOrWhiteSpace(serviceName))
        {
            TryRunProcess("sc.exe", $"start \"{serviceName}\"");
        }
        else
        {
            // UseShellExecute with WorkingDirectory set to targetDir starts the program detached;
            // the updater does not wait for it.
            StartDetached(new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = true,
                WorkingDirectory = targetDir,
            });
        }
    }

    /// <summary>
    /// Lets the archive keep its files either at the root or under wrapping folders. For example,
    /// an archive with app/Foo.exe and executable-path ending in Foo.exe returns extracted/app, so
    /// the contents of app are copied, not the app folder itself.
    /// </summary>
    static string ResolveSourceDir(string extractDir, string executableName)
    {
        if (File.Exists(Path.Combine(extractDir, executableName)))
        {
            return extractDir;
        }

        // With several matches, the first path returned by the recursive search wins.
        var match = Directory.GetFiles(extractDir, executableName, SearchOption.AllDirectories).FirstOrDefault();
        if (match is null)
        {
            throw new InvalidOperationException($"Executable {executableName} not found in update archive.");
        }

        return Path.GetDirectoryName(match)!;
    }

    /// <summary>
    /// Merges sourceDir into targetDir. Files with the same relative path are overwritten, and
    /// files that exist only in targetDir are left in place.
    /// </summary>
    static void CopyDirectoryContents(string sourceDir, string targetDir)
    {
        Directory.CreateDirectory(targetDir);

        // Directories are created first so that empty source folders also appear in the target.
        foreach (var directory in Directory.GetDirectories(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, directory);
            Directory.CreateDirectory(Path.Combine(targetDir, relative));
        }

        foreach (var file in Directory.GetFiles(sourceDir, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDir, file);
            var destination = Path.Combine(targetDir, relative);
            // Creates each file's parent again, so the copy does not rely on the directory pass
            // having covered it.
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.Copy(file, destination, true);
        }
    }

    /// <summary>
    /// Errors are swallowed, including a process that has already exited or an id that cannot be
    /// found, and a timeout is not reported. In all these cases the update simply continues.
    /// </summary>
    static void WaitForProcessExit(int processId, TimeSpan timeout)
    {
        if (UpdaterTestHooks.WaitForProcessExitImpl != null)
        {
            UpdaterTestHooks.WaitForProcessExitImpl(processId, timeout);
            return;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            process.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Used for sc.exe. It waits with no timeout, ignores the exit code, and swallows any
    /// exception, so a failed service stop or start never stops the update.
    /// </summary>
    static void TryRunProcess(string fileName, string arguments)
    {
        try
        {
            if (UpdaterTestHooks.SimulateTryRunProcessThrow)
            {
                throw new IOException("test");
            }

            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = StartChild(psi);
            // A null process means the start returned nothing, and the call is then a silent
            // no-op.
            process?.WaitForExit();
        }
        catch
        {
        }
    }

    /// <summary>
    /// The notifier path is fixed under Program Files, so it is only found when the MSI installs to
    /// that location. A missing file or a failed start is logged and never thrown.
    /// </summary>
    static void TryLaunchInstalledNotifier(string runtimeLogPath)
    {
        try
        {
            var notifierPath = Path.Combine(
                UpdaterTestHooks.SpecialFolderProgramFilesOverride?.Invoke()
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "ZenroTec Agent",
                "ZenroTec.Agent.Notifier.exe");

            if (!File.Exists(notifierPath))
            {
                AppendRuntimeLog(runtimeLogPath, $"Notifier not found after MSI install: {notifierPath}");
                return;
            }

            StartDetached(new ProcessStartInfo
            {
                FileName = notifierPath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(notifierPath),
            });

            AppendRuntimeLog(runtimeLogPath, $"Started notifier after MSI install: {notifierPath}");
        }
        catch (Exception ex)
        {
            AppendRuntimeLog(runtimeLogPath, $"Failed to start notifier after MSI install: {ex}");
        }
    }

    /// <summary>
    /// Picks the folder for the MSI log: the MSI's own folder, else the result file's folder, else
    /// the temp path. For example, C:\pkg\a.msi gives C:\pkg\agent-msi.log, while a bare "a.msi"
    /// has an empty directory name and falls through to resultPath's folder.
    /// </summary>
    static string BuildMsiLogPath(string msiPath, string resultPath)
    {
        var candidate = Path.GetDirectoryName(msiPath);
        if (string.IsNullOrWhiteSpace(candidate))
        {
            candidate = Path.GetDirectoryName(resultPath);
        }

        if (string.IsNullOrWhiteSpace(candidate))
        {
            candidate = Path.GetTempPath();
        }

        try
        {
            if (UpdaterTestHooks.ForceMsiLogPathFallback)
            {
                throw new IOException("test");
            }
            Directory.CreateDirectory(candidate);
            return Path.Combine(candidate, "agent-msi.log");
        }
        catch
        {
            var fallback = Path.Combine(Path.GetTempPath(), "ZenroTec", "UpdaterLogs");
            Directory.CreateDirectory(fallback);
            return Path.Combine(fallback, "agent-msi.log");
        }
    }

    /// <summary>
    /// For each image name it first asks the process to close, then kills it, then runs taskkill if
    /// a process with that name still appears. Every problem becomes a text warning and is never
    /// thrown. An empty list means nothing was reported, which is not proof that the processes
    /// exited.
    /// </summary>
    static List<string> TryTerminateProcesses(IReadOnlyCollection<string> processImageNames, TimeSpan timeout)
    {
        var warnings = new List<string>();

        foreach (var imageName in processImageNames)
        {
            var processName = Path.GetFileNameWithoutExtension(imageName);
            // Every image except the main agent process is killed together with its child
            // processes; the main agent is killed alone, without /T.
            var includeChildProcesses = !string.Equals(processName, "ZenroTec.Agent", StringComparison.OrdinalIgnoreCase);

            ILocalProcess[] processes;
            try
            {
                processes = GetLocalProcessesForName(processName);
            }
            catch (Exception ex)
            {
                warnings.Add($"{processName}: unable to enumerate processes ({ex.Message})");
                continue;
            }

            foreach (var process in processes)
            {
                using (process)
                {
                    try
                    {
                        if (process.HasExited)
                        {
                            continue;
                        }

                        // The graceful path only counts when CloseMainWindow returns true and the
                        // process exits within the timeout. Otherwise the code falls through to
                        // Kill.
                        if (process.CloseMainWindow() && process.WaitForExit((int)timeout.TotalMilliseconds))
                        {
                            continue;
                        }

                        if (!process.HasExited)
                        {
                            process.Kill(includeChildProcesses);
                            // Kill and the following wait reuse the same timeout, so one process
                            // can take up to two timeouts, about 10 seconds with the 5-second
                            // value passed in.
                            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                            {
                                warnings.Add($"{processName} (PID {process.Id}): did not exit after Kill");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        warnings.Add($"{processName} (PID {process.Id}): {ex.Message}");
                    }
                }
            }

            // A process name is checked again after the per-process loop because new instances may
            // have started or the kills may have failed. A failed enumeration counts as not
            // running, which skips taskkill.
            if (IsProcessRunning(processName))
            {
                var treeFlag = includeChildProcesses ? " /T" : string.Empty;
                var exitCode = TryRunProcessAndGetExitCode("taskkill.exe", $"/F{treeFlag} /IM \"{imageName}\"");
                // No warning is added for null (taskkill could not be run or threw), 0, or 128.
                // Any other exit code is recorded.
                if (exitCode is not (null or 0 or 128))
                {
                    warnings.Add($"{imageName}: taskkill exit code {exitCode}");
                }
            }
        }

        return warnings;
    }

    static bool IsProcessRunning(string processName)
    {
        return TryGetProcessRunning(processName, out var running) && running;
    }

    /// <summary>
    /// Separates "could not check" (returns false) from "checked and found nothing" (returns true
    /// with running false).
    /// </summary>
    static bool TryGetProcessRunning(string processName, out bool running)
    {
        running = false;
        try
        {
            if (UpdaterTestHooks.SimulateIsProcessRunningThrow)
            {
                throw new IOException("test");
            }

            running = GetLocalProcessesForName(processName).Length > 0;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the process could not be started or any exception occurs, so callers
    /// cannot tell a start failure from an error while waiting. It waits for the child with no
    /// timeout.
    /// </summary>
    static int? TryRunProcessAndGetExitCode(string fileName, string arguments)
    {
        try
        {
            if (UpdaterTestHooks.SimulateTryRunProcessAndGetExitCodeThrow)
            {
                throw new IOException("test");
            }

            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using var process = StartChild(psi);
            if (process is null)
            {
                return null;
            }

            process.WaitForExit();
            return process.ExitCode;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the parent folder when the path has one and overwrites any existing file with
    /// indented JSON. Every failure is logged and swallowed, so writing a result never changes the
    /// updater's exit code.
    /// </summary>
    static void TryWriteResult(string resultPath, UpdateInstallResult result, string runtimeLogPath)
    {
        try
        {
            if (UpdaterTestHooks.SimulateTryWriteResultThrow)
            {
                throw new IOException("test");
            }

            var dir = Path.GetDirectoryName(resultPath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var payload = JsonSerializer.Serialize(result, new JsonSerializerOptions
            {
                WriteIndented = true,
            });

            File.WriteAllText(resultPath, payload);
            AppendRuntimeLog(runtimeLogPath, $"Wrote update result to {resultPath}");
        }
        catch (Exception ex)
        {
            AppendRuntimeLog(runtimeLogPath, $"Failed to write update result to {resultPath}: {ex}");
        }
    }

    /// <summary>
    /// The log lives under the common application data folder. If that folder cannot be created, a
    /// folder under the temp path is used, and a failure there propagates.
    /// </summary>
    static string BuildRuntimeLogPath()
    {
        try
        {
            if (UpdaterTestHooks.ForceBuildRuntimeLogPathFallback)
            {
                throw new IOException("test");
            }
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ZenroTec",
                "Logs");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "ZenroTec.Updater.log");
        }
        catch
        {
            var fallback = Path.Combine(Path.GetTempPath(), "ZenroTec", "UpdaterLogs");
            Directory.CreateDirectory(fallback);
            return Path.Combine(fallback, "ZenroTec.Updater.log");
        }
    }

    /// <summary>
    /// Each line starts with a UTC timestamp with milliseconds. Any write failure is swallowed, so
    /// logging can never abort the update or hide the original exception in Run's catch.
    /// </summary>
    static void AppendRuntimeLog(string logPath, string message)
    {
        try
        {
            if (UpdaterTestHooks.SimulateAppendRuntimeLogThrow)
            {
                throw new IOException("test");
            }
            var line = $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss.fff 'UTC'} {message}{Environment.NewLine}";
            File.AppendAllText(logPath, line);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Accepts "--key value" pairs only. A flag with no value, or one followed by another "--"
    /// token, is skipped. Stray values are ignored. Keys match case-insensitively, and a later
    /// duplicate overwrites an earlier one. For example, ["--version","1.2","--flag","--x","y"]
    /// gives version=1.2 and x=y.
    /// </summary>
    internal static Dictionary<string, string> ParseArgs(string[] args)
    {
        var parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var index = 0; index < args.Length; index++)
        {
            var current = args[index];
            if (!current.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            if (index + 1 >= args.Length)
            {
                continue;
            }

            var value = args[index + 1];
            if (value.StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            parsed[current[2..]] = value;
            // Skips the consumed value so it is not examined as a key on the next pass.
            index++;
        }

        return parsed;
    }

    /// <summary>
    /// Rejects both missing keys and whitespace-only values, and names the missing --key in the
    /// message that ends up in the result file.
    /// </summary>
    static string GetRequired(IReadOnlyDictionary<string, string> argsMap, string key)
    {
        if (!argsMap.TryGetValue(key, out var value) || string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException($"Missing required argument --{key}");
        }

        return value;
    }

    static string? GetOptional(IReadOnlyDictionary<string, string> argsMap, string key)
    {
        return argsMap.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : null;
    }

    /// <summary>
    /// A value that does not parse gives the fallback rather than an error; for example, "abc"
    /// becomes 0.
    /// </summary>
    static int GetInt(IReadOnlyDictionary<string, string> argsMap, string key, int fallback)
    {
        return argsMap.TryGetValue(key, out var raw) && int.TryParse(raw, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    /// bool.TryParse accepts only true or false in any casing, so "1" or "yes" yields the fallback.
    /// </summary>
    static bool GetBool(IReadOnlyDictionary<string, string> argsMap, string key, bool fallback)
    {
        return argsMap.TryGetValue(key, out var raw) && bool.TryParse(raw, out var value)
            ? value
            : fallback;
    }
}

/// <summary>
/// Lets TryTerminateProcesses work against ILocalProcess; each member forwards to the wrapped
/// Process. Disposing it disposes that Process.
/// </summary>
internal sealed class ProcessLocalAdapter : ILocalProcess, IDisposable
{
    readonly Process _process;

    internal ProcessLocalAdapter(Process process) {
        _process = process;
    }

    public int Id {
        get {
            return _process.Id;
        }
    }

    public bool HasExited {
        get {
            return _process.HasExited;
        }
    }

    public bool CloseMainWindow() {
        return _process.CloseMainWindow();
    }

    public bool WaitForExit(int milliseconds) {
        return _process.WaitForExit(milliseconds);
    }

    public void Kill(bool entireProcessTree) {
        _process.Kill(entireProcessTree);
    }

    public void Dispose() {
        _process.Dispose();
    }
}

/// <summary>
/// Wraps a Process that StartChild started, so msiexec, sc.exe and taskkill calls can be awaited
/// and their exit codes read through IChildProcess.
/// </summary>
internal sealed class ChildProcessAdapter : IChildProcess, IDisposable
{
    readonly Process _process;

    internal ChildProcessAdapter(Process process) {
        _process = process;
    }

    public void WaitForExit() {
        _process.WaitForExit();
    }

    public bool WaitForExit(int milliseconds) {
        return _process.WaitForExit(milliseconds);
    }

    public int ExitCode {
        get {
            return _process.ExitCode;
        }
    }

    public bool HasExited {
        get {
            return _process.HasExited;
        }
    }

    public int Id {
        get {
            return _process.Id;
        }
    }

    public void Dispose() {
        _process.Dispose();
    }
}

/// <summary>
/// The fields are static, so a value set by one caller affects every later Run in the same process
/// until Reset. Delegates replace the matching real call when non-null, and each Simulate or Force
/// flag makes its method take the catch or fallback branch.
/// </summary>
internal static class UpdaterTestHooks
{
    internal static Action<TimeSpan>? ThreadSleep;
    internal static Func<ProcessStartInfo, IChildProcess?>? StartChildProcess;
    internal static Action<ProcessStartInfo>? StartDetachedProcess;
    internal static Func<string, ILocalProcess[]>? GetLocalProcessesByName;
    internal static Action<int, TimeSpan>? WaitForProcessExitImpl;
    internal static Func<Mutex>? CreateMsiMutex;
    internal static bool ForceMsiLogPathFallback;
    internal static bool ForceBuildRuntimeLogPathFallback;
    internal static Func<string>? SpecialFolderProgramFilesOverride;
    internal static bool SimulateTryRunProcessThrow;
    internal static bool SimulateIsProcessRunningThrow;
    internal static bool SimulateTryRunProcessAndGetExitCodeThrow;
    internal static bool SimulateTryWriteResultThrow;
    internal static bool SimulateAppendRuntimeLogThrow;

    /// <summary>
    /// Returns every hook to null or false so the real process, sleep and path calls are used
    /// again.
    /// </summary>
    internal static void Reset()
    {
        ThreadSleep = null;
        StartChildProcess = null;
        StartDetachedProcess = null;
        GetLocalProcessesByName = null;
        WaitForProcessExitImpl = null;
        CreateMsiMutex = null;
        ForceMsiLogPathFallback = false;
        ForceBuildRuntimeLogPathFallback = false;
        SpecialFolderProgramFilesOverride = null;
        SimulateTryRunProcessThrow = false;
        SimulateIsProcessRunningThrow = false;
        SimulateTryRunProcessAndGetExitCodeThrow = false;
        SimulateTryWriteResultThrow = false;
        SimulateAppendRuntimeLogThrow = false;
    }
}

/// <summary>
/// Covers processes the updater starts itself and waits on for an exit code.
/// </summary>
internal interface IChildProcess : IDisposable
{
    void WaitForExit();
    bool WaitForExit(int milliseconds);
    int ExitCode { get; }
    bool HasExited { get; }
    int Id { get; }
}

/// <summary>
/// Covers already-running processes found by name, which the updater may ask to close or kill.
/// </summary>
internal interface ILocalProcess : IDisposable
{
    int Id { get; }
    bool HasExited { get; }
    bool CloseMainWindow();
    bool WaitForExit(int milliseconds);
    void Kill(bool entireProcessTree);
}
