/*
 * Hands an already prepared update to a copied shell script that runs as a transient systemd
 * service, so the package upgrade runs apart from the calling service. Launch first clears any
 * previous result file. If starting fails for any reason, it writes a failure result with the
 * exception message and rethrows, so a reader of the result path sees the outcome either way. The
 * launch counts as started once systemd-run exits with code 0 within 30 seconds.
 */
using System.Diagnostics;

namespace ZenroTec.Update;

/// <summary>
/// Запуск Linux-обновления через systemd (dpkg/rpm трогают включённые долгоживущие unit).
/// </summary>
internal static class LinuxUpdateLauncher
{
    internal static void Launch(
        UpdateClientOptions options,
        PreparedUpdateInstall prepared,
        Func<ProcessStartInfo, Process?> start)
    {
        try
        {
            // The previous run's result is removed so an old outcome cannot be read as this run's.
            File.Delete(prepared.ResultPath);
            LaunchCore(options, prepared, start);
        }
        catch (Exception exception)
        {
            UpdateResultStore.Write(prepared.ResultPath, new UpdateInstallResult
            {
                Success = false,
                Version = prepared.Version,
                Message = exception.Message,
                TimestampUtc = DateTimeOffset.UtcNow
            });
            throw;
        }
    }

    private static void LaunchCore(
        UpdateClientOptions options,
        PreparedUpdateInstall prepared,
        Func<ProcessStartInfo, Process?> start)
    {
        if (string.IsNullOrWhiteSpace(options.LinuxUpdateScriptPath) ||
            !File.Exists(options.LinuxUpdateScriptPath))
        {
            throw new InvalidOperationException("Не найден Linux updater script.");
        }

        var scriptPath = Path.Combine(prepared.WorkDirectory, "apply-update.sh");
        // The script is copied into the work directory, so the unit runs the copy and not the
        // configured original.
        File.Copy(options.LinuxUpdateScriptPath, scriptPath, overwrite: true);

        var serviceName = string.IsNullOrWhiteSpace(options.LinuxServiceName)
            ? "zenrotec-agent"
            : options.LinuxServiceName.Trim();

        // A transient unit lives in its own cgroup, so stopping or restarting the calling service
        // during package installation does not kill the script.
        var startInfo = new ProcessStartInfo("/usr/bin/systemd-run")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = prepared.WorkDirectory
        };
        // --collect unloads the unit even if it fails, and --service-type=exec makes systemd-run
        // wait until the script has actually been executed. Package and result paths are made
        // absolute because the unit's working directory is the work directory; they follow the
        // script path as its positional arguments in this order.
        foreach (var argument in new[]
                 {
                     "--system",
                     "--collect",
                     "--service-type=exec",
                     "--unit=zenrotec-agent-update",
                     "/bin/bash",
                     scriptPath,
                     Path.GetFullPath(prepared.PackagePath),
                     Path.GetFullPath(prepared.ResultPath),
                     prepared.Version,
                     serviceName
                 })
        {
            startInfo.ArgumentList.Add(argument);
        }

        using var process = start(startInfo)
            ?? throw new InvalidOperationException("Не удалось запустить systemd-run.");
        // A timeout or a non-zero exit throws here, and Launch turns either into a failure result.
        if (!process.WaitForExit(30000))
        {
            throw new InvalidOperationException(
                "systemd-run не подтвердил запуск обновления за 30 секунд. " +
                "Проверьте zenrotec-agent-update.service.");
        }

        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(
                $"systemd-run отклонил запуск обновления (код {process.ExitCode}). См. journalctl -u zenrotec-agent.");
        }
    }
}
