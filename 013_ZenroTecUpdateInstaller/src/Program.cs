/*
 * Installs a downloaded update of the viewer application and reports the outcome through a result
 * file and the process exit code. Run reads the expected version from the pending flag, shuts down
 * running viewer processes, copies every file from the update folder into the application folder,
 * then starts the new exe and watches it for one second. Existing .exe and .dll files are first
 * renamed to .old so that RestoreFromBackup can move them back. Every failure after the update
 * folder check rolls back from those .old files and the backup folder. Every outcome that writes a
 * result also deletes the pending flag. The static UpdateInstallerTestHooks fields are read by the
 * helper methods and can replace process, sleep and I/O behaviour.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using ZenroTec.Update;

namespace ZenroTec.UpdateInstaller;

internal static class Program
{
    private static int Main(string[] args)
    {
        // The exit code of the process is whatever Run returns: 0 on success, 1 on any failure or
        // bad arguments.
        return ViewerUpdateInstallerApp.Run(args);
    }
}

/// <summary>Тестовые подмены (только в тестах); внутренние свойства.</summary>
internal static class UpdateInstallerTestHooks
{
    /// <summary>
    /// When non-null, WaitForProcessExit returns this value unchanged, and no OS process is listed,
    /// closed or killed.
    /// </summary>
    internal static bool? WaitForViewerProcessesOverride;
    /// <summary>
    /// Replaces Process.Start when set; returning null makes Run take the "could not start"
    /// rollback path.
    /// </summary>
    internal static Func<ProcessStartInfo, IViewerLaunchProcess?>? StartViewer;
    /// <summary>
    /// Receives each stability delay as a TimeSpan in place of a real Thread.Sleep.
    /// </summary>
    internal static Action<TimeSpan>? ThreadSleep;
    /// <summary>Переопределение пути текущего процесса для сравнения в тесте.</summary>
    internal static Func<string>? ProcessPathOverride;
    /// <summary>Симуляция исключения в TryReadExpectedVersion до чтения pending flag.</summary>
    internal static bool SimulateTryReadExpectedVersionThrow;
    /// <summary>Симуляция исключения в WriteLog из-за IO до записи в лог-файл.</summary>
    internal static bool SimulateWriteLogThrow;
    /// <summary>Симуляция исключения при удалении pending-flag (ошибка завершения после старта и т.п.).</summary>
    internal static bool SimulateTryDeletePendingFlagThrow;
    /// <summary>Симуляция исключения при перечислении .old для устойчивости cleanup (успешный путь).</summary>
    internal static bool ForceOldCleanupEnumerationThrow;
    /// <summary>Критическая ветвь: имитирует исключение внутри try верхнего уровня.</summary>
    internal static bool SimulateCriticalInstallFailure;
    /// <summary>Симуляция ошибки удаления существующего .old-sidecar (игнорируется, установка продолжается).</summary>
    internal static bool SimulateDeleteOldSidecarThrow;

    /// <summary>Сброс хуков перед следующим тестом.</summary>
    internal static void Reset()
    {
        // Restores every hook to its default, so all helpers take their production branches and no
        // simulated exception is thrown.
        WaitForViewerProcessesOverride = null;
        StartViewer = null;
        ThreadSleep = null;
        ProcessPathOverride = null;
        SimulateTryReadExpectedVersionThrow = false;
        SimulateWriteLogThrow = false;
        SimulateTryDeletePendingFlagThrow = false;
        ForceOldCleanupEnumerationThrow = false;
        SimulateCriticalInstallFailure = false;
        SimulateDeleteOldSidecarThrow = false;
    }
}

/// <summary>
/// Тонкая обёртка над System.Diagnostics.Process для подмены запуска в тестах.
/// </summary>
internal sealed class ProcessViewerLaunchAdapter(Process process) : IViewerLaunchProcess
{
    /// <summary>
    /// Only HasExited, ExitCode and Id are exposed; Dispose releases the wrapped Process, which Run
    /// does through its using declaration.
    /// </summary>
    private readonly Process _process = process;

    public bool HasExited => _process.HasExited;
    public int ExitCode => _process.ExitCode;
    public int Id => _process.Id;

    public void Dispose() => _process.Dispose();
}

internal static class ViewerUpdateInstallerApp
{
    /// <summary>
    /// Passed to Process.GetProcessesByName, which matches the process name without the .exe
    /// extension.
    /// </summary>
    private const string ViewerProcessName = "ZenroTec.Viewer";

    /// <summary>
    /// Expects arguments in the order update folder, backup folder, exe path, app folder; arguments
    /// past the fourth are ignored.
    /// </summary>
    internal static int Run(string[] args)
    {
        // With too few arguments the app folder is unknown, so nothing is logged and no result
        // file or flag is touched.
        if (args.Length < 4)
        {
            Console.Error.WriteLine("Использование: ZenroTec.UpdateInstaller.exe <папка_обновления> <папка_бэкапа> <путь_к_exe> <папка_приложения>");
            return 1;
        }

        var updateFolder = args[0];
        var backupFolder = args[1];
        var exePath = args[2];
        var appFolder = args[3];

        var logFile = Path.Combine(appFolder, "update_installer.log");
        var resultPath = UpdateResultStore.GetDefaultResultPath(appFolder);
        var pendingFlagPath = Path.Combine(appFolder, "update_pending.flag");
        // Read before the try block and before anything deletes the flag. Both result writers and
        // the pre-launch step remove it, so this is the only read. A missing or unreadable flag
        // becomes an empty version string. TryReadExpectedVersion catches everything itself, so
        // this call cannot throw.
        var expectedVersion = TryReadExpectedVersion(pendingFlagPath) ?? "";

        try
        {
            WriteLog(logFile, "Начало установки обновления ZenroTec Viewer");
            WriteLog(logFile, "UpdateFolder: " + updateFolder);
            WriteLog(logFile, "BackupFolder: " + backupFolder);
            WriteLog(logFile, "ExePath: " + exePath);
            WriteLog(logFile, "AppFolder: " + appFolder);

            // No files have been changed yet at this point, so a missing update folder reports
            // failure without any rollback.
            if (!Directory.Exists(updateFolder))
            {
                WriteLog(logFile, "Ошибка: папка обновления не найдена: " + updateFolder);
                WriteFailureResult(resultPath, pendingFlagPath, expectedVersion, "Папка обновления не найдена.");
                return 1;
            }

            if (UpdateInstallerTestHooks.SimulateCriticalInstallFailure)
            {
                throw new InvalidOperationException("critical test failure");
            }

            WriteLog(logFile, "Ожидание завершения процессов ZenroTec.Viewer...");
            // A false return is only logged and installation continues; files still locked by a
            // surviving process then fail or get skipped one by one in the copy loop.
            if (!WaitForProcessExit(ViewerProcessName, TimeSpan.FromSeconds(30), logFile))
            {
                WriteLog(logFile, "Предупреждение: некоторые процессы Viewer всё ещё запущены после принудительного завершения");
            }

            ViewerUpdateInstallSupport.TryDeleteShutdownRequest(appFolder);

            WriteLog(logFile, "Начало замены файлов...");
            var replaced = 0;
            var skipped = 0;
            // Path of the running installer, used so the loop never overwrites its own executable.
            // When neither the hook nor ProcessPath gives one, it stays empty and no destination
            // can match it.
            var selfPath = UpdateInstallerTestHooks.ProcessPathOverride?.Invoke() ?? Environment.ProcessPath ?? "";

            // Recursive listing; the relative path keeps subfolders, so update\plugins\a.dll goes
            // to appFolder\plugins\a.dll.
            foreach (var sourceFile in Directory.GetFiles(updateFolder, "*", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(updateFolder, sourceFile);

                if (ViewerUpdateInstallSupport.IsProtectedDestinationRelativePath(relativePath))
                {
                    WriteLog(logFile, "Пропуск защищённого пути: " + relativePath);
                    skipped++;
                    continue;
                }

                var destFile = Path.Combine(appFolder, relativePath);
                // Compared as plain strings, ignoring case, against the combined destination path.
                if (string.Equals(destFile, selfPath, StringComparison.OrdinalIgnoreCase))
                {
                    WriteLog(logFile, "Пропуск замены запущенного ZenroTec.UpdateInstaller.exe");
                    skipped++;
                    continue;
                }

                var destDir = Path.GetDirectoryName(destFile);

                try
                {
                    if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                    {
                        Directory.CreateDirectory(destDir);
                    }

                    // The existing destination must be moved or removed first; if neither works,
                    // the file is counted as skipped and the old copy stays in place.
                    if (File.Exists(destFile))
                    {
                        var ext = Path.GetExtension(destFile).ToLowerInvariant();
                        // Only executables and libraries keep a .old copy. RestoreFromBackup moves
                        // those back on failure, and TryDeleteOldSidecars removes them after a
                        // successful launch.
                        if (ext is ".exe" or ".dll")
                        {
                            var oldFile = destFile + ".old";
                            // Clears any .old left from an earlier run, because File.Move without
                            // overwrite throws when the target name already exists.
                            TryDeleteExistingOldSidecar(oldFile);

                            try
                            {
                                File.Move(destFile, oldFile);
                                WriteLog(logFile, "Переименован " + Path.GetFileName(destFile) + " -> " + Path.GetFileName(oldFile));
                            }
                            catch (Exception ex)
                            {
                                // When renaming fails the file is deleted instead, so no .old copy
                                // exists for it. If the delete also fails, the file is skipped and
                                // the loop moves on.
                                WriteLog(logFile, $"Не удалось переименовать {Path.GetFileName(destFile)}: {ex.Message}. Пробуем удалить...");
                                try
                                {
                                    File.Delete(destFile);
                                }
                                catch
                                {
                                    WriteLog(logFile, "Не удалось удалить " + Path.GetFileName(destFile) + ". Файл будет пропущен.");
                                    skipped++;
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // Other file types are deleted without a .old copy, so after a failure
                            // they can only come back from the backup folder.
                            try
                            {
                                File.Delete(destFile);
                            }
                            catch (Exception ex)
                            {
                                WriteLog(logFile, $"Не удалось удалить {Path.GetFileName(destFile)}: {ex.Message}. Файл будет пропущен.");
                                skipped++;
                                continue;
                            }
                        }
                    }

                    // An exception here or in the steps above lands in the catch below. That file
                    // then counts as neither replaced nor skipped, so the two totals can add up to
                    // less than the number of source files.
                    File.Copy(sourceFile, destFile, overwrite: true);
                    WriteLog(logFile, "Заменён файл: " + relativePath);
                    replaced++;
                }
                catch (Exception ex)
                {
                    // A failed file does not stop the loop and does not by itself cause a
                    // rollback; only the later exe and launch checks decide success.
                    WriteLog(logFile, "Ошибка при замене файла " + relativePath + ": " + ex.Message);
                }
            }

            WriteLog(logFile, $"Замена файлов завершена. Заменено: {replaced}, пропущено: {skipped}");

            // The only check after copying is that the target exe exists; if it does not, the app
            // is rolled back and failure is reported.
            if (!File.Exists(exePath))
            {
                WriteLog(logFile, "Ошибка: обновлённый файл не найден: " + exePath);
                RestoreFromBackup(appFolder, backupFolder, logFile);
                WriteFailureResult(resultPath, pendingFlagPath, expectedVersion, "Обновлённый exe не найден после установки.");
                return 1;
            }

            // Removed before the launch, so the newly started viewer no longer finds the flag. The
            // result writers call this again, which is harmless because the method checks for the
            // file first.
            TryDeletePendingFlag(pendingFlagPath);

            WriteLog(logFile, "Запуск обновлённого приложения: " + exePath);
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = appFolder,
                    UseShellExecute = true
                };

                // The using declaration disposes the launched-process wrapper on every exit from
                // this try block, including the early failure returns.
                using var newProc = StartViewer(startInfo);
                if (newProc == null)
                {
                    WriteLog(logFile, "Ошибка: не удалось запустить приложение " + exePath);
                    RestoreFromBackup(appFolder, backupFolder, logFile);
                    WriteFailureResult(resultPath, pendingFlagPath, expectedVersion, "Не удалось запустить ZenroTec.Viewer.");
                    return 1;
                }

                // Three checks at cumulative 200, 500 and 1000 ms. For example, a viewer that
                // exits at 350 ms is caught at the second check, and the log says 500 ms together
                // with its exit code.
                int[] stableDelaysMs = [200, 300, 500];
                var elapsed = 0;
                foreach (var stableDelay in stableDelaysMs)
                {
                    SleepMs(stableDelay);
                    elapsed += stableDelay;
                    if (newProc.HasExited)
                    {
                        WriteLog(logFile, $"Ошибка: приложение завершилось сразу после запуска (через {elapsed}мс). Код: {newProc.ExitCode}");
                        RestoreFromBackup(appFolder, backupFolder, logFile);
                        WriteFailureResult(resultPath, pendingFlagPath, expectedVersion, $"Приложение завершилось сразу после запуска (код {newProc.ExitCode}).");
                        return 1;
                    }
                }

                WriteLog(logFile, $"Приложение успешно запущено (PID: {newProc.Id})");
            }
            catch (Exception ex)
            {
                WriteLog(logFile, "Ошибка при запуске приложения: " + ex.Message);
                RestoreFromBackup(appFolder, backupFolder, logFile);
                WriteFailureResult(resultPath, pendingFlagPath, expectedVersion, ex.Message);
                return 1;
            }

            // Runs only after the launch passed all three checks; failures here are logged but
            // never change the success result.
            TryDeleteOldSidecars(appFolder, logFile);

            WriteLog(logFile, "Обновление успешно завершено");
            WriteSuccessResult(resultPath, pendingFlagPath, expectedVersion);
            return 0;
        }
        catch (Exception ex)
        {
            WriteLog(logFile, "Критическая ошибка: " + ex.Message + "\n" + ex.StackTrace);
            RestoreFromBackup(appFolder, backupFolder, logFile);
            WriteFailureResult(resultPath, pendingFlagPath, expectedVersion, ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Удалить существующий <paramref name="oldFilePath"/> (если есть) перед тем, как его имя
    /// будет занято Move. Ошибки (заблокированный файл, IO, отказ ACL) глотаются:
    /// установка не должна падать из-за невозможности очистить .old старой версии.
    /// </summary>
    [ExcludeFromCodeCoverage(Justification = "Best-effort delete of stale .old; failures are intentionally ignored.")]
    private static void TryDeleteExistingOldSidecar(string oldFilePath)
    {
        // A missing .old returns early; every delete error, real or simulated, is swallowed, and
        // the following File.Move then decides what happens.
        if (!File.Exists(oldFilePath))
        {
            return;
        }

        try
        {
            if (UpdateInstallerTestHooks.SimulateDeleteOldSidecarThrow)
            {
                throw new IOException("test");
            }

            File.Delete(oldFilePath);
        }
        catch
        {
            // Игнорируем: удаление .old выполняется по возможности.
        }
    }

    /// <summary>Ожидаемая версия из флага до удаления; null если чтение не удалось.</summary>
    private static string? TryReadExpectedVersion(string pendingFlagPath)
    {
        // Any exception, including malformed JSON, gives null. A version made only of whitespace
        // also gives null, and any other value is returned trimmed.
        try
        {
            if (UpdateInstallerTestHooks.SimulateTryReadExpectedVersionThrow)
            {
                throw new IOException("test");
            }

            if (!File.Exists(pendingFlagPath))
            {
                return null;
            }

            // Deserialize yields null for the JSON literal null, which the null-conditional access
            // below maps to a null result.
            var flag = JsonSerializer.Deserialize<ViewerUpdatePendingFlag>(File.ReadAllText(pendingFlagPath));
            return string.IsNullOrWhiteSpace(flag?.ExpectedVersion)
                ? null
                : flag.ExpectedVersion.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Deletes the flag before writing the result; version is empty when the flag was absent or
    /// unreadable. The timestamp is taken in UTC.
    /// </summary>
    private static void WriteSuccessResult(string resultPath, string pendingFlagPath, string version)
    {
        TryDeletePendingFlag(pendingFlagPath);
        UpdateResultStore.Write(resultPath, new UpdateInstallResult
        {
            Success = true,
            Version = version,
            Message = "Обновление успешно установлено.",
            TimestampUtc = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Same shape as the success result, but with Success false and the caller's message, which may
    /// be a raw exception message.
    /// </summary>
    private static void WriteFailureResult(string resultPath, string pendingFlagPath, string version, string message)
    {
        TryDeletePendingFlag(pendingFlagPath);
        UpdateResultStore.Write(resultPath, new UpdateInstallResult
        {
            Success = false,
            Version = version,
            Message = message,
            TimestampUtc = DateTimeOffset.UtcNow
        });
    }

    /// <summary>
    /// Every exception is swallowed and the existence check makes repeated calls harmless, so Run
    /// can call it both before the launch and from the result writers.
    /// </summary>
    private static void TryDeletePendingFlag(string pendingFlagPath)
    {
        try
        {
            if (UpdateInstallerTestHooks.SimulateTryDeletePendingFlagThrow)
            {
                throw new IOException("test");
            }

            if (File.Exists(pendingFlagPath))
            {
                File.Delete(pendingFlagPath);
            }
        }
        catch
        {
            // Игнорируем ошибки удаления флага.
        }
    }

    // Подмена через UpdateInstallerTestHooks.WaitForViewerProcessesOverride в тестах; иначе —
    // WaitForProcessExitProduction с System.Diagnostics.Process.
    [ExcludeFromCodeCoverage(Justification = "Delegates to test hooks or production process shutdown; production body excluded separately.")]
    private static bool WaitForProcessExit(string processName, TimeSpan timeout, string logFile)
    {
        // The property pattern matches any non-null value, so an override of false is returned as
        // well, not only true.
        if (UpdateInstallerTestHooks.WaitForViewerProcessesOverride is { } overridden)
        {
            return overridden;
        }

        return WaitForProcessExitProduction(processName, timeout, logFile);
    }

    [ExcludeFromCodeCoverage(Justification = "Enumerates and stops OS processes; exercised on real machines, not in unit tests.")]
    private static bool WaitForProcessExitProduction(string processName, TimeSpan timeout, string logFile)
    {
        // Asks the windows to close once before polling starts; later requests repeat about every
        // five seconds until the timeout.
        TryCloseMainWindows(processName, logFile);

        var start = DateTime.Now;
        var nextCloseAttempt = start + TimeSpan.FromSeconds(5);

        while (DateTime.Now - start < timeout)
        {
            var processes = Process.GetProcessesByName(processName);
            // Returns true as soon as one poll finds no process with this name.
            if (processes.Length == 0)
            {
                return true;
            }

            var shouldRequestClose = DateTime.Now >= nextCloseAttempt;
            if (shouldRequestClose)
            {
                nextCloseAttempt = DateTime.Now + TimeSpan.FromSeconds(5);
            }

            // GetProcessesByName returns new Process objects on every call, so each poll disposes
            // its own instances.
            foreach (var proc in processes)
            {
                try
                {
                    if (shouldRequestClose && !proc.HasExited)
                    {
                        proc.CloseMainWindow();
                    }
                }
                catch
                {
                    // Игнорируем ошибки обращения к свойствам процесса.
                }
                finally
                {
                    try
                    {
                        proc.Dispose();
                    }
                    catch
                    {
                        // Игнорируем ошибки Dispose экземпляра от Process.GetProcessesByName.
                    }
                }
            }

            Thread.Sleep(500);
        }

        // After the polling timeout, any survivors are killed together with their child processes,
        // each waited on for up to 5 seconds.
        var remaining = Process.GetProcessesByName(processName);
        if (remaining.Length > 0)
        {
            WriteLog(logFile, $"Принудительное завершение {remaining.Length} процессов {processName}");
            foreach (var proc in remaining)
            {
                try
                {
                    if (!proc.HasExited)
                    {
                        proc.Kill(entireProcessTree: true);
                        proc.WaitForExit(5000);
                        WriteLog(logFile, $"Процесс {processName} (PID: {proc.Id}) принудительно завершён");
                    }
                }
                catch (Exception ex)
                {
                    WriteLog(logFile, $"Ошибка при завершении процесса {processName} (PID: {proc.Id}): {ex.Message}");
                }
                finally
                {
                    proc.Dispose();
                }
            }

            // Waits one second after the kills, then queries again; only this final count decides
            // the return value.
            Thread.Sleep(1000);

            // The new array is used only for its length at the end, so its objects are disposed
            // right away.
            remaining = Process.GetProcessesByName(processName);
            foreach (var proc in remaining)
            {
                try
                {
                    proc.Dispose();
                }
                catch
                {
                    // Игнорируем ошибки Dispose экземпляра от Process.GetProcessesByName.
                }
            }
        }

        // Also reached when no process remained at the post-timeout query, which gives true.
        return remaining.Length == 0;
    }

    [ExcludeFromCodeCoverage(Justification = "OS process CloseMainWindow; not unit-tested.")]
    private static void TryCloseMainWindows(string processName, string logFile)
    {
        try
        {
            // CloseMainWindow only sends a close request to the main window and its return value
            // is ignored here; a failure for one process is logged and the others are still tried.
            var processes = Process.GetProcessesByName(processName);
            if (processes.Length == 0)
            {
                return;
            }

            WriteLog(logFile, $"Запрос закрытия окон для {processes.Length} процессов {processName}");
            foreach (var proc in processes)
            {
                try
                {
                    try
                    {
                        if (!proc.HasExited)
                        {
                            proc.CloseMainWindow();
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog(logFile, $"CloseMainWindow {processName} (PID: {proc.Id}): {ex.Message}");
                    }
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog(logFile, "Не удалось запросить закрытие процессов " + processName + ": " + ex.Message);
        }
    }

    [ExcludeFromCodeCoverage(Justification = "Delegates to test hooks or Process.Start; production body excluded separately.")]
    private static IViewerLaunchProcess? StartViewer(ProcessStartInfo startInfo)
    {
        // A set hook always takes precedence over starting a real process.
        if (UpdateInstallerTestHooks.StartViewer is not null)
        {
            return UpdateInstallerTestHooks.StartViewer(startInfo);
        }

        return StartViewerProduction(startInfo);
    }

    [ExcludeFromCodeCoverage(Justification = "Process.Start for the viewer; production-only.")]
    private static IViewerLaunchProcess? StartViewerProduction(ProcessStartInfo startInfo)
    {
        // Process.Start can return null when no new process resource is started; only a non-null
        // process gets wrapped.
        var process = Process.Start(startInfo);
        return process is null ? null : new ProcessViewerLaunchAdapter(process);
    }

    [ExcludeFromCodeCoverage(Justification = "Delegates to test hooks or Thread.Sleep; production sleep excluded separately.")]
    private static void SleepMs(int milliseconds)
    {
        // The hook gets the same delay as a TimeSpan and returns at once, so tests do not wait in
        // real time.
        if (UpdateInstallerTestHooks.ThreadSleep is not null)
        {
            UpdateInstallerTestHooks.ThreadSleep(TimeSpan.FromMilliseconds(milliseconds));
            return;
        }

        SleepMsProduction(milliseconds);
    }

    [ExcludeFromCodeCoverage(Justification = "Uses Thread.Sleep in production; tests inject ThreadSleep hook.")]
    private static void SleepMsProduction(int milliseconds)
    {
        Thread.Sleep(milliseconds);
    }

    /// <summary>Запись в лог и дублирование в stdout.</summary>
    private static void WriteLog(string logFile, string message)
    {
        try
        {
            if (UpdateInstallerTestHooks.SimulateWriteLogThrow)
            {
                throw new IOException("test");
            }

            // The timestamp is UTC, formatted as yyyy-MM-dd HH:mm:ss followed by the literal text
            // UTC.
            var timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'");
            var line = $"[{timestamp}] {message}";
            var directory = Path.GetDirectoryName(logFile);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The console copy is written only after the file append succeeds; any failure drops
            // both quietly.
            File.AppendAllText(logFile, line + Environment.NewLine);
            Console.WriteLine(line);
        }
        catch
        {
            // Логирование не должно ломать установку/запуск.
        }
    }

    /// <summary>Удалить все *.old под папкой приложения. Ошибки удаления не ломают установку (следующая попытка позже).</summary>
    private static void TryDeleteOldSidecars(string appFolder, string logFile)
    {
        try
        {
            if (UpdateInstallerTestHooks.ForceOldCleanupEnumerationThrow)
            {
                throw new IOException("test");
            }

            // Recursive, so it removes every *.old under the app folder, including ones left by
            // earlier runs. Each delete is logged, and an enumeration failure is swallowed without
            // any log line.
            var oldFiles = Directory.GetFiles(appFolder, "*.old", SearchOption.AllDirectories);
            foreach (var oldFile in oldFiles)
            {
                try
                {
                    File.Delete(oldFile);
                    WriteLog(logFile, "Удалён " + Path.GetFileName(oldFile));
                }
                catch
                {
                    WriteLog(logFile, "Не удалось удалить " + Path.GetFileName(oldFile) + " (будет удалён при следующем запуске)");
                }
            }
        }
        catch
        {
            // Приложение уже запущено; не считаем ошибку удаления .old итогом установки.
        }
    }

    /// <summary>Откат: возврат файлов из .old и восстановление незащищённых файлов из бэкапа.</summary>
    private static void RestoreFromBackup(string appFolder, string backupFolder, string logFile)
    {
        // Runs in two phases: first .old files are moved back over the new copies, then top-level
        // backup files are copied over the app folder.
        WriteLog(logFile, "Откат Viewer из бэкапа после неудачной установки.");

        try
        {
            var oldFiles = Directory.GetFiles(appFolder, "*.old", SearchOption.AllDirectories);
            foreach (var oldFile in oldFiles)
            {
                // Removes the four-character ".old" suffix, so plugins\a.dll.old is restored as
                // plugins\a.dll after the newly installed copy is deleted.
                var originalFile = oldFile[..^4];
                try
                {
                    if (File.Exists(originalFile))
                    {
                        File.Delete(originalFile);
                    }

                    File.Move(oldFile, originalFile);
                    WriteLog(logFile, "Восстановлен " + Path.GetFileName(originalFile) + " из .old");
                }
                catch (Exception ex)
                {
                    WriteLog(logFile, "Не удалось вернуть " + Path.GetFileName(oldFile) + ": " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog(logFile, "Не удалось перечислить .old для отката: " + ex.Message);
        }

        // With an empty or missing backup path, only the .old phase has run; files of other types
        // that the loop replaced keep their new contents.
        if (string.IsNullOrWhiteSpace(backupFolder) || !Directory.Exists(backupFolder))
        {
            WriteLog(logFile, "Папка бэкапа недоступна, откат ограничен файлами .old.");
            return;
        }

        try
        {
            // Only top-level backup files are used, and each goes to the app folder root under its
            // own name, so files in subfolders are not restored from the backup. Protected names
            // are skipped, and a per-file copy failure is logged without stopping the others.
            foreach (var backupFile in Directory.GetFiles(backupFolder, "*", SearchOption.TopDirectoryOnly))
            {
                var relativePath = Path.GetFileName(backupFile);
                if (ViewerUpdateInstallSupport.IsProtectedDestinationRelativePath(relativePath))
                {
                    continue;
                }

                var destFile = Path.Combine(appFolder, relativePath);
                try
                {
                    File.Copy(backupFile, destFile, overwrite: true);
                    WriteLog(logFile, "Восстановлен " + relativePath + " из бэкапа");
                }
                catch (Exception ex)
                {
                    WriteLog(logFile, "Не удалось восстановить " + relativePath + " из бэкапа: " + ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog(logFile, "Ошибка отката из бэкапа: " + ex.Message);
        }
    }
}

/// <summary>Запущенный процесс Viewer; позволяет подменять запуск в unit-тестах.</summary>
internal interface IViewerLaunchProcess : IDisposable
{
    /// <summary>
    /// Run reads ExitCode only after HasExited has returned true, and uses Id only for the success
    /// log line.
    /// </summary>
    bool HasExited { get; }
    int ExitCode { get; }
    int Id { get; }
}
