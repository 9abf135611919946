using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// The relay session's permission switches. Every manager of one session in this process shares
/// one state (the panel's and the capture pump's), kept in the session's permissions.json so the
/// daemon's gate and a restarted capture see it too. When the file cannot be written (the daemon
/// has not prepared the session folder for this user), the change is kept in memory and the file
/// is no longer read over it.
/// </summary>
internal sealed class LinuxSessionPermissionManager
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(250);
    private static readonly ConcurrentDictionary<string, SharedState> States = new(StringComparer.Ordinal);
    private readonly string _relaySessionId;
    private readonly SharedState _state;

    internal LinuxSessionPermissionManager(string relaySessionId)
    {
        _relaySessionId = Guid.TryParse(relaySessionId, out var id) ? id.ToString("N") : relaySessionId;
        _state = States.GetOrAdd(_relaySessionId, key => new SharedState(TryLoad(key) ?? SessionPermissionsSnapshot.CreateInitial()));
    }

    /// <summary>A copy, reread from the file when the cache is older than 250 ms.</summary>
    internal SessionPermissionsSnapshot Snapshot
    {
        get
        {
            lock (_state)
            {
                if (!_state.Unpublished && Environment.TickCount64 >= _state.NextRefreshAt)
                {
                    if (TryLoad(_relaySessionId) is { } latest) _state.Snapshot = latest;
                    _state.NextRefreshAt = Environment.TickCount64 + (long)RefreshInterval.TotalMilliseconds;
                }
                return Clone(_state.Snapshot);
            }
        }
    }

    /// <summary>Read-modify-write under the file lock, so a toggle from another process is not lost.</summary>
    internal void SetEnabled(string permissionId, bool enabled)
    {
        lock (_state)
        {
            try
            {
                _state.Snapshot = WithLock(_relaySessionId, () =>
                {
                    var current = Load(_relaySessionId);
                    if (current.IsEnabled(permissionId) == enabled) return current;
                    current.SetEnabled(permissionId, enabled);
                    Save(_relaySessionId, current);
                    return current;
                });
                _state.Unpublished = false;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
            {
                _state.Snapshot.SetEnabled(permissionId, enabled);
                _state.Snapshot.UpdatedUtc = DateTimeOffset.UtcNow;
                _state.Unpublished = true;
            }
            _state.NextRefreshAt = Environment.TickCount64 + (long)RefreshInterval.TotalMilliseconds;
        }
    }

    private static SessionPermissionsSnapshot? TryLoad(string relaySessionId)
    {
        try { return WithLock(relaySessionId, () => Load(relaySessionId)); }
        catch { return null; }
    }

    private static SessionPermissionsSnapshot Load(string relaySessionId)
    {
        var path = SessionPermissionsPaths.BuildPermissionsFilePath(relaySessionId);
        if (!File.Exists(path)) return SessionPermissionsSnapshot.CreateInitial();
        var snapshot = JsonSerializer.Deserialize<SessionPermissionsSnapshot>(File.ReadAllText(path, Encoding.UTF8), ProtocolJson.Options)
            ?? throw new InvalidDataException("Session permissions are empty.");
        snapshot.EnsureAllPermissionsPresent();
        return snapshot;
    }

    private static void Save(string relaySessionId, SessionPermissionsSnapshot snapshot)
    {
        snapshot.UpdatedUtc = DateTimeOffset.UtcNow;
        var temp = Path.Combine(SessionPermissionsPaths.BuildSessionDirectory(relaySessionId), $"permissions.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(snapshot, ProtocolJson.Options), new UTF8Encoding(false));
            // The rename replaces the file in one step, so readers never see half of it.
            File.Move(temp, SessionPermissionsPaths.BuildPermissionsFilePath(relaySessionId), overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>
    /// The session folder is prepared by the daemon; only the lock file is created here. About one
    /// second of retries while another process holds the lock.
    /// </summary>
    private static T WithLock<T>(string relaySessionId, Func<T> action)
    {
        var lockPath = Path.Combine(SessionPermissionsPaths.BuildSessionDirectory(relaySessionId), "permissions.lock");
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var _ = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                return action();
            }
            catch (IOException) when (attempt < 40 && Directory.Exists(Path.GetDirectoryName(lockPath)))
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

    private sealed class SharedState(SessionPermissionsSnapshot snapshot)
    {
        internal SessionPermissionsSnapshot Snapshot = snapshot;
        internal long NextRefreshAt;
        internal bool Unpublished;
    }
}
