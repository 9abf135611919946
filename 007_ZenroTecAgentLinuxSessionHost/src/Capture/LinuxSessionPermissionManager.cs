using System.Text;
using System.Text.Json;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// The relay session's permission switches, kept in its permissions.json so the panel and the
/// capture pump (and a restarted capture) see one state. Reads are cached for 250 ms; every write
/// goes through the file under its lock.
/// </summary>
internal sealed class LinuxSessionPermissionManager
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(250);
    private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private readonly string _relaySessionId;
    private readonly object _sync = new();
    private SessionPermissionsSnapshot _snapshot;
    private long _nextRefreshAt;

    internal LinuxSessionPermissionManager(string relaySessionId)
    {
        _relaySessionId = relaySessionId;
        // An unreadable or malformed file leaves the initial flags.
        try { _snapshot = WithLock(Load); }
        catch { _snapshot = SessionPermissionsSnapshot.CreateInitial(); }
        _nextRefreshAt = Environment.TickCount64 + (long)RefreshInterval.TotalMilliseconds;
    }

    /// <summary>A copy, refreshed from the file when the cache is older than 250 ms.</summary>
    internal SessionPermissionsSnapshot Snapshot
    {
        get
        {
            lock (_sync)
            {
                if (Environment.TickCount64 >= _nextRefreshAt)
                {
                    try { _snapshot = WithLock(Load); }
                    catch { }
                    _nextRefreshAt = Environment.TickCount64 + (long)RefreshInterval.TotalMilliseconds;
                }
                return Clone(_snapshot);
            }
        }
    }

    /// <summary>
    /// Read-modify-write under the file lock, so a toggle from another process is not lost.
    /// Throws when the file cannot be written.
    /// </summary>
    internal void SetEnabled(string permissionId, bool enabled)
    {
        lock (_sync)
        {
            _snapshot = WithLock(() =>
            {
                var current = Load();
                if (current.IsEnabled(permissionId) == enabled) return current;
                current.SetEnabled(permissionId, enabled);
                current.UpdatedUtc = DateTimeOffset.UtcNow;
                Save(current);
                return current;
            });
            _nextRefreshAt = Environment.TickCount64 + (long)RefreshInterval.TotalMilliseconds;
        }
    }

    private SessionPermissionsSnapshot Load()
    {
        var path = SessionPermissionsPaths.BuildPermissionsFilePath(_relaySessionId);
        if (!File.Exists(path)) return SessionPermissionsSnapshot.CreateInitial();
        var snapshot = JsonSerializer.Deserialize<SessionPermissionsSnapshot>(File.ReadAllText(path, Encoding.UTF8), ProtocolJson.Options)
            ?? throw new InvalidDataException("Session permissions are empty.");
        snapshot.EnsureAllPermissionsPresent();
        return snapshot;
    }

    private void Save(SessionPermissionsSnapshot snapshot)
    {
        var directory = SessionPermissionsPaths.BuildSessionDirectory(_relaySessionId);
        var temp = Path.Combine(directory, $"permissions.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, ProtocolJson.Options), new UTF8Encoding(false));
            // The rename replaces the file in one step, so readers never see half of it.
            File.Move(temp, SessionPermissionsPaths.BuildPermissionsFilePath(_relaySessionId), overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    private T WithLock<T>(Func<T> action)
    {
        var directory = SessionPermissionsPaths.BuildSessionDirectory(_relaySessionId);
        Directory.CreateDirectory(directory, PrivateDirectory);
        var lockPath = Path.Combine(directory, "permissions.lock");
        // About one second of retries before the IOException reaches the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var _ = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return action();
            }
            catch (IOException) when (attempt < 40)
            {
                Thread.Sleep(25);
            }
        }
    }

    private static SessionPermissionsSnapshot Clone(SessionPermissionsSnapshot source) => new()
    {
        Permissions = new Dictionary<string, bool>(source.Permissions, StringComparer.Ordinal),
        OperatorName = source.OperatorName,
        OperatorMachine = source.OperatorMachine,
        SessionStartedUtc = source.SessionStartedUtc,
        UpdatedUtc = source.UpdatedUtc,
        SessionEnded = source.SessionEnded,
    };
}
