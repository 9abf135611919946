/*
 * Talks to an update server over HTTP and stages client updates for a separate process to install.
 * Heartbeat, log push and update check each build a fresh HttpClient through CreateClient and
 * exchange JSON under the server's api routes. The prepare methods download a package into a work
 * directory, compare its SHA-256 with the server's value and return a record of what a launch
 * needs. The launch methods then start an external installer, updater, Linux helper or generated
 * PowerShell script, which replaces files after the running process exits. Viewer updates also
 * persist their state in a pending flag file, so a later run can resume or clean them up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Update;

/// <summary>
/// Each instance holds only a logger. All HTTP, file and process work goes through static members,
/// so every instance shares the two hooks below.
/// </summary>
public sealed class UpdateClientService
{
    /// <summary>
    /// When set, CreateClient returns this factory's client instead of building one, so its base
    /// address, timeout and headers are whatever the factory gives. Being static, it affects every
    /// instance and every call.
    /// </summary>
    internal static Func<UpdateClientOptions, HttpClient>? TestHttpClientFactory { get; set; }
    /// <summary>
    /// When set, StartUpdateProcess calls this instead of Process.Start. That covers every launch
    /// path here, including the Linux helper, which receives StartUpdateProcess as a delegate.
    /// </summary>
    internal static Func<ProcessStartInfo, Process>? TestProcessStarter { get; set; }

    private readonly ILogger<UpdateClientService> _logger;

    public UpdateClientService(ILogger<UpdateClientService> logger)
    {
        _logger = logger;
        // Cleanup progress messages become Information entries and cleanup failures become Warning
        // entries that carry the exception, both under the CleanupMessage placeholder.
        ClientArtifactCleanup.ConfigureLogging(
            message => _logger.LogInformation("{CleanupMessage}", message),
            (message, ex) => _logger.LogWarning(ex, "{CleanupMessage}", message));
    }

    /// <summary>
    /// Process.Start returns null when no new process is started. Only the external updater path
    /// checks for that; the other launch paths ignore the return value.
    /// </summary>
    private static Process? StartUpdateProcess(ProcessStartInfo psi)
        => TestProcessStarter != null ? TestProcessStarter(psi) : Process.Start(psi);

    public async Task SendHeartbeatAsync(UpdateClientOptions options, CancellationToken cancellationToken)
    {
        // The outcome of the last install attempt, as recorded at the default result path under
        // the application directory, goes out with every heartbeat.
        var resultPath = UpdateResultStore.GetDefaultResultPath(options.ApplicationDirectory);
        var request = new UpdateHeartbeatRequest
        {
            Product = options.Product,
            ClientId = options.ClientId,
            ClientName = options.ClientName,
            CurrentVersion = options.CurrentVersion,
            MachineName = options.MachineName,
            OSVersion = options.OSVersion,
            SeenUtc = DateTimeOffset.UtcNow,
            LastUpdateResult = UpdateResultStore.TryRead(resultPath)
        };

        // A new client is created per call and disposed when the method returns, together with the
        // response.
        using var client = CreateClient(options);
        using var response = await client.PostAsJsonAsync(
            $"api/updates/{options.Product}/heartbeat",
            request,
            cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException, so a server rejection reaches the
        // caller as an exception rather than as a return value.
        response.EnsureSuccessStatusCode();
    }

    public async Task<LogBatchPushResponse?> SendLogsBatchAsync(UpdateClientOptions options, LogBatchPushRequest request, CancellationToken cancellationToken)
    {
        using var client = CreateClient(options);
        using var response = await client.PostAsJsonAsync("api/agent-logs/push", request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The body is read only after a success status, and the result is null when the body is
        // the JSON literal null.
        return await response.Content.ReadFromJsonAsync<LogBatchPushResponse>(cancellationToken).ConfigureAwait(false);
    }

    public async Task<UpdateCheckResponse?> CheckForUpdateAsync(UpdateClientOptions options, CancellationToken cancellationToken)
    {
        using var client = CreateClient(options);
        // Both values are escaped, so a version such as "1.2.0+beta" keeps its plus sign instead
        // of being read as a space in the query.
        var url = $"api/updates/{options.Product}/check?currentVersion={Uri.EscapeDataString(options.CurrentVersion)}&clientId={Uri.EscapeDataString(options.ClientId)}";

        // Only the linux-agent product adds runtime and packageFormat parameters. The comparison
        // ignores case, so "Linux-Agent" also takes this path.
        if (string.Equals(options.Product, "linux-agent", StringComparison.OrdinalIgnoreCase))
        {
            // A runtime given in options is normalized; otherwise it is resolved from the current
            // machine. A null result from either call means the architecture is unsupported.
            var runtime = options.LinuxRuntime == null
                ? LinuxPackagePlatform.ResolveRuntime()
                : LinuxPackagePlatform.NormalizeRuntime(options.LinuxRuntime);
            if (runtime == null)
            {
                _logger.LogWarning(
                    "Пропущена проверка обновления Linux-агента: архитектура {Architecture} не поддерживается.",
                    System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture);
                // Returning null without contacting the server makes an unsupported machine look
                // like one with no update to the caller.
                return null;
            }

            // NormalizeOrDefault gets an empty default here, so an unrecognized configured format
            // becomes empty and fails the IsLinuxPackage check below.
            var packageFormat = string.IsNullOrWhiteSpace(options.LinuxPackageFormat)
                ? LinuxPackagePlatform.ResolvePackageFormat()
                : UpdatePackageKinds.NormalizeOrDefault(options.LinuxPackageFormat, string.Empty);
            if (!UpdatePackageKinds.IsLinuxPackage(packageFormat))
            {
                _logger.LogWarning("Пропущена проверка обновления Linux-агента: семейство дистрибутива не поддерживается.");
                return null;
            }

            // For example, runtime "linux-x64" and format "deb" append
            // "&runtime=linux-x64&packageFormat=deb" after the clientId parameter.
            url += "&runtime=" + Uri.EscapeDataString(runtime) + "&packageFormat=" + Uri.EscapeDataString(packageFormat);
        }

        using var response = await client.GetAsync(url, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // This returns null when the body is the JSON literal null, which callers must handle as
        // well as a response that carries no version.
        return await response.Content.ReadFromJsonAsync<UpdateCheckResponse>(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Скачивание и распаковка для Viewer без установки; перезапуск выполняет <c>ZenroTec.UpdateInstaller</c></summary>
    public async Task<PreparedViewerUpdate?> PrepareViewerUpdateAsync(
        UpdateClientOptions options,
        UpdateCheckResponse update,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Only the viewer product may use this path, and case is ignored. Other products go
        // through PrepareInstallerAsync.
        if (!string.Equals(options.Product, "viewer", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("PrepareViewerUpdateAsync только для продукта viewer.");
        // A response with no version or no download URL means there is nothing to prepare, so the
        // result is null rather than an exception.
        if (string.IsNullOrWhiteSpace(update.LatestVersion) || string.IsNullOrWhiteSpace(update.DownloadUrl))
            return null;

        // The kind comes from the response, then from options, and defaults to "zip" for non-agent
        // products. Anything but zip is rejected for the viewer.
        var packageKind = ResolvePackageKind(options, update);
        if (!string.Equals(packageKind, "zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Для viewer ожидается ZIP пакет.");

        // The work directory is keyed by version, for example <app>/update/2.3.1. Any earlier
        // attempt for the same version is deleted first, so stale extracted files cannot mix with
        // the new package.
        var workDir = Path.Combine(options.ApplicationDirectory, "update", update.LatestVersion);
        if (Directory.Exists(workDir))
            Directory.Delete(workDir, true);

        Directory.CreateDirectory(workDir);
        var packagePath = Path.Combine(workDir, "update.zip");

        // When progress is given, it receives fractions from 0 to 1, or a single -1 when the
        // server sends no length.
        await DownloadPackageAsync(options, update.DownloadUrl!, packagePath, cancellationToken, progress).ConfigureAwait(false);

        // The hash is always computed because it goes into the pending flag and is checked again
        // on the next run. It is compared with the server's value only when the server sent one,
        // and case is ignored because the local hex is lowercase.
        var actualSha = await CalculateSha256Async(packagePath, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(update.Sha256) &&
            !string.Equals(actualSha, update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Скачанное обновление повреждено: SHA256 не совпадает.");
        }

        var extractDir = Path.Combine(workDir, "extracted");
        ViewerUpdateInstallSupport.ExtractZipToDirectory(packagePath, extractDir);

        // The running executable's file name locates the folder inside the archive that holds the
        // application. A fixed default name is used when ExecutablePath has no file part.
        var expectedExe = Path.GetFileName(options.ExecutablePath);
        if (string.IsNullOrWhiteSpace(expectedExe))
            expectedExe = "ZenroTec.Viewer.exe";

        var contentRoot = ViewerUpdateInstallSupport.ResolvePackageContentRoot(extractDir, expectedExe);
        var targetDir = options.ApplicationDirectory;
        // A local-time stamp in yyyyMMdd_HHmmss form names the backup of the current installation.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The backup is made before the flag is written so that the flag can record its path.
        var backupFolder = ViewerUpdateInstallSupport.CreateTopLevelBackupExcludingProtected(targetDir, stamp);

        // The flag holds everything TryGetPendingViewerUpdateAsync needs to rebuild this update.
        // It is written only after the download, hash check, extraction and backup have all
        // succeeded.
        ViewerUpdateInstallSupport.WritePendingFlag(
            targetDir,
            update.LatestVersion,
            backupFolder,
            contentRoot,
            options.ExecutablePath,
            targetDir,
            packagePath,
            actualSha);

        var prepared = new PreparedViewerUpdate
        {
            ContentRoot = contentRoot,
            BackupFolder = backupFolder,
            Version = update.LatestVersion,
            AppFolder = targetDir,
            WorkDir = workDir,
            ZipPath = packagePath,
            Sha256 = actualSha,
            ExecutablePath = options.ExecutablePath
        };

        // Cleanup runs after the flag exists and passes honorPendingFlagFile as true.
        // CleanupPendingViewerUpdate passes false instead.
        ClientArtifactCleanup.CleanupForProduct(options, currentEmbeddedRoot: null, protectedWorkDirectory: null, honorPendingFlagFile: true);

        return prepared;
    }

    /// <summary>
    /// This method rebuilds a prepared viewer update from the flag file. A missing, unreadable or
    /// incomplete flag, missing files or a hash mismatch all yield null. The bare catch blocks also
    /// turn cancellation during the read or the hashing into null.
    /// </summary>
    public async Task<PreparedViewerUpdate?> TryGetPendingViewerUpdateAsync(UpdateClientOptions options, CancellationToken cancellationToken)
    {
        var flagPath = Path.Combine(options.ApplicationDirectory, "update_pending.flag");
        if (!File.Exists(flagPath))
            return null;

        ViewerUpdatePendingFlag? flag;
        try
        {
            var json = await File.ReadAllTextAsync(flagPath, cancellationToken).ConfigureAwait(false);
            flag = JsonSerializer.Deserialize<ViewerUpdatePendingFlag>(json);
        }
        catch
        {
            // Malformed JSON or a failed read counts as having no pending update.
            return null;
        }

        // Version, content root, zip path and application folder are required. The backup, work
        // directory, hash and executable path may be absent.
        if (flag == null ||
            string.IsNullOrWhiteSpace(flag.ExpectedVersion) ||
            string.IsNullOrWhiteSpace(flag.ContentRoot) ||
            string.IsNullOrWhiteSpace(flag.ZipPath) ||
            string.IsNullOrWhiteSpace(flag.AppFolder))
        {
            return null;
        }

        // The extracted content and the zip must still be on disk, because cleanup or the user may
        // have removed them since preparation.
        if (!Directory.Exists(flag.ContentRoot) || !File.Exists(flag.ZipPath))
            return null;

        // The hash is checked again only when the flag records one. This catches a zip that was
        // replaced or damaged after preparation.
        if (!string.IsNullOrWhiteSpace(flag.Sha256))
        {
            try
            {
                var actual = await CalculateSha256Async(flag.ZipPath, cancellationToken).ConfigureAwait(false);
                if (!string.Equals(actual, flag.Sha256, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            catch
            {
                return null;
            }
        }

        // WorkDir falls back to the zip's folder. For example, <app>/update/2.3.1/update.zip gives
        // <app>/update/2.3.1, which matches the layout PrepareViewerUpdateAsync creates.
        return new PreparedViewerUpdate
        {
            ContentRoot = flag.ContentRoot,
            BackupFolder = flag.BackupPath,
            Version = flag.ExpectedVersion,
            AppFolder = flag.AppFolder,
            WorkDir = flag.WorkDir ?? Path.GetDirectoryName(flag.ZipPath) ?? string.Empty,
            ZipPath = flag.ZipPath,
            Sha256 = flag.Sha256,
            ExecutablePath = flag.ExecutablePath ?? options.ExecutablePath
        };
    }

    public void CleanupPendingViewerUpdate(UpdateClientOptions options, PreparedViewerUpdate? prepared)
    {
        // Cleanup runs without honoring the flag, and then the flag itself is deleted. After this,
        // TryGetPendingViewerUpdateAsync returns null.
        ClientArtifactCleanup.CleanupForProduct(options, currentEmbeddedRoot: null, protectedWorkDirectory: null, honorPendingFlagFile: false);
        TryDeleteFile(Path.Combine(options.ApplicationDirectory, "update_pending.flag"));
    }

    /// <summary>
    /// Deletion is best-effort: any IO or access error is swallowed, so cleanup never throws from
    /// here.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A configured installer path takes precedence; otherwise the installer is expected next to
    /// the application.
    /// </summary>
    private static string ResolveViewerUpdateInstallerPath(UpdateClientOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.UpdateInstallerPath))
            return options.UpdateInstallerPath!;
        return Path.Combine(options.ApplicationDirectory, "ZenroTec.UpdateInstaller.exe");
    }

    /// <summary>Запуск <c>ZenroTec.UpdateInstaller.exe</c> для замены файлов Viewer.</summary>
    public bool LaunchPreparedViewerUpdate(UpdateClientOptions options, PreparedViewerUpdate prepared)
    {
        var installerPath = ResolveViewerUpdateInstallerPath(options);
        // A missing installer throws rather than returning false, so the caller can tell it apart
        // from a launch that did not happen.
        if (!File.Exists(installerPath))
            throw new InvalidOperationException("Не найден ZenroTec.UpdateInstaller.exe для обновления Viewer.");

        var psi = new ProcessStartInfo
        {
            FileName = installerPath,
            WorkingDirectory = options.ApplicationDirectory,
            UseShellExecute = true
        };
        // Four positional arguments follow in a fixed order: content root, backup folder,
        // executable path and application folder. The installer reads them by position, so the
        // order must not change.
        psi.ArgumentList.Add(prepared.ContentRoot);
        psi.ArgumentList.Add(prepared.BackupFolder);
        psi.ArgumentList.Add(options.ExecutablePath);
        psi.ArgumentList.Add(prepared.AppFolder);
        // The return value is not checked, so this method returns true whenever the start call
        // does not throw.
        StartUpdateProcess(psi);
        _logger.LogInformation("Запущен ZenroTec.UpdateInstaller для обновления Viewer до версии {Version}", prepared.Version);
        return true;
    }

    /// <summary>Скачать пакет и запуск <c>ZenroTec.UpdateInstaller</c> без Updater</summary>
    public async Task<bool> DownloadAndLaunchViewerUpdateInstallerAsync(UpdateClientOptions options, UpdateCheckResponse update, CancellationToken cancellationToken)
    {
        // A null result, meaning no version or no URL, becomes false. Hash, kind and IO failures
        // propagate as exceptions.
        var prepared = await PrepareViewerUpdateAsync(options, update, cancellationToken, progress: null).ConfigureAwait(false);
        if (prepared == null)
            return false;
        return LaunchPreparedViewerUpdate(options, prepared);
    }

    public async Task<bool> DownloadAndLaunchInstallerAsync(UpdateClientOptions options, UpdateCheckResponse update, CancellationToken cancellationToken)
    {
        // Null from preparation becomes false without launching anything. Otherwise the launch
        // result decides the return value.
        var prepared = await PrepareInstallerAsync(options, update, cancellationToken).ConfigureAwait(false);
        if (prepared == null)
            return false;

        return LaunchPreparedInstaller(options, prepared);
    }

    /// <summary>Скачивание и проверка SHA256 пакета в рабочую папку, без запуска updater и закрытия агента/Viewer</summary>
    public async Task<PreparedUpdateInstall?> PrepareInstallerAsync(UpdateClientOptions options, UpdateCheckResponse update, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(update);
        if (string.IsNullOrWhiteSpace(update.LatestVersion) || string.IsNullOrWhiteSpace(update.DownloadUrl))
            return null;

        // Unlike the viewer path, the work directory comes from AgentUpdateWorkDirectory rather
        // than a per-version folder under the application directory.
        var workDir = AgentUpdateWorkDirectory.CreateWorkDirectory(options);

        var packageKind = ResolvePackageKind(options, update);
        // The file extension follows the package kind, and ".zip" is used when the kind has none.
        // The package is saved as "update" plus that extension.
        var ext = UpdatePackageKinds.GetFileExtension(packageKind) ?? ".zip";
        var packagePath = Path.Combine(workDir, "update" + ext);
        await DownloadPackageAsync(options, update.DownloadUrl!, packagePath, cancellationToken, progress: null).ConfigureAwait(false);
        // The owner record is written only after the download finished without an exception.
        AgentUpdateWorkDirectory.WriteOwner(workDir, options, packagePath);

        var resultPath = UpdateResultStore.GetDefaultResultPath(options.ApplicationDirectory);
        // The result directory is created before any launch so that the external process can write
        // its outcome there.
        EnsureResultDirectory(resultPath);

        // Here the hash is computed only when the server supplies one. On a mismatch the exception
        // leaves the downloaded file in the work directory.
        if (!string.IsNullOrWhiteSpace(update.Sha256))
        {
            var actualSha = await CalculateSha256Async(packagePath, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(actualSha, update.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Скачанное обновление повреждено: SHA256 не совпадает.");
        }

        var prepared = new PreparedUpdateInstall
        {
            Product = options.Product,
            PackageKind = packageKind,
            PackagePath = packagePath,
            ResultPath = resultPath,
            Version = update.LatestVersion,
            WorkDirectory = workDir
        };

        // The new work directory is passed as protected, so cleanup of older artifacts for the
        // product skips it.
        ClientArtifactCleanup.CleanupForProduct(options, currentEmbeddedRoot: null, protectedWorkDirectory: workDir, honorPendingFlagFile: true);

        return prepared;
    }

    /// <summary>Завершение после успешной проверки SHA; updater/helper запускается в этот момент</summary>
    public bool LaunchPreparedInstaller(UpdateClientOptions options, PreparedUpdateInstall prepared)
    {
        ArgumentNullException.ThrowIfNull(prepared);

        // The kind is resolved again from the prepared record, with product defaults, so a record
        // with an empty kind still gets msi, zip or a Linux format.
        var packageKind = ResolvePreparedPackageKind(prepared);
        if (string.IsNullOrWhiteSpace(prepared.Version))
            throw new InvalidOperationException("Не указана версия подготовленного обновления.");
        if (string.IsNullOrWhiteSpace(prepared.PackagePath) || !File.Exists(prepared.PackagePath))
            throw new FileNotFoundException("Не найден подготовленный пакет обновления.", prepared.PackagePath);
        if (string.IsNullOrWhiteSpace(prepared.ResultPath))
            throw new InvalidOperationException("Не указан путь результата обновления.");

        EnsureResultDirectory(prepared.ResultPath);

        // For non-Linux kinds the external updater is tried first. When it exists it handles both
        // msi and zip, and nothing below runs.
        if (!UpdatePackageKinds.IsLinuxPackage(packageKind) &&
            TryLaunchExternalUpdater(options, packageKind, prepared.PackagePath, prepared.ResultPath, prepared.Version, prepared.WorkDirectory))
        {
            _logger.LogInformation("Запущен updater для обновления {Product} до версии {Version}", options.Product, prepared.Version);
            return true;
        }

        // An msi package has no fallback: without an updater it throws instead of using the
        // PowerShell script.
        if (string.Equals(packageKind, "msi", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Не найден внешний updater (ZenroTec.Updater.exe или ZenroTec.Updater.dll).");

        if (UpdatePackageKinds.IsLinuxPackage(packageKind))
        {
            // StartUpdateProcess is passed in so that the process-start hook also applies to the
            // Linux helper.
            LinuxUpdateLauncher.Launch(options, prepared, StartUpdateProcess);
            _logger.LogInformation("Запущен Linux helper для обновления {Product} до версии {Version}", options.Product, prepared.Version);
            return true;
        }

        // What remains is a zip package with no external updater, handled by a generated script
        // placed in the work directory.
        var scriptPath = Path.Combine(prepared.WorkDirectory, "apply-update.ps1");
        var script = BuildZipPowerShellScript(
            options.ProcessId,
            prepared.PackagePath,
            options.ApplicationDirectory,
            options.ExecutablePath,
            prepared.ResultPath,
            prepared.Version,
            options.WindowsServiceName,
            options.RestartWindowsServiceAfterUpdate);

        // The script is written as UTF-8 without a byte order mark.
        File.WriteAllText(scriptPath, script, new UTF8Encoding(false));

        // The script runs hidden, without a profile and with the execution policy bypassed. It
        // waits for options.ProcessId to exit before touching any files.
        var psi = new ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"",
            UseShellExecute = true,
            WorkingDirectory = prepared.WorkDirectory
        };
        // Unlike the external updater path, a null process here is not detected, and the method
        // still reports true.
        StartUpdateProcess(psi);
        _logger.LogInformation("Запущен PowerShell helper для обновления {Product} до версии {Version}", options.Product, prepared.Version);
        return true;
    }

    /// <summary>Updater in work directory avoids locking ZenroTec.Updater files in the install folder.</summary>
    private static bool TryLaunchExternalUpdater(
        UpdateClientOptions options,
        string packageKind,
        string packagePath,
        string resultPath,
        string version,
        string workDirectory)
    {
        // The updater executable is preferred. The dll, run through the dotnet host, is used only
        // when no executable exists.
        var updaterExe = Path.Combine(options.ApplicationDirectory, "ZenroTec.Updater.exe");
        if (File.Exists(updaterExe))
        {
            // The updater runs from a copy in the work directory, and its working directory is set
            // to that copy's folder.
            var stagedExe = StageUpdaterAwayFromInstallFolder(options.ApplicationDirectory, workDirectory, updaterExe);
            var args = BuildUpdaterArguments(options, packageKind, packagePath, resultPath, version);
            var psi = new ProcessStartInfo
            {
                FileName = stagedExe,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(stagedExe)
            };
            // A null process throws, with the staged path in the message, instead of returning
            // false.
            var proc = StartUpdateProcess(psi);
            if (proc == null)
                throw new InvalidOperationException("Process.Start returned null for updater exe: " + stagedExe);
            return true;
        }

        var updaterDll = Path.Combine(options.ApplicationDirectory, "ZenroTec.Updater.dll");
        if (!File.Exists(updaterDll))
            return false;

        var stagedDll = StageUpdaterAwayFromInstallFolder(options.ApplicationDirectory, workDirectory, updaterDll);
        // The staged dll path comes first in quotes, followed by the same argument string the
        // executable would get.
        var dotnetArgs = $"\"{stagedDll}\" {BuildUpdaterArguments(options, packageKind, packagePath, resultPath, version)}";
        var startInfo = new ProcessStartInfo
        {
            FileName = "dotnet",
            Arguments = dotnetArgs,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(stagedDll)
        };

        var p = StartUpdateProcess(startInfo);
        if (p == null)
            throw new InvalidOperationException("Process.Start returned null for updater dll: " + stagedDll);

        return true;
    }

    /// <summary>
    /// Копирует updater и зависимости из папки установки в рабочий каталог обновления.
    /// Иначе при удалении старой папки версии файлы updater остаются залоченными (ZenroTec.Updater.dll и т.п.).
    /// </summary>
    internal static string StageUpdaterAwayFromInstallFolder(string applicationDirectory, string workDirectory, string updaterPath)
    {
        // Without an existing work directory the updater runs in place from the install folder.
        if (string.IsNullOrWhiteSpace(workDirectory) || !System.IO.Directory.Exists(workDirectory))
            return updaterPath;

        try
        {
            // The executable, the dll and its runtimeconfig and deps files are copied together, so
            // both the executable and the dotnet-hosted dll can start from the staging folder.
            var stageDir = System.IO.Path.Combine(workDirectory, "updater");
            System.IO.Directory.CreateDirectory(stageDir);
            string[] names =
            {
                "ZenroTec.Updater.exe",
                "ZenroTec.Updater.dll",
                "ZenroTec.Updater.runtimeconfig.json",
                "ZenroTec.Updater.deps.json"
            };
            foreach (var n in names)
            {
                var src = System.IO.Path.Combine(applicationDirectory, n);
                // Missing files are skipped, and existing copies are overwritten, so staging twice
                // into the same work directory succeeds.
                if (System.IO.File.Exists(src))
                    System.IO.File.Copy(src, System.IO.Path.Combine(stageDir, n), overwrite: true);
            }

            var staged = System.IO.Path.Combine(stageDir, System.IO.Path.GetFileName(updaterPath));
            // When the requested updater file was not copied, the original path is used instead.
            return System.IO.File.Exists(staged) ? staged : updaterPath;
        }
        catch
        {
            // Any copy failure falls back to running the updater from the install folder.
            return updaterPath;
        }
    }

    /// <summary>
    /// This builds the command line for the updater. Every value is quoted, and the flags after
    /// --version are added only for zip packages.
    /// </summary>
    internal static string BuildUpdaterArguments(
        UpdateClientOptions options,
        string packageKind,
        string packagePath,
        string resultPath,
        string version)
    {
        // Each value is wrapped in double quotes, and embedded quotes are backslash-escaped. For
        // example, C:\App becomes "C:\App".
        static string Quote(string value) => $"\"{value.Replace("\"", "\\\"")}\"";

        var argumentList = new List<string>();
        void AddArg(string key, string value) => argumentList.Add(key + " " + Quote(value));

        // Even the numeric process id is quoted, for example --process-id "4242".
        AddArg("--process-id", options.ProcessId.ToString());
        AddArg("--package-kind", packageKind);
        AddArg("--package-path", packagePath);
        AddArg("--result-path", resultPath);
        AddArg("--version", version);

        // Only zip packages need the target directory, the executable and service details. An msi
        // package gets just the five common arguments.
        if (string.Equals(packageKind, "zip", StringComparison.OrdinalIgnoreCase))
        {
            AddArg("--target-dir", options.ApplicationDirectory);
            AddArg("--executable-path", options.ExecutablePath);
            // The service arguments are emitted only when a service name is set. --restart-service
            // then carries "true" or "false" explicitly.
            if (!string.IsNullOrWhiteSpace(options.WindowsServiceName))
            {
                AddArg("--service-name", options.WindowsServiceName);
                AddArg("--restart-service", options.RestartWindowsServiceAfterUpdate ? "true" : "false");
            }
        }

        // A zip example: --process-id "4242" --package-kind "zip" --package-path "..."
        // --result-path "..." --version "2.3.1" --target-dir "..." --executable-path "...".
        return string.Join(" ", argumentList);
    }

    private static async Task DownloadPackageAsync(
        UpdateClientOptions options,
        string downloadUrl,
        string packagePath,
        CancellationToken cancellationToken,
        IProgress<double>? progress = null)
    {
        using var client = CreateClient(options);
        // ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
        // memory first.
        using var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // A length of -1 marks a response that has no Content-Length header.
        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
        // File.Create truncates any existing file at the path, so a repeated download overwrites
        // the previous one.
        await using var fileStream = File.Create(packagePath);
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        if (progress == null)
        {
            await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
            return;
        }

        // With an unknown length, -1 is reported once as an indeterminate signal and the body is
        // copied without further reports.
        if (totalBytes <= 0)
        {
            progress.Report(-1d);
            await stream.CopyToAsync(fileStream, cancellationToken).ConfigureAwait(false);
            return;
        }

        var buffer = new byte[81920];
        long totalRead = 0;
        int bytesRead;
        while ((bytesRead = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken).ConfigureAwait(false);
            totalRead += bytesRead;
            // For example, after 40960 of 163840 bytes the report is 0.25. It reaches 1.0 when the
            // server's length is exact.
            progress.Report((double)totalRead / totalBytes);
        }
    }

    private static HttpClient CreateClient(UpdateClientOptions options)
    {
        if (TestHttpClientFactory != null)
            return TestHttpClientFactory(options);

        var baseUrl = options.BaseUrl.TrimEnd('/') + "/";
        var client = new HttpClient
        {
            BaseAddress = new Uri(baseUrl, UriKind.Absolute),
            Timeout = TimeSpan.FromMinutes(5)
        };
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The API key is sent on every request from this client as a custom header.
        client.DefaultRequestHeaders.Add("X-ZenroTec-Update-Key", options.ApiKey);
        return client;
    }

    private static async Task<string> CalculateSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        var hash = await sha.ComputeHashAsync(stream, cancellationToken).ConfigureAwait(false);
        // The result is 64 lowercase hex characters. Every comparison in this class ignores case
        // anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// This mirrors ResolvePackageKind, but it is keyed on the prepared product and compares with
    /// case ignored, whereas ResolvePackageKind's switch is case-sensitive.
    /// </summary>
    private static string ResolvePreparedPackageKind(PreparedUpdateInstall prepared)
    {
        var explicitKind = prepared.PackageKind;
        // Linux agents default to the detected package format, or "deb" when detection returns
        // null. Agents default to msi and everything else to zip.
        var fallback = string.Equals(prepared.Product, "linux-agent", StringComparison.OrdinalIgnoreCase)
            ? LinuxPackagePlatform.ResolvePackageFormat() ?? "deb"
            : string.Equals(prepared.Product, "agent", StringComparison.OrdinalIgnoreCase)
                ? "msi"
                : "zip";
        return UpdatePackageKinds.NormalizeOrDefault(explicitKind, fallback);
    }

    private static string ResolvePackageKind(UpdateClientOptions options, UpdateCheckResponse update)
    {
        // A kind in the server response overrides the one in options, and whitespace counts as
        // absent.
        var explicitKind = string.IsNullOrWhiteSpace(update.PackageKind) ? options.PackageKind : update.PackageKind;
        string fallback;
        switch (options.Product)
        {
            case "agent":
                fallback = "msi";
                break;
            case "linux-agent":
                fallback = LinuxPackagePlatform.ResolvePackageFormat() ?? "deb";
                break;
            default:
                fallback = "zip";
                break;
        }

        return UpdatePackageKinds.NormalizeOrDefault(explicitKind, fallback);
    }

    private static string BuildZipPowerShellScript(
        int processId,
        string zipPath,
        string targetDir,
        string executablePath,
        string resultPath,
        string version,
        string? windowsServiceName,
        bool restartWindowsServiceAfterUpdate)
    {
        // Single quotes are doubled for PowerShell single-quoted literals; for example, a path
        // D:\O'Neil becomes 'D:\O''Neil'.
        static string Escape(string value) => value.Replace("'", "''");
        // The success JSON is built in C# now, so its timestamp marks when the script was
        // generated. The failure JSON is built by the script when the error occurs.
        var successJson = JsonSerializer.Serialize(new UpdateInstallResult
        {
            Success = true,
            Version = version,
            Message = "Обновление успешно установлено.",
            TimestampUtc = DateTimeOffset.UtcNow
        });

        // The script waits up to 60 seconds for the process and stops the service if a restart is
        // requested. It then re-extracts the zip and finds the folder that holds the executable,
        // searching recursively if needed. Finally it copies over the target, writes the success
        // result and starts the service or the executable. Any error writes a failure result
        // instead. The success JSON sits in a literal here-string, so a single-line payload keeps
        // its terminator on its own line.
        return $@"$ErrorActionPreference = 'Stop'
$processId = {processId}
$zipPath = '{Escape(zipPath)}'
$extractDir = Join-Path ([System.IO.Path]::GetDirectoryName($zipPath)) 'extracted'
$targetDir = '{Escape(targetDir)}'
$executablePath = '{Escape(executablePath)}'
$resultPath = '{Escape(resultPath)}'
$successPayload = @'
{successJson}
'@
$serviceName = '{Escape(windowsServiceName ?? string.Empty)}'
$restartService = {(restartWindowsServiceAfterUpdate ? "$true" : "$false")}

function Write-ResultJson {{
    param(
        [bool]$Success,
        [string]$Version,
        [string]$Message
    )

    $dir = Split-Path -Parent $resultPath
    if ($dir) {{
        New-Item -ItemType Directory -Force -Path $dir | Out-Null
    }}

    $data = [ordered]@{{
        Success = $Success
        Version = $Version
        Message = $Message
        TimestampUtc = [DateTimeOffset]::UtcNow.ToString('O')
    }} | ConvertTo-Json -Depth 4
    Set-Content -Path $resultPath -Encoding UTF8 -Value $data
}}

try {{
    try {{
        $proc = Get-Process -Id $processId -ErrorAction SilentlyContinue
        if ($proc) {{
            $proc.WaitForExit(60000)
        }}
    }}
    catch {{
    }}

    Start-Sleep -Seconds 1
    if ($restartService -and $serviceName) {{
        try {{
            Stop-Service -Name $serviceName -Force -ErrorAction Stop
        }}
        catch {{
        }}
        Start-Sleep -Seconds 1
    }}
    if (Test-Path $extractDir) {{
        Remove-Item -Path $extractDir -Recurse -Force -ErrorAction SilentlyContinue
    }}
    Expand-Archive -Path $zipPath -DestinationPath $extractDir -Force
    $sourceDir = $extractDir
    if (-not (Test-Path (Join-Path $sourceDir '{Escape(Path.GetFileName(executablePath))}'))) {{
        $match = Get-ChildItem -Path $extractDir -Filter '{Escape(Path.GetFileName(executablePath))}' -Recurse -File -ErrorAction SilentlyContinue | Select-Object -First 1
        if (-not $match) {{
            throw ""В архиве обновления не найден файл {Escape(Path.GetFileName(executablePath))}.""
        }}
        $sourceDir = Split-Path -Parent $match.FullName
    }}
    Copy-Item -Path (Join-Path $sourceDir '*') -Destination $targetDir -Recurse -Force
    Set-Content -Path $resultPath -Encoding UTF8 -Value $successPayload
    if ($restartService -and $serviceName) {{
        Start-Service -Name $serviceName
    }}
    else {{
        Start-Process -FilePath $executablePath
    }}
}}
catch {{
    Write-ResultJson -Success $false -Version '{Escape(version)}' -Message $_.Exception.Message
}}";
    }

    /// <summary>
    /// Creating the result directory is best-effort: failures are swallowed, and a path without a
    /// directory part is left alone.
    /// </summary>
    private static void EnsureResultDirectory(string resultPath)
    {
        try
        {
            var dir = Path.GetDirectoryName(resultPath);
            if (string.IsNullOrWhiteSpace(dir))
                return;

            Directory.CreateDirectory(dir);
        }
        catch
        {
        }
    }
}
