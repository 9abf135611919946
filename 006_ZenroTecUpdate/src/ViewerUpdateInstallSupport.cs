/*
 * Helpers for replacing a viewer installation from a zip package: back up top-level files, extract
 * the archive into an emptied folder, find the folder that holds the executable, and write a
 * pending flag as JSON in the app folder. A separate shutdown-request file stores a version, a
 * leader process id and a UTC time. A request counts only while it is younger than ten minutes
 * and, through the active check, only while that id still belongs to a live process named
 * ZenroTec.Viewer.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;

namespace ZenroTec.Update;

public static class ViewerUpdateInstallSupport
{
    public const string UpdateInstallerExeName = "ZenroTec.UpdateInstaller.exe";
    public const string ViewerProcessName = "ZenroTec.Viewer";
    public const string UpdatePendingFlagFileName = "update_pending.flag";
    public const string UpdateShutdownRequestFileName = "update_shutdown.request";
    /// <summary>
    /// A request older than this reads as null, e.g. one written eleven minutes ago, although the
    /// file itself stays on disk.
    /// </summary>
    public static readonly TimeSpan ShutdownRequestMaxAge = TimeSpan.FromMinutes(10);

    /// <summary>
    /// These names are matched against the file name only, in any letter case, so they are
    /// protected at any depth, not just at the top level.
    /// </summary>
    private static readonly HashSet<string> ProtectedTopLevelFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "update_pending.flag",
        "update_shutdown.request",
        "update_installer.log",
    };

    /// <summary>
    /// Matched against whole path segments in any letter case, so "data/x.dll" and "sub/Logs/a.txt"
    /// are protected but "database/x" is not.
    /// </summary>
    private static readonly HashSet<string> ProtectedPathSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        "logs",
        "data",
        "Backup",
    };

    /// <summary>
    /// Null, empty or whitespace paths are not protected. The checks run in order: exact file name,
    /// the .zenrotec suffix, then path segments.
    /// </summary>
    public static bool IsProtectedDestinationRelativePath(string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        var fileName = Path.GetFileName(relativePath);
        if (ProtectedTopLevelFileNames.Contains(fileName))
        {
            return true;
        }

        if (fileName.EndsWith(".zenrotec", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Splits on the platform's primary and alternate separators, so on Windows both \ and /
        // match; empty pieces from doubled separators are dropped.
        return relativePath.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries).Any(ProtectedPathSegments.Contains);
    }

    /// <summary>
    /// Copies only the files directly inside appFolder, not its subfolders, into
    /// appFolder/Backup/timestampFolderName, overwriting same-named copies there, and returns that
    /// folder. Protected names are skipped, so the flag and request files are never backed up.
    /// </summary>
    public static string CreateTopLevelBackupExcludingProtected(string appFolder, string timestampFolderName)
    {
        var backupDir = Path.Combine(appFolder, "Backup", timestampFolderName);
        Directory.CreateDirectory(backupDir);
        foreach (var src in Directory.GetFiles(appFolder, "*", SearchOption.TopDirectoryOnly))
        {
            var name = Path.GetFileName(src);
            // A file named exactly logs, data or Backup is skipped too, because the bare name is
            // itself a protected segment.
            if (IsProtectedDestinationRelativePath(name))
            {
                continue;
            }

            var dest = Path.Combine(backupDir, name);
            File.Copy(src, dest, overwrite: true);
        }

        return backupDir;
    }

    /// <summary>
    /// Deletes any existing extractDir with all its contents first, so leftovers from an earlier
    /// attempt cannot mix with the new package.
    /// </summary>
    public static void ExtractZipToDirectory(string zipPath, string extractDir)
    {
        if (Directory.Exists(extractDir))
        {
            Directory.Delete(extractDir, recursive: true);
        }

        Directory.CreateDirectory(extractDir);
        ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);
    }

    /// <summary>
    /// Returns extractDir itself when the executable sits at its root. Otherwise it searches every
    /// subfolder and returns the folder of the first match in enumeration order, e.g. an archive
    /// holding app/&lt;executable&gt; yields extractDir/app. Throws InvalidOperationException when
    /// there is no match at all.
    /// </summary>
    public static string ResolvePackageContentRoot(string extractDir, string executableFileName)
    {
        var rootExe = Path.Combine(extractDir, executableFileName);
        if (File.Exists(rootExe))
        {
            return extractDir;
        }

        var matches = Directory.GetFiles(extractDir, executableFileName, SearchOption.AllDirectories);
        var first = matches.FirstOrDefault();
        if (first is null)
        {
            throw new InvalidOperationException($"В архиве обновления не найден файл {executableFileName}.");
        }

        return Path.GetDirectoryName(first)!;
    }

    /// <summary>
    /// Overwrites update_pending.flag in appFolder with the version, the backup path and the
    /// current UTC time; the other flag fields stay null.
    /// </summary>
    public static void WritePendingFlag(string appFolder, string expectedVersion, string backupPath)
    {
        var flag = new ViewerUpdatePendingFlag
        {
            ExpectedVersion = expectedVersion,
            BackupPath = backupPath,
            Timestamp = DateTime.UtcNow
        };

        var json = JsonSerializer.Serialize(flag, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(appFolder, UpdatePendingFlagFileName), json);
    }

    /// <summary>Расширенная версия: сохраняет информацию для последующей подготовки helper-manifest после CloseOthers.</summary>
    public static void WritePendingFlag(string appFolder, string expectedVersion, string backupPath, string contentRoot, string executablePath, string appFolderPath, string zipPath, string sha256)
    {
        // WorkDir is taken from the folder of zipPath. appFolder only chooses where the flag is
        // written, while appFolderPath is the value stored inside it.
        var flag = new ViewerUpdatePendingFlag
        {
            ExpectedVersion = expectedVersion,
            BackupPath = backupPath,
            Timestamp = DateTime.UtcNow,
            WorkDir = Path.GetDirectoryName(zipPath),
            ContentRoot = contentRoot,
            ExecutablePath = executablePath,
            AppFolder = appFolderPath,
            ZipPath = zipPath,
            Sha256 = sha256
        };

        var json = JsonSerializer.Serialize(flag, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(appFolder, UpdatePendingFlagFileName), json);
    }

    public static string GetShutdownRequestPath(string appFolder)
    {
        return Path.Combine(appFolder, UpdateShutdownRequestFileName);
    }

    /// <summary>Leader пишет перед exit для CloseOthers на remote, чтобы service-runner не делал Restore manifest.</summary>
    public static void WriteShutdownRequest(string appFolder, string version, int leaderProcessId)
    {
        // A null version is stored as an empty string and surrounding spaces are trimmed.
        var payload = JsonSerializer.Serialize(new ViewerUpdateShutdownRequest
        {
            Version = version?.Trim() ?? "",
            LeaderProcessId = leaderProcessId,
            RequestedUtc = DateTimeOffset.UtcNow
        }, new JsonSerializerOptions { WriteIndented = true });

        File.WriteAllText(GetShutdownRequestPath(appFolder), payload);
    }

    /// <summary>
    /// Returns null for a missing file, unreadable or invalid JSON, or a request older than
    /// ShutdownRequestMaxAge; none of these cases deletes the file.
    /// </summary>
    public static ViewerUpdateShutdownRequest? TryReadShutdownRequest(string appFolder)
    {
        var path = GetShutdownRequestPath(appFolder);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var request = JsonSerializer.Deserialize<ViewerUpdateShutdownRequest>(File.ReadAllText(path));
            if (request is null)
            {
                return null;
            }

            // A RequestedUtc in the future gives a negative age and always passes this check.
            if (DateTimeOffset.UtcNow - request.RequestedUtc > ShutdownRequestMaxAge)
            {
                return null;
            }

            return request;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the request and then asks whether its leader is still running, by default through
    /// IsViewerProcessAlive unless the caller passes its own check. If the leader is gone, the
    /// request file is deleted and null is returned.
    /// </summary>
    public static ViewerUpdateShutdownRequest? TryReadActiveShutdownRequest(
        string appFolder,
        Func<int, bool>? isViewerLeaderAlive = null)
    {
        var request = TryReadShutdownRequest(appFolder);
        if (request is null)
        {
            return null;
        }

        var check = isViewerLeaderAlive ?? IsViewerProcessAlive;
        if (check(request.LeaderProcessId))
        {
            return request;
        }

        TryDeleteShutdownRequest(appFolder);
        return null;
    }

    /// <summary>
    /// Ids of zero or below are never alive. A live process with this id but another name, e.g.
    /// after the id was reused, counts as not alive, and any lookup failure also gives false.
    /// </summary>
    public static bool IsViewerProcessAlive(int processId)
    {
        if (processId <= 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited
                && string.Equals(process.ProcessName, ViewerProcessName, StringComparison.OrdinalIgnoreCase);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every error is swallowed, so a locked file is silently left in place.
    /// </summary>
    public static void TryDeleteShutdownRequest(string appFolder)
    {
        try
        {
            var path = GetShutdownRequestPath(appFolder);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}

/// <summary>Payload for update_pending.flag consumed by the detached service-runner.</summary>
public sealed class ViewerUpdatePendingFlag
{
    public string ExpectedVersion { get; set; } = "";
    public string BackupPath { get; set; } = "";
    public DateTime Timestamp { get; set; }
    /// <summary>
    /// These nullable fields are filled only by the extended WritePendingFlag overload; the shorter
    /// overload leaves them null.
    /// </summary>
    public string? WorkDir { get; set; }
    public string? ContentRoot { get; set; }
    public string? ExecutablePath { get; set; }
    public string? AppFolder { get; set; }
    public string? ZipPath { get; set; }
    public string? Sha256 { get; set; }
}

public sealed class ViewerUpdateShutdownRequest
{
    public string Version { get; set; } = "";
    /// <summary>
    /// Treated as alive only while a process named ZenroTec.Viewer has this id.
    /// </summary>
    public int LeaderProcessId { get; set; }
    /// <summary>
    /// On read, compared with the current UTC time against ShutdownRequestMaxAge.
    /// </summary>
    public DateTimeOffset RequestedUtc { get; set; }
}
