/*
 * Copies resources embedded in the viewer assembly into a per-version folder under local app data:
 * native H.264 libraries, an agent capture runtime unpacked from a zip, and an update installer
 * executable. Each public Ensure method takes one shared lock, runs its core step, then starts a
 * cleanup of viewer artifacts that runs once per process. The capture runtime can instead be
 * mirrored from a developer folder named by an environment variable. A cached runtime is replaced
 * when a refresh is forced, when its layout is rejected, when its stamp differs from the stamp in
 * the embedded zip, or, if the zip has no stamp, when it is older than the viewer executable. Once
 * the runtime is settled, the native libraries are copied into three folders beside it.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace ZenroTec.Viewer;

internal static class ViewerEmbeddedRuntimeCache
{
    private const string AgentCaptureZipResourceName = "AgentCaptureRuntime.zip";
    private const string AgentCaptureStampFileName = "AgentCaptureRuntime.stamp";
    private const string UpdateInstallerResourceName = "ZenroTec.UpdateInstaller.exe";
    private const string AgentCaptureExecutableName = "ZenroTec.Agent.Capture.exe";
    private const string EmbeddedFolderName = "embedded";
    private const string AgentCaptureFolderName = "AgentCaptureRuntime";
    private const string OpenH264EmbeddedResourceName = "openh264-2.4.1-win64.dll";
    private const string H264SharpNativeEmbeddedResourceName = "H264SharpNative-win64.dll";

    /// <summary>
    /// Runtime companions of the codec libraries. A missing one is skipped when no resource of that
    /// name is embedded, unlike the two codec files, whose absence throws.
    /// </summary>
    private static readonly string[] H264NativeCrtResourceNames = ["MSVCP140.dll", "VCRUNTIME140.dll", "VCRUNTIME140_1.dll", "CONCRT140.dll"];
    /// <summary>
    /// One lock around every public Ensure method, so concurrent callers never extract or copy into
    /// the same folders at once; it also guards the cleanup flag.
    /// </summary>
    private static readonly Lock Sync = new();
    /// <summary>
    /// Set by the first Ensure call that reaches cleanup; only the test hook clears it again.
    /// </summary>
    private static bool _embeddedCleanupDone;

    public static string EmbeddedRootDirectory => Path.Combine(VersionRootDirectory, EmbeddedFolderName);
    public static string AgentCaptureDirectory => Path.Combine(EmbeddedRootDirectory, AgentCaptureFolderName);
    public static string UpdateInstallerPath => Path.Combine(EmbeddedRootDirectory, UpdateInstallerResourceName);
    public static string AgentCaptureExecutablePath => Path.Combine(AgentCaptureDirectory, AgentCaptureExecutableName);
    public static string H264NativeDirectory => Path.Combine(EmbeddedRootDirectory, "H264Native");

    internal static string CurrentVersionRootDirectory => VersionRootDirectory;

    private static string VersionRootDirectory
    {
        get
        {
            // When set, this path is used as the version root itself, with no version subfolder,
            // so every viewer version shares it.
            var devOverride = Environment.GetEnvironmentVariable("ZENROTEC_EMBEDDED_ROOT");
            if (!string.IsNullOrWhiteSpace(devOverride))
            {
                return Path.GetFullPath(devOverride);
            }

            var version = ZenroTec.Update.ApplicationVersionProvider.GetCurrentVersion<App>();
            // The environment value is trimmed and wins; the special-folder lookup is used only
            // when it is unset or blank.
            var baseRoot = Environment.GetEnvironmentVariable("LOCALAPPDATA")?.Trim();
            if (string.IsNullOrWhiteSpace(baseRoot))
            {
                baseRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }

            // Version "1.2.3" gives ...\ZenroTec\Viewer\1.2.3, so each version gets its own cache.
            return Path.GetFullPath(Path.Combine(baseRoot, "ZenroTec", "Viewer", SanitizePathSegment(version)));
        }
    }

    /// <summary>
    /// All three steps run under a single lock hold. Cleanup comes last, so an exception in any
    /// step skips it and leaves the flag unset for a later call.
    /// </summary>
    public static void EnsureAll()
    {
        lock (Sync)
        {
            EnsureH264NativeCore();
            EnsureAgentCaptureRuntimeCore();
            EnsureUpdateInstallerCore();
            TryCleanupEmbeddedVersionDirectoriesOnce();
        }
    }

    public static void EnsureH264Native()
    {
        lock (Sync)
        {
            EnsureH264NativeCore();
            TryCleanupEmbeddedVersionDirectoriesOnce();
        }
    }

    public static void EnsureAgentCaptureRuntime()
    {
        lock (Sync)
        {
            EnsureAgentCaptureRuntimeCore();
            TryCleanupEmbeddedVersionDirectoriesOnce();
        }
    }

    public static void EnsureUpdateInstaller()
    {
        lock (Sync)
        {
            EnsureUpdateInstallerCore();
            TryCleanupEmbeddedVersionDirectoriesOnce();
        }
    }

    /// <summary>
    /// Only checks that the executable exists; stamp, age and layout are judged separately by the
    /// refresh logic.
    /// </summary>
    public static bool IsAgentCaptureReady() => File.Exists(AgentCaptureExecutablePath);

    public static bool IsUpdateInstallerReady() => File.Exists(UpdateInstallerPath);

    private static void EnsureH264NativeCore()
    {
        // The folder must exist before the dev copy or the temporary-file write can target it.
        Directory.CreateDirectory(H264NativeDirectory);
        // Both codec libraries are required: if they are not cached, not in any dev location and
        // not embedded, extraction throws.
        EnsureH264NativeFile(OpenH264EmbeddedResourceName);
        EnsureH264NativeFile(H264SharpNativeEmbeddedResourceName);
        foreach (var crtFileName in H264NativeCrtResourceNames)
        {
            TryEnsureH264NativeFile(crtFileName);
        }
    }

    private static void EnsureH264NativeFile(string fileName)
    {
        var destinationPath = Path.Combine(H264NativeDirectory, fileName);
        if (File.Exists(destinationPath))
        {
            return;
        }

        // A copy from a dev location takes priority over the embedded resource.
        if (TryCopyDevH264NativeFile(fileName, destinationPath))
        {
            return;
        }

        ExtractEmbeddedFile(fileName, destinationPath);
    }

    private static void TryEnsureH264NativeFile(string fileName)
    {
        var destinationPath = Path.Combine(H264NativeDirectory, fileName);
        if (File.Exists(destinationPath) || TryCopyDevH264NativeFile(fileName, destinationPath))
        {
            return;
        }

        // This probe lets a missing resource end quietly; extraction then opens its own stream for
        // the copy.
        using var stream = OpenEmbeddedResource(fileName);
        if (stream is null)
        {
            return;
        }

        ExtractEmbeddedFile(fileName, destinationPath);
    }

    private static bool TryCopyDevH264NativeFile(string fileName, string destinationPath)
    {
        foreach (var source in GetDevH264NativeSourcePaths(fileName))
        {
            if (!File.Exists(source))
            {
                continue;
            }

            // The first source that exists wins and overwrites; the later candidates are not
            // checked.
            File.Copy(source, destinationPath, overwrite: true);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Candidates are tried in this order: the package cache, the application folder, then the
    /// capture runtime folder. Because the capture folder is last, libraries synced there earlier
    /// can refill an emptied H264Native cache.
    /// </summary>
    private static IEnumerable<string> GetDevH264NativeSourcePaths(string fileName)
    {
        // NUGET_PACKAGES overrides the default package cache under the user profile.
        var nugetPackages = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
        if (string.IsNullOrWhiteSpace(nugetPackages))
        {
            nugetPackages = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".nuget",
                "packages");
        }

        yield return Path.Combine(nugetPackages, "h264sharp", "1.6.0", "runtimes", "win-x64", "native", fileName);
        yield return Path.Combine(AppContext.BaseDirectory, fileName);
        yield return Path.Combine(AgentCaptureDirectory, fileName);
    }

    /// <summary>
    /// Decision order: a dev mirror, then a still-valid cache, then the embedded zip. If the zip is
    /// not embedded, the method returns without error and IsAgentCaptureReady reports what is
    /// there.
    /// </summary>
    private static void EnsureAgentCaptureRuntimeCore()
    {
        if (TryRefreshDevAgentCaptureDirectory())
        {
            SyncH264NativeToAgentCaptureRuntime();
            return;
        }

        if (IsAgentCaptureReady() && !ShouldRefreshCachedAgentCapture())
        {
            SyncH264NativeToAgentCaptureRuntime();
            return;
        }

        if (OpenEmbeddedResource(AgentCaptureZipResourceName) is null)
        {
            return;
        }

        // Extraction replaces the whole folder, which wipes previously synced native files, so the
        // sync has to follow it.
        ExtractEmbeddedZip(AgentCaptureZipResourceName, AgentCaptureDirectory);
        SyncH264NativeToAgentCaptureRuntime();
    }

    /// <summary>
    /// Дублирует нативные OpenH264/H264Sharp рядом с Agent.Capture.exe.
    /// </summary>
    private static void SyncH264NativeToAgentCaptureRuntime()
    {
        // No capture folder means there is nothing to sync into, for example when the zip is not
        // embedded.
        if (!Directory.Exists(AgentCaptureDirectory))
        {
            return;
        }

        // Refreshes the native cache first, so the enumeration below finds the libraries.
        EnsureH264NativeCore();
        var targets = new[]
        {
            AgentCaptureDirectory,
            Path.Combine(AgentCaptureDirectory, "native", "h264"),
            Path.Combine(AgentCaptureDirectory, "runtimes", "win-x64", "native")
        };

        foreach (var source in Directory.EnumerateFiles(H264NativeDirectory))
        {
            var fileName = Path.GetFileName(source);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                continue;
            }

            foreach (var targetDir in targets)
            {
                Directory.CreateDirectory(targetDir);
                var destination = Path.Combine(targetDir, fileName);
                // Copies only when the target is missing or has an older UTC write time than the
                // cache file; equal times are left alone.
                if (!File.Exists(destination) || File.GetLastWriteTimeUtc(destination) < File.GetLastWriteTimeUtc(source))
                {
                    File.Copy(source, destination, overwrite: true);
                }
            }
        }
    }

    /// <summary>
    /// Checks run from cheapest to most specific. A non-blank stamp inside the embedded zip settles
    /// the answer, and write times are compared only when there is no such stamp.
    /// </summary>
    private static bool ShouldRefreshCachedAgentCapture()
    {
        if (!IsAgentCaptureReady())
        {
            return true;
        }

        if (ShouldForceEmbeddedRefresh())
        {
            return true;
        }

        if (IsCachedAgentCaptureLayoutInvalid(AgentCaptureDirectory))
        {
            return true;
        }

        var embeddedStamp = ReadEmbeddedAgentCaptureStamp();
        if (!string.IsNullOrWhiteSpace(embeddedStamp))
        {
            return IsCachedAgentCaptureStampStale(embeddedStamp, ReadCachedAgentCaptureStamp());
        }

        var viewerPath = GetViewerExecutablePath();
        if (string.IsNullOrWhiteSpace(viewerPath))
        {
            // Without a viewer path the cache cannot be dated, so it is treated as stale.
            return true;
        }

        return IsCachedAgentCaptureStale(
            File.GetLastWriteTimeUtc(viewerPath),
            File.GetLastWriteTimeUtc(AgentCaptureExecutablePath));
    }

    /// <summary>
    /// One second of tolerance. With the viewer written at 12:00:10, a cache written at 12:00:09.5
    /// is kept (not before 12:00:09), while one written at 12:00:08 is stale.
    /// </summary>
    internal static bool IsCachedAgentCaptureStale(DateTime viewerWriteTimeUtc, DateTime cachedCaptureWriteTimeUtc)
        => cachedCaptureWriteTimeUtc < viewerWriteTimeUtc.AddSeconds(-1);

    /// <summary>
    /// The comparison ignores case. A null cached stamp against a non-blank embedded stamp is
    /// stale, and a blank embedded stamp is never stale.
    /// </summary>
    internal static bool IsCachedAgentCaptureStampStale(string embeddedStamp, string? cachedStamp)
        => !string.IsNullOrWhiteSpace(embeddedStamp)
           && !string.Equals(embeddedStamp, cachedStamp, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike the check in ShouldRefreshCachedAgentCapture, this returns false when the executable
    /// or the viewer path is missing, so neither case forces a dev copy on its own.
    /// </summary>
    private static bool IsViewerNewerThanCachedCapture()
    {
        if (!IsAgentCaptureReady())
        {
            return false;
        }

        var viewerPath = GetViewerExecutablePath();
        if (string.IsNullOrWhiteSpace(viewerPath))
        {
            return false;
        }

        return IsCachedAgentCaptureStale(
            File.GetLastWriteTimeUtc(viewerPath),
            File.GetLastWriteTimeUtc(AgentCaptureExecutablePath));
    }

    /// <summary>
    /// Старые кэши с <c>PublishSelfContained</c> содержат <c>coreclr.dll</c> / PDB в корне v*\embedded\AgentCaptureRuntime.
    /// </summary>
    internal static bool IsCachedAgentCaptureLayoutInvalid(string captureDirectory)
    {
        // A missing folder counts as a valid layout; callers detect absence through the executable
        // check.
        if (!Directory.Exists(captureDirectory))
        {
            return false;
        }

        if (File.Exists(Path.Combine(captureDirectory, "coreclr.dll"))
            || File.Exists(Path.Combine(captureDirectory, "hostfxr.dll")))
        {
            return true;
        }

        // Any .pdb file at any depth marks the cache as invalid.
        return Directory.EnumerateFiles(captureDirectory, "*.pdb", SearchOption.AllDirectories).Any();
    }

    private static string? GetViewerExecutablePath()
    {
        // The process path is preferred. The assembly location is only a fallback, and null means
        // neither path points to an existing file.
        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
        {
            return Path.GetFullPath(processPath);
        }

        var assemblyPath = Assembly.GetExecutingAssembly().Location;
        return string.IsNullOrWhiteSpace(assemblyPath) || !File.Exists(assemblyPath)
            ? null
            : Path.GetFullPath(assemblyPath);
    }

    /// <summary>
    /// Only the exact value "1" counts; "true" or " 1" do not.
    /// </summary>
    private static bool ShouldForceEmbeddedRefresh()
        => string.Equals(
            Environment.GetEnvironmentVariable("ZENROTEC_FORCE_EMBEDDED_REFRESH"),
            "1",
            StringComparison.Ordinal);

    private static void EnsureUpdateInstallerCore()
    {
        // Only presence is checked, so an existing installer file is kept as it is.
        if (IsUpdateInstallerReady())
        {
            return;
        }

        Directory.CreateDirectory(EmbeddedRootDirectory);
        ExtractEmbeddedFile(UpdateInstallerResourceName, UpdateInstallerPath);
    }

    /// <summary>
    /// Returns true only when it copied and the executable now exists; false sends the caller on to
    /// the cached and embedded checks.
    /// </summary>
    private static bool TryRefreshDevAgentCaptureDirectory()
    {
        if (!IsDevAgentCaptureRefreshEnabled())
        {
            return false;
        }

        string? sourceDirectory = null;
        var sourceTimestamp = DateTime.MinValue;
        // Picks the candidate with the newest executable. Because the comparison is strictly
        // greater, the earlier candidate wins a tie.
        foreach (var candidate in GetDevAgentCaptureDirectories())
        {
            var candidateExe = Path.Combine(candidate, AgentCaptureExecutableName);
            if (!File.Exists(candidateExe))
            {
                continue;
            }

            var timestamp = File.GetLastWriteTimeUtc(candidateExe);
            if (timestamp <= sourceTimestamp)
            {
                continue;
            }

            sourceTimestamp = timestamp;
            sourceDirectory = candidate;
        }

        if (sourceDirectory is null)
        {
            return false;
        }

        // Any one reason triggers a full mirror of the dev folder over the cache.
        var needsRefresh = !IsAgentCaptureReady()
                           || IsDevSourceNewer(sourceDirectory)
                           || ShouldForceEmbeddedRefresh()
                           || IsViewerNewerThanCachedCapture()
                           || IsCachedAgentCaptureLayoutInvalid(AgentCaptureDirectory);
        if (needsRefresh)
        {
            CopyDirectory(sourceDirectory, AgentCaptureDirectory);
        }

        // When nothing needed copying this returns false, and the caller's stamp and age checks
        // then decide whether the embedded zip replaces the folder.
        return needsRefresh && File.Exists(AgentCaptureExecutablePath);
    }

    private static bool IsDevAgentCaptureRefreshEnabled()
    {
        var refreshOverride = Environment.GetEnvironmentVariable("ZENROTEC_DEV_AGENT_CAPTURE_DIR");
        return !string.IsNullOrWhiteSpace(refreshOverride);
    }

    private static bool IsDevSourceNewer(string sourceDirectory)
    {
        var sourceExe = Path.Combine(sourceDirectory, AgentCaptureExecutableName);
        var cachedExe = AgentCaptureExecutablePath;
        if (!File.Exists(cachedExe))
        {
            return true;
        }

        return File.GetLastWriteTimeUtc(sourceExe) > File.GetLastWriteTimeUtc(cachedExe);
    }

    private static IEnumerable<string> GetDevAgentCaptureDirectories()
    {
        // The value is trimmed and resolved against the current directory, so a relative path
        // depends on where the process started.
        var refreshOverride = Environment.GetEnvironmentVariable("ZENROTEC_DEV_AGENT_CAPTURE_DIR")?.Trim();
        if (!string.IsNullOrWhiteSpace(refreshOverride))
        {
            yield return Path.GetFullPath(refreshOverride);
        }
    }

    private static void ExtractEmbeddedZip(string resourceName, string destinationDirectory)
    {
        using var resourceStream = OpenEmbeddedResource(resourceName);
        if (resourceStream is null)
        {
            throw new InvalidOperationException($"Embedded resource '{resourceName}' was not found.");
        }

        // A random 32-hex-digit suffix gives a sibling folder, so the final move stays within the
        // same parent folder.
        var tempDirectory = destinationDirectory + ".tmp." + Guid.NewGuid().ToString("N");
        if (Directory.Exists(tempDirectory))
        {
            Directory.Delete(tempDirectory, recursive: true);
        }

        try
        {
            Directory.CreateDirectory(tempDirectory);
            // The zip is unpacked fully before the old folder is deleted, so a bad archive leaves
            // the existing cache untouched.
            ZipFile.ExtractToDirectory(resourceStream, tempDirectory);

            if (Directory.Exists(destinationDirectory))
            {
                Directory.Delete(destinationDirectory, recursive: true);
            }

            Directory.Move(tempDirectory, destinationDirectory);
        }
        finally
        {
            // Removes the temporary folder only when something failed before the move; after a
            // successful move it no longer exists.
            if (Directory.Exists(tempDirectory))
            {
                Directory.Delete(tempDirectory, recursive: true);
            }
        }
    }

    private static void ExtractEmbeddedFile(string resourceName, string destinationPath)
    {
        using var resourceStream = OpenEmbeddedResource(resourceName);
        if (resourceStream is null)
        {
            throw new InvalidOperationException($"Embedded resource '{resourceName}' was not found.");
        }

        // Same pattern as the zip path: write to a unique temporary file, then swap it in under
        // the final name.
        var tempPath = destinationPath + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            // The inner using closes the handle before the move, which could not rename a file
            // that is still open.
            using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                resourceStream.CopyTo(fileStream);
            }

            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            File.Move(tempPath, destinationPath);
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private static Stream? OpenEmbeddedResource(string resourceName)
        => Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

    /// <summary>
    /// Reads the stamp directly from the embedded zip without extracting it; blank content is
    /// returned as null.
    /// </summary>
    private static string? ReadEmbeddedAgentCaptureStamp()
    {
        using var zipStream = OpenEmbeddedResource(AgentCaptureZipResourceName);
        if (zipStream is null)
        {
            return null;
        }

        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read, leaveOpen: false);
        var entry = archive.GetEntry(AgentCaptureStampFileName);
        if (entry is null)
        {
            return null;
        }

        using var entryStream = entry.Open();
        using var reader = new StreamReader(entryStream);
        var value = reader.ReadToEnd().Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// A stamp file that exists but is blank comes back as an empty string, which counts as stale
    /// against any non-blank embedded stamp.
    /// </summary>
    private static string? ReadCachedAgentCaptureStamp()
    {
        var stampPath = Path.Combine(AgentCaptureDirectory, AgentCaptureStampFileName);
        if (!File.Exists(stampPath))
        {
            return null;
        }

        return File.ReadAllText(stampPath).Trim();
    }

    /// <summary>
    /// Mirrors rather than merges, because the destination is deleted first. Paths are mapped by
    /// replacing the source prefix: with source C:\dev\cap, C:\dev\cap\x\a.dll becomes
    /// destination\x\a.dll.
    /// </summary>
    private static void CopyDirectory(string sourceDirectory, string destinationDirectory)
    {
        if (Directory.Exists(destinationDirectory))
        {
            Directory.Delete(destinationDirectory, recursive: true);
        }

        Directory.CreateDirectory(destinationDirectory);
        foreach (var directory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(directory.Replace(sourceDirectory, destinationDirectory, StringComparison.Ordinal));
        }

        foreach (var file in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var destinationPath = file.Replace(sourceDirectory, destinationDirectory, StringComparison.Ordinal);
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            File.Copy(file, destinationPath, overwrite: true);
        }
    }

    /// <summary>
    /// The flag is set before the call, so a cleanup that throws is not retried by later Ensure
    /// calls.
    /// </summary>
    private static void TryCleanupEmbeddedVersionDirectoriesOnce()
    {
        if (_embeddedCleanupDone)
        {
            return;
        }

        _embeddedCleanupDone = true;
        ZenroTec.Update.ClientArtifactCleanup.CleanupViewerEmbeddedArtifacts(VersionRootDirectory);
    }

    /// <summary>
    /// Lets tests run the once-per-process cleanup again.
    /// </summary>
    internal static void ResetEmbeddedCleanupStateForTests()
    {
        _embeddedCleanupDone = false;
    }

    /// <summary>
    /// Replaces each character that is not allowed in a file name with an underscore and trims the
    /// ends: "1/2 " becomes "1_2", and a blank version becomes "unknown".
    /// </summary>
    private static string SanitizePathSegment(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var chars = value.Trim().ToCharArray();
        for (var i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }

        var sanitized = new string(chars).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? "unknown" : sanitized;
    }
}
