/*
 * Removes stale update artifacts per product while keeping a bounded number of recent directories
 * and any directory still in use. For the viewer it trims the embedded-content root under local
 * app data and the update and Backup folders of the application directory, guided by the
 * pending-update flag file. For agents it trims temp work directories by name prefix and leaves
 * each keep-or-delete decision to AgentUpdateWorkDirectory.ShouldRetain. Deletion and logging go
 * through StaleDirectoryCleanup, whose log delegates are process-wide static state set by
 * ConfigureLogging. Temp and local app data locations come from environment variables first, then
 * the .NET defaults.
 */
using System.Text.Json;

namespace ZenroTec.Update;

public static class ClientArtifactCleanup
{
    /// <summary>
    /// Retention count passed to the version-sorted sweeps of the embedded root and the update
    /// folder.
    /// </summary>
    public const int RetainedVersionDirectories = 3;

    public const int RetainedBackupDirectories = 2;

    public const int RetainedAgentTempDirectories = 3;

    public static void ConfigureLogging(Action<string>? logInfo, Action<string, Exception?>? logWarning)
    {
        // These are static assignments, so the last caller's loggers apply to every later cleanup
        // in the process; null turns off the messages this class emits through them.
        StaleDirectoryCleanup.LogInfo = logInfo;
        StaleDirectoryCleanup.LogWarning = logWarning;
    }

    public static string GetViewerEmbeddedRootDirectory()
    {
        return Path.Combine(
            ResolveLocalAppDataDirectory(),
            "ZenroTec",
            "Viewer");
    }

    public static string ResolveTempDirectory()
    {
        // TEMP wins over TMP; both are trimmed and made absolute, so a relative value resolves
        // against the current directory.
        var value = Environment.GetEnvironmentVariable("TEMP")?.Trim();
        if (!string.IsNullOrWhiteSpace(value))
        {
            return Path.GetFullPath(value);
        }

        value = Environment.GetEnvironmentVariable("TMP")?.Trim();
        if (!string.IsNullOrWhiteSpace(value))
        {
            return Path.GetFullPath(value);
        }

        return Path.GetFullPath(Path.GetTempPath());
    }

    public static void CleanupViewerEmbeddedArtifacts(string? currentEmbeddedRoot = null)
    {
        // The current root is turned into a full path before it goes to the sweep as the one
        // directory to spare.
        IEnumerable<string>? protectedPaths = string.IsNullOrWhiteSpace(currentEmbeddedRoot)
            ? null
            : [NormalizePath(currentEmbeddedRoot)];

        StaleDirectoryCleanup.TryCleanupDirectories(
            GetViewerEmbeddedRootDirectory(),
            RetainedVersionDirectories,
            protectedPaths,
            DirectoryRetentionSortMode.Version);
    }

    public static void CleanupViewerArtifacts(UpdateClientOptions options, string? currentEmbeddedRoot = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        CleanupViewerEmbeddedArtifacts(currentEmbeddedRoot);
        // Uses the default honorPendingFlagFile of true, so any pending flag file blocks cleanup
        // of the update and Backup folders.
        CleanupViewerUpdateArtifacts(options.ApplicationDirectory);
    }

    public static void CleanupViewerUpdateArtifacts(string applicationDirectory, bool honorPendingFlagFile = true)
    {
        if (string.IsNullOrWhiteSpace(applicationDirectory))
        {
            return;
        }

        var normalizedApplicationDirectory = NormalizePath(applicationDirectory);
        // With honorPendingFlagFile true, any flag file stops the cleanup; an unreadable flag is
        // logged as a warning and a readable one as info. Execution reaches the protection lists
        // below with a parsed flag only when the caller passes false.
        if (honorPendingFlagFile && HasPendingFlagFile(normalizedApplicationDirectory))
        {
            // The flag is parsed here only to choose the log level.
            if (TryReadPendingFlag(normalizedApplicationDirectory) is null)
            {
                StaleDirectoryCleanup.LogWarning?.Invoke(
                    $"Cleanup skipped viewer update artifacts because pending flag exists but could not be parsed: {normalizedApplicationDirectory}",
                    null);
                return;
            }

            StaleDirectoryCleanup.LogInfo?.Invoke(
                $"Cleanup skipped viewer update artifacts because pending update exists: {normalizedApplicationDirectory}");
            return;
        }

        var pending = TryReadPendingFlag(normalizedApplicationDirectory);
        var protectedUpdateDirectories = new List<string>();
        var protectedBackupDirectories = new List<string>();
        if (pending is not null)
        {
            if (!string.IsNullOrWhiteSpace(pending.WorkDir))
            {
                protectedUpdateDirectories.Add(pending.WorkDir);
            }

            if (!string.IsNullOrWhiteSpace(pending.ZipPath))
            {
                // The folder holding the downloaded zip is protected in addition to the work
                // directory, because the two paths are read separately and need not be the same.
                var zipParent = Path.GetDirectoryName(pending.ZipPath);
                if (!string.IsNullOrWhiteSpace(zipParent))
                {
                    protectedUpdateDirectories.Add(zipParent);
                }
            }

            if (!string.IsNullOrWhiteSpace(pending.BackupPath))
            {
                protectedBackupDirectories.Add(pending.BackupPath);
            }
        }

        // Update folders use version ordering and keep RetainedVersionDirectories; Backup folders
        // use file-time ordering and keep RetainedBackupDirectories.
        StaleDirectoryCleanup.TryCleanupDirectories(
            Path.Combine(normalizedApplicationDirectory, "update"),
            RetainedVersionDirectories,
            protectedUpdateDirectories,
            DirectoryRetentionSortMode.Version);
        StaleDirectoryCleanup.TryCleanupDirectories(
            Path.Combine(normalizedApplicationDirectory, "Backup"),
            RetainedBackupDirectories,
            protectedBackupDirectories,
            DirectoryRetentionSortMode.FileTime);
    }

    public static void CleanupAgentArtifacts(UpdateClientOptions options, string? protectedWorkDirectory = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The same protected list goes to the sweep and into the ShouldRetain predicate, which
        // compares full paths, so a relative protectedWorkDirectory still matches there.
        IEnumerable<string>? protectedPaths = string.IsNullOrWhiteSpace(protectedWorkDirectory)
            ? null
            : [protectedWorkDirectory];

        // The prefix includes the product, so an agent sweep and a linux-agent sweep each see only
        // directories that CreateWorkDirectory named for that product.
        StaleDirectoryCleanup.TryCleanupTempDirectoriesByPrefix(
            ResolveTempDirectory(),
            $"zenrotec-update-{options.Product}-",
            RetainedAgentTempDirectories,
            protectedPaths,
            directory => AgentUpdateWorkDirectory.ShouldRetain(directory, protectedPaths));
    }

    public static void CleanupForProduct(
        UpdateClientOptions options,
        string? currentEmbeddedRoot = null,
        string? protectedWorkDirectory = null,
        bool honorPendingFlagFile = true)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Products compare case-insensitively; any product other than viewer, agent and
        // linux-agent leaves everything untouched.
        if (string.Equals(options.Product, "viewer", StringComparison.OrdinalIgnoreCase))
        {
            CleanupViewerEmbeddedArtifacts(currentEmbeddedRoot);
            CleanupViewerUpdateArtifacts(options.ApplicationDirectory, honorPendingFlagFile);
            return;
        }

        if (string.Equals(options.Product, "agent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(options.Product, "linux-agent", StringComparison.OrdinalIgnoreCase))
        {
            CleanupAgentArtifacts(options, protectedWorkDirectory);
        }
    }

    private static string ResolveLocalAppDataDirectory()
    {
        var localAppData = Environment.GetEnvironmentVariable("LOCALAPPDATA")?.Trim();
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            return Path.GetFullPath(localAppData);
        }

        // Used when LOCALAPPDATA is missing or blank.
        return Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
    }

    private static string NormalizePath(string path)
    {
        return Path.GetFullPath(path);
    }

    private static bool HasPendingFlagFile(string applicationDirectory)
    {
        var pendingFlagPath = Path.Combine(applicationDirectory, "update_pending.flag");
        // Only existence is checked here; TryReadPendingFlag separately tells a parsable flag from
        // a broken one.
        return File.Exists(pendingFlagPath);
    }

    private static ViewerUpdatePendingFlag? TryReadPendingFlag(string applicationDirectory)
    {
        var pendingFlagPath = Path.Combine(applicationDirectory, "update_pending.flag");
        if (!File.Exists(pendingFlagPath))
        {
            return null;
        }

        try
        {
            // The JSON literal null also gives null, which the caller treats as unparsable.
            return JsonSerializer.Deserialize<ViewerUpdatePendingFlag?>(File.ReadAllText(pendingFlagPath));
        }
        catch
        {
            return null;
        }
    }
}
