/*
 * Deletes surplus subdirectories under a root folder, keeping the newest retainCount and skipping
 * any path in a protected set. Both public methods rank candidates newest first, skip the first
 * retainCount, then pass each remaining full path to TryDeleteDirectory, which reports to the
 * optional LogInfo and LogWarning callbacks instead of throwing. Ranking uses the later of a
 * directory's creation and last-write times, or, in version mode, the directory name parsed as a
 * Version with that time breaking ties. Protected paths and candidates both go through
 * Path.GetFullPath so they compare case-insensitively in the same form.
 */
namespace ZenroTec.Update;

public static class StaleDirectoryCleanup
{
    public static Action<string>? LogInfo { get; set; }

    public static Action<string, Exception>? LogWarning { get; set; }

    public static void TryCleanupDirectories(
        string rootDirectory,
        int retainCount,
        IEnumerable<string>? protectedPaths = null,
        DirectoryRetentionSortMode sortMode = DirectoryRetentionSortMode.FileTime)
    {
        // An empty root, a retainCount of zero or less, or a missing root makes the call a no-op,
        // so nothing is deleted unless retainCount is positive.
        if (string.IsNullOrWhiteSpace(rootDirectory) || retainCount <= 0 || !Directory.Exists(rootDirectory))
        {
            return;
        }

        var protectedSet = BuildProtectedSet(protectedPaths);
        IEnumerable<string> directories = sortMode == DirectoryRetentionSortMode.Version
            ? OrderByVersionDescending(Directory.GetDirectories(rootDirectory))
            : Directory.GetDirectories(rootDirectory)
                .OrderByDescending(GetDirectorySortTimeUtc)
                .ToList();

        // With retainCount 2 and five directories, the three lowest-ranked are candidates; a
        // protected one among them is kept without letting a retained directory fall into deletion
        // in its place.
        foreach (var directory in directories.Skip(retainCount))
        {
            var normalized = Path.GetFullPath(directory);
            if (protectedSet.Contains(normalized))
            {
                LogInfo?.Invoke("Cleanup skipped protected directory: " + normalized);
                continue;
            }

            TryDeleteDirectory(normalized);
        }
    }

    public static void TryCleanupTempDirectoriesByPrefix(
        string tempRoot,
        string directoryPrefix,
        int retainCount,
        IEnumerable<string>? protectedPaths = null,
        Func<string, bool>? shouldRetainDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(tempRoot) || retainCount <= 0 || string.IsNullOrWhiteSpace(directoryPrefix))
        {
            return;
        }

        if (!Directory.Exists(tempRoot))
        {
            return;
        }

        var protectedSet = BuildProtectedSet(protectedPaths);
        // Only names starting with the prefix, ignoring case, count toward retainCount, so other
        // temp folders are neither kept nor deleted.
        foreach (var directory in Directory.GetDirectories(tempRoot)
                     .Where(d => Path.GetFileName(d).StartsWith(directoryPrefix, StringComparison.OrdinalIgnoreCase))
                     .OrderByDescending(GetDirectorySortTimeUtc)
                     .ToList()
                     .Skip(retainCount))
        {
            var normalized = Path.GetFullPath(directory);
            if (protectedSet.Contains(normalized))
            {
                LogInfo?.Invoke("Cleanup skipped protected temp directory: " + normalized);
                continue;
            }

            // The caller's predicate is consulted only for directories already past the retained
            // count; a null predicate or a false result lets deletion proceed.
            if (shouldRetainDirectory?.Invoke(normalized) == true)
            {
                LogInfo?.Invoke("Cleanup skipped retained temp directory: " + normalized);
                continue;
            }

            TryDeleteDirectory(normalized);
        }
    }

    internal static List<string> OrderByVersionDescending(IEnumerable<string> directories)
    {
        // Unparsed names sort below every parsed one, and versions compare numerically: "1.10",
        // "1.2" and "latest" rank as 1.10, 1.2, then latest.
        return directories
            .Select(path => new VersionDirectoryEntry(
                path,
                TryParseVersion(Path.GetFileName(path)),
                GetDirectorySortTimeUtc(path)))
            .OrderByDescending(entry => entry.Version, VersionComparer.Instance)
            .ThenByDescending(entry => entry.SortTimeUtc)
            .Select(entry => entry.Path)
            .ToList();
    }

    private static Version? TryParseVersion(string directoryName)
    {
        if (string.IsNullOrWhiteSpace(directoryName))
        {
            return null;
        }

        // Version.TryParse needs two to four numeric parts, so names like "2" or "v1.0" yield
        // null.
        return Version.TryParse(directoryName.Trim(), out var version)
            ? version
            : null;
    }

    private static HashSet<string> BuildProtectedSet(IEnumerable<string>? protectedPaths)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (protectedPaths is null)
        {
            return result;
        }

        foreach (var protectedPath in protectedPaths)
        {
            if (!string.IsNullOrWhiteSpace(protectedPath))
            {
                result.Add(Path.GetFullPath(protectedPath));
            }
        }

        return result;
    }

    private static DateTime GetDirectorySortTimeUtc(string directory)
    {
        var created = Directory.GetCreationTimeUtc(directory);
        var modified = Directory.GetLastWriteTimeUtc(directory);
        // Taking the later time lets an older directory that was recently written rank as new.
        return created > modified ? created : modified;
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            // A directory already gone is skipped silently; any exception from Delete, such as a
            // locked file, is logged as a warning and the caller's loop continues.
            if (!Directory.Exists(path))
            {
                return;
            }

            Directory.Delete(path, recursive: true);
            LogInfo?.Invoke("Cleanup deleted directory: " + path);
        }
        catch (Exception ex)
        {
            LogWarning?.Invoke("Cleanup failed to delete directory: " + path, ex);
        }
    }

    private sealed record VersionDirectoryEntry(string Path, Version? Version, DateTime SortTimeUtc);

    private sealed class VersionComparer : IComparer<Version?>
    {
        public static VersionComparer Instance { get; } = new();

        public int Compare(Version? left, Version? right)
        {
            if (left is null && right is null)
            {
                return 0;
            }

            if (left is null)
            {
                // Null ranks lowest, so under OrderByDescending unparsed names come last and are
                // deleted first.
                return -1;
            }

            if (right is null)
            {
                return 1;
            }

            return left.CompareTo(right);
        }
    }
}
