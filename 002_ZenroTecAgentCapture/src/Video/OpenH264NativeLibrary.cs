/*
 * Locates the OpenH264 and H264Sharp native libraries for the current OS and process bitness, and
 * loads them at most once per process. Candidate directories come from an environment override,
 * viewer extraction folders, and paths around the application base, current directory, executable
 * and assembly. A directory counts as usable only when it holds both files. InspectNativeLibraries
 * reports the first such directory or which files are missing. EnsurePrepared then points the
 * Windows DLL search at that directory and loads H264SharpNative under a double-checked lock.
 * BuildChildLaunchEnvironment hands the chosen directory to child processes through the same
 * environment variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZenroTec.Agent.Capture.Video;

/// <summary>
/// Result of a directory scan: Directory is set only when one folder holds both libraries, and
/// SearchDirectories lists every existing folder that was checked.
/// </summary>
internal sealed record OpenH264NativeLibraryStatus(
    string? Directory,
    IReadOnlyList<string> MissingFiles,
    IReadOnlyList<string> SearchDirectories)
{
    public bool IsReady => !string.IsNullOrWhiteSpace(Directory) && MissingFiles.Count == 0;

    public string DescribeFailure()
    {
        // An empty MissingFiles list gets a message saying the two files must share a folder,
        // instead of naming files.
        var missing = MissingFiles.Count == 0
            ? $"{OpenH264NativeLibrary.OpenH264DllName} и {OpenH264NativeLibrary.H264SharpNativeDllName} должны находиться в одной папке"
            : string.Join(", ", MissingFiles);
        var searchedAt = SearchDirectories.Count == 0
            ? "<нет доступных каталогов>"
            : string.Join("; ", SearchDirectories);
        return $"Не найдены native-библиотеки H.264: {missing}. Проверены: {searchedAt}.";
    }
}

internal static class OpenH264NativeLibrary
{
    /// <summary>
    /// GetSearchDirectories and ResolveLaunchNativeDirectory read this variable as their first
    /// choice, and BuildChildLaunchEnvironment writes it for child processes.
    /// </summary>
    internal const string NativeDirEnvVar = "ZENROTEC_H264_NATIVE_DIR";

    private static readonly Lock PrepareLock = new();
    /// <summary>
    /// Stays 0 until EnsurePrepared has loaded H264SharpNative, then becomes 1 and is never reset,
    /// so preparation succeeds at most once per process.
    /// </summary>
    private static int _prepared;

    /// <summary>
    /// Windows only; EnsurePrepared calls it before loading H264SharpNative so that the library's
    /// native dependencies can also be found in that folder.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string? lpPathName);

    /// <summary>
    /// The name depends on OS and bitness: a 64-bit Linux process looks for the linux64 .so, and a
    /// 32-bit Windows process looks for the win32 DLL.
    /// </summary>
    public static string OpenH264DllName
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return Environment.Is64BitProcess
                    ? "libopenh264-2.4.1-linux64.7.so"
                    : "libopenh264-2.4.1-linux32.7.so";
            }

            return Environment.Is64BitProcess
                ? "openh264-2.4.1-win64.dll"
                : "openh264-2.4.1-win32.dll";
        }
    }

    public static string H264SharpNativeDllName
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return Environment.Is64BitProcess
                    ? "H264SharpNative-linux64.so"
                    : "H264SharpNative-linux32.so";
            }

            return Environment.Is64BitProcess
                ? "H264SharpNative-win64.dll"
                : "H264SharpNative-win32.dll";
        }
    }

    /// <summary>
    /// The returned path comes from scanning GetSearchDirectories for this one file, without
    /// requiring the H264SharpNative file beside it.
    /// </summary>
    public static string ResolveOpenH264DllPath()
    {
        EnsurePrepared();
        return ResolveExistingFile(OpenH264DllName)
            ?? throw new FileNotFoundException($"Не найден {OpenH264DllName}.", OpenH264DllName);
    }

    /// <summary>
    /// Throws with the scan's description before anything is loaded. On success it passes the found
    /// directory to EnsurePrepared, so no second scan is made.
    /// </summary>
    public static void EnsureNativeLibrariesPresent()
    {
        var status = InspectNativeLibraries();
        if (!status.IsReady)
        {
            throw new FileNotFoundException(status.DescribeFailure());
        }

        EnsurePrepared(status.Directory);
    }

    internal static OpenH264NativeLibraryStatus InspectNativeLibraries(
        IEnumerable<string>? searchDirectories = null)
    {
        // Drops blank entries, makes paths absolute, removes folders that don't exist and
        // collapses duplicates case-insensitively.
        var directories = (searchDirectories ?? GetSearchDirectories())
            .Where(dir => !string.IsNullOrWhiteSpace(dir))
            .Select(dir => Path.GetFullPath(dir!))
            .Where(Directory.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // The first directory holding both files wins, and later directories are not checked.
        foreach (var directory in directories)
        {
            if (GetMissingFiles(directory).Length == 0)
            {
                return new OpenH264NativeLibraryStatus(directory, Array.Empty<string>(), directories);
            }
        }

        // Fallback report: a file is listed as missing only when no directory has it at all.
        var hasOpenH264 = directories.Any(dir => File.Exists(Path.Combine(dir, OpenH264DllName)));
        var hasH264Sharp = directories.Any(dir => File.Exists(Path.Combine(dir, H264SharpNativeDllName)));
        var missing = new List<string>(2);
        if (!hasOpenH264)
        {
            missing.Add(OpenH264DllName);
        }
        if (!hasH264Sharp)
        {
            missing.Add(H264SharpNativeDllName);
        }

        // Reaching here means both files exist but never in the same folder, so both are named as
        // missing.
        if (missing.Count == 0)
        {
            missing.Add(OpenH264DllName);
            missing.Add(H264SharpNativeDllName);
        }

        return new OpenH264NativeLibraryStatus(null, missing, directories);
    }

    /// <summary>
    /// Entries from additional are copied first into a case-insensitive dictionary. A
    /// caller-supplied ZENROTEC_H264_NATIVE_DIR in any casing is therefore kept rather than
    /// overwritten. When nothing resolves, the variable is left out.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildChildLaunchEnvironment(
        string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? additional = null)
    {
        var environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (additional is not null)
        {
            foreach (var (key, value) in additional)
            {
                environment[key] = value;
            }
        }

        if (!environment.ContainsKey(NativeDirEnvVar))
        {
            var nativeDir = ResolveLaunchNativeDirectory(workingDirectory);
            if (!string.IsNullOrWhiteSpace(nativeDir))
            {
                environment[NativeDirEnvVar] = nativeDir;
            }
        }

        return environment;
    }

    /// <summary>
    /// Priority order: an existing directory named by this process's own environment variable, then
    /// a complete folder near the working directory, then a full scan.
    /// </summary>
    private static string? ResolveLaunchNativeDirectory(string? workingDirectory)
    {
        if (TryNormalizeExistingDirectory(Environment.GetEnvironmentVariable(NativeDirEnvVar), out var explicitDir))
        {
            return explicitDir;
        }

        var nearDir = ResolveExistingDirectoryNear(workingDirectory);
        if (!string.IsNullOrWhiteSpace(nearDir))
        {
            return nearDir;
        }

        return ResolveExistingDirectory();
    }

    /// <summary>
    /// Tries the working directory, its native\h264, runtimes\win-x64\native and H264Native
    /// subfolders, then a sibling H264Native folder, and returns the first that holds both files.
    /// For D:\app\bin the last candidate is D:\app\H264Native. Returns null for a blank, malformed
    /// or missing working directory.
    /// </summary>
    private static string? ResolveExistingDirectoryNear(string? workingDirectory)
    {
        if (string.IsNullOrWhiteSpace(workingDirectory))
        {
            return null;
        }

        string basePath;
        try
        {
            basePath = Path.GetFullPath(workingDirectory);
        }
        catch
        {
            return null;
        }

        if (!Directory.Exists(basePath))
        {
            return null;
        }

        var candidates = new[]
        {
            basePath,
            Path.Combine(basePath, "native", "h264"),
            Path.Combine(basePath, "runtimes", "win-x64", "native"),
            Path.Combine(basePath, "H264Native"),
            Path.Combine(Path.GetDirectoryName(basePath) ?? basePath, "H264Native"),
        };

        foreach (var candidate in candidates)
        {
            if (!Directory.Exists(candidate))
            {
                continue;
            }

            if (File.Exists(Path.Combine(candidate, OpenH264DllName))
                && File.Exists(Path.Combine(candidate, H264SharpNativeDllName)))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// An exception from GetFullPath on a malformed path is treated the same as a missing
    /// directory.
    /// </summary>
    private static bool TryNormalizeExistingDirectory(string? path, out string? fullPath)
    {
        fullPath = null;
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            fullPath = Path.GetFullPath(path);
            return Directory.Exists(fullPath);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Receives either a directory already checked by EnsureNativeLibrariesPresent or null, in
    /// which case it scans again.
    /// </summary>
    private static void EnsurePrepared(string? resolvedDirectory = null)
    {
        // This read is a lock-free fast path. The second check under the lock stops two threads
        // that both saw 0 from loading twice.
        if (Volatile.Read(ref _prepared) == 1)
        {
            return;
        }

        using var scope = PrepareLock.EnterScope();
        if (_prepared == 1)
        {
            return;
        }

        var searchPath = resolvedDirectory ?? InspectNativeLibraries().Directory;
        // When no complete directory exists, nothing is loaded and _prepared stays 0, so the next
        // call scans again.
        if (string.IsNullOrWhiteSpace(searchPath))
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            SetDllDirectory(searchPath);
        }

        // If this load throws, _prepared is not set and a later call retries.
        NativeLibrary.Load(Path.Combine(searchPath, H264SharpNativeDllName));
        // Written only after a successful load, so callers taking the fast path never skip an
        // unfinished preparation.
        Volatile.Write(ref _prepared, 1);
    }

    private static string? ResolveExistingDirectory()
    {
        var status = InspectNativeLibraries();
        return status.Directory;
    }

    private static string? ResolveExistingFile(string fileName)
    {
        foreach (var directory in GetSearchDirectories())
        {
            var candidate = Path.Combine(directory, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private static string[] GetMissingFiles(string directory)
    {
        var missing = new List<string>(2);
        if (!File.Exists(Path.Combine(directory, OpenH264DllName)))
        {
            missing.Add(OpenH264DllName);
        }
        if (!File.Exists(Path.Combine(directory, H264SharpNativeDllName)))
        {
            missing.Add(H264SharpNativeDllName);
        }

        return missing.ToArray();
    }

    /// <summary>
    /// TryAdd keeps only existing directories, stored as full paths, and swallows errors from
    /// malformed paths, so one bad candidate never stops the search. Candidates are added in this
    /// order: override, viewer extractions, base directory and its native subfolders, current
    /// directory, executable folder, assembly folder.
    /// </summary>
    private static IEnumerable<string> GetSearchDirectories()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void TryAdd(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var fullPath = Path.GetFullPath(path!);
                if (Directory.Exists(fullPath))
                {
                    seen.Add(fullPath);
                }
            }
            catch
            {
            }
        }

        var explicitDir = Environment.GetEnvironmentVariable(NativeDirEnvVar);
        TryAdd(explicitDir);

        foreach (var embeddedDir in GetViewerEmbeddedH264Directories())
        {
            TryAdd(embeddedDir);
        }

        TryAdd(AppContext.BaseDirectory);
        TryAdd(Path.Combine(AppContext.BaseDirectory, "native", "h264"));
        TryAdd(Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "native"));
        TryAdd(Path.Combine(AppContext.BaseDirectory, "runtimes", "linux-x64", "native"));
        TryAdd(Environment.CurrentDirectory);

        try
        {
            TryAdd(Path.GetDirectoryName(Environment.ProcessPath));
        }
        catch
        {
        }

        try
        {
            TryAdd(Path.GetDirectoryName(typeof(OpenH264NativeLibrary).Assembly.Location));
        }
        catch
        {
        }

        return seen;
    }

    private static IEnumerable<string> GetViewerEmbeddedH264Directories()
    {
        // Viewer extractions live under <viewer root>\{versionSignature}\embedded\H264Native;
        // the newest extraction is tried first.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Lazily yields extraction folders. The seen set suppresses a folder reached through two
        // roots.
        foreach (var viewerRoot in GetViewerRootCandidates())
        {
            if (!Directory.Exists(viewerRoot))
            {
                continue;
            }

            // Subfolders are sorted by creation time, newest first.
            foreach (var signatureDir in Directory.GetDirectories(viewerRoot).OrderByDescending(Directory.GetCreationTimeUtc))
            {
                var candidate = Path.Combine(signatureDir, "embedded", "H264Native");
                if (Directory.Exists(candidate) && seen.Add(candidate))
                {
                    yield return candidate;
                }
            }
        }
    }

    /// <summary>
    /// The first root is the current user's LocalAppData. The second pass walks the Users folder on
    /// the system drive, which defaults to C: when SystemDrive is unset.
    /// </summary>
    private static IEnumerable<string> GetViewerRootCandidates()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(local, "ZenroTec", "Viewer");

        // Also look in the current user's profile under the users directory, since an elevated agent may run under a different LocalAppData.
        var drive = Environment.GetEnvironmentVariable("SystemDrive");
        if (string.IsNullOrWhiteSpace(drive))
        {
            drive = "C:";
        }

        var usersDir = Path.Combine(drive, "Users");

        if (!Directory.Exists(usersDir))
        {
            yield break;
        }

        var ownProfileName = Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // Only the folder whose name matches the current profile's folder name, compared
        // case-insensitively, is yielded. Nothing is yielded when that profile name is empty.
        foreach (var userDir in Directory.EnumerateDirectories(usersDir))
        {
            if (string.IsNullOrEmpty(ownProfileName)
                || !string.Equals(Path.GetFileName(userDir), ownProfileName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            yield return Path.Combine(userDir, "AppData", "Local", "ZenroTec", "Viewer");
        }
    }
}
