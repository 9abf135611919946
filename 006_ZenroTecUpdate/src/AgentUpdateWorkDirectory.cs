/*
 * Creates a uniquely named per-run work directory under the temp root, records in it which process
 * created it and when, and lets artifact cleanup decide whether such a directory must be kept.
 * CreateWorkDirectory must run before WriteOwner, which writes into the directory. ShouldRetain is
 * the predicate that ClientArtifactCleanup.CleanupAgentArtifacts hands to its temp-directory
 * sweep. It keeps a directory that is explicitly protected or whose owner record is under 24 hours
 * old. It also keeps one whose owning process is still running, or, without a readable owner
 * record, one created or written within 24 hours.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ZenroTec.Update;

/// <summary>
/// Работает каталогами <c>zenrotec-update-{product}-*</c> в TEMP: владелец процесса, ownership-файл и retention.
/// </summary>
public static class AgentUpdateWorkDirectory
{
    public const string OwnerFileName = "owner.json";

    /// <summary>
    /// One grace period serves both the owner-record age check and the file-time fallback in
    /// ShouldRetain.
    /// </summary>
    public static readonly TimeSpan MinRetentionAge = TimeSpan.FromHours(24);

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string CreateWorkDirectory(UpdateClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var root = ClientArtifactCleanup.ResolveTempDirectory();
        // The N format gives 32 hex digits without hyphens, so concurrent runs of one product get
        // separate directories; the product part of the name is what the agent cleanup prefix
        // matches.
        var directory = Path.Combine(root, $"zenrotec-update-{options.Product}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        return directory;
    }

    public static void WriteOwner(string workDirectory, UpdateClientOptions options, string packagePath)
    {
        var owner = new AgentUpdateWorkDirectoryOwner
        {
            ProcessId = Environment.ProcessId,
            CreatedUtc = DateTime.UtcNow,
            Product = options.Product,
            PackagePath = packagePath
        };
        var ownerPath = Path.Combine(workDirectory, OwnerFileName);
        // Any earlier owner file is overwritten; default property names are written, which is what
        // the default-options deserialization in TryReadOwner reads back.
        File.WriteAllText(ownerPath, JsonSerializer.Serialize(owner, JsonOptions));
    }

    public static bool ShouldRetain(string directory, IEnumerable<string>? additionalProtectedPaths = null)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }

        var fullDirectory = Path.GetFullPath(directory);
        if (IsProtectedPath(fullDirectory, additionalProtectedPaths))
        {
            return true;
        }

        var owner = TryReadOwner(directory);
        if (owner is null)
        {
            return IsYoungDirectory(directory, MinRetentionAge);
        }

        // Example: an owner written 2 hours ago is kept even if its process has exited; one
        // written 30 hours ago is kept only while that process id is running. A CreatedUtc in the
        // future gives a negative age and also keeps the directory.
        if (DateTime.UtcNow - owner.CreatedUtc < MinRetentionAge)
        {
            return true;
        }

        return IsProcessAlive(owner.ProcessId);
    }

    public static AgentUpdateWorkDirectoryOwner? TryReadOwner(string workDirectory)
    {
        var ownerPath = Path.Combine(workDirectory, OwnerFileName);
        if (!File.Exists(ownerPath))
        {
            return null;
        }

        try
        {
            // A file holding only the JSON literal null also yields null, so it is handled like a
            // missing or corrupt owner file.
            return JsonSerializer.Deserialize<AgentUpdateWorkDirectoryOwner?>(File.ReadAllText(ownerPath));
        }
        catch
        {
            return null;
        }
    }

    private static bool IsProtectedPath(string fullDirectory, IEnumerable<string>? additionalProtectedPaths)
    {
        if (additionalProtectedPaths is null)
        {
            return false;
        }

        foreach (var protectedPath in additionalProtectedPaths)
        {
            if (string.IsNullOrWhiteSpace(protectedPath))
            {
                continue;
            }

            var fullProtected = Path.GetFullPath(protectedPath);
            if (string.Equals(fullProtected, fullDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsYoungDirectory(string directory, TimeSpan minAge)
    {
        try
        {
            var directoryInfo = new DirectoryInfo(directory);
            // The later of creation and last-write time is used, so a directory that was recently
            // written counts as young even if created long ago.
            var newest = directoryInfo.CreationTimeUtc > directoryInfo.LastWriteTimeUtc
                ? directoryInfo.CreationTimeUtc
                : directoryInfo.LastWriteTimeUtc;
            return DateTime.UtcNow - newest < minAge;
        }
        catch
        {
            // If the times cannot be read, the directory is kept rather than risking removal of
            // one in use.
            return true;
        }
    }

    private static bool IsProcessAlive(int processId)
    {
        // A missing ProcessId field deserializes to 0, which lands here and counts as not running.
        if (processId <= 0)
        {
            return false;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            // GetProcessById throws when no process has that id; the catch turns that into false.
            return !process.HasExited;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>
/// Shape of owner.json; the string properties default to empty so a file lacking those fields still
/// deserializes.
/// </summary>
public sealed class AgentUpdateWorkDirectoryOwner
{
    public int ProcessId { get; set; }

    public DateTime CreatedUtc { get; set; }

    public string Product { get; set; } = "";

    public string PackagePath { get; set; } = "";
}
