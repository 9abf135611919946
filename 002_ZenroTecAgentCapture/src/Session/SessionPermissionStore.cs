/*
 * Persists each relay session's permission snapshot as a JSON file. Every read and every
 * read-modify-write runs under a process-wide lock plus an exclusive lock file in the session
 * directory, which keeps other processes out as well. Writes go to a uniquely named temp file that
 * is then moved over the target. The public methods catch every exception: on failure they hand
 * back an initial snapshot, and TryLoad and TryUpdate return false. A missing file reads as an
 * initial snapshot.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Capture.Session;

/// <summary>
/// Atomic read-modify-write helpers for per-relay-session permission mirroring.
/// </summary>
internal static class SessionPermissionStore
{
    /// <summary>
    /// One static lock serializes every session in this process, not just the same session.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(25);
    /// <summary>
    /// That is 41 attempts with 40 sleeps of 25 ms, about one second, before the IOException
    /// escapes to the catch blocks in the callers.
    /// </summary>
    private const int LockRetryCount = 40;

    internal static SessionPermissionsSnapshot LoadOrCreate(string relaySessionId)
    {
        try
        {
            return WithSessionLock(relaySessionId, () => LoadCore(relaySessionId));
        }
        catch
        {
            // Any failure, such as a lock timeout or malformed JSON, yields a fresh initial
            // snapshot rather than an exception.
            return SessionPermissionsSnapshot.CreateInitial();
        }
    }

    internal static bool TryLoad(string relaySessionId, out SessionPermissionsSnapshot snapshot)
    {
        try
        {
            snapshot = WithSessionLock(relaySessionId, () => LoadCore(relaySessionId));
            return true;
        }
        catch
        {
            // The out value is still set on failure, so callers must check the return value.
            snapshot = SessionPermissionsSnapshot.CreateInitial();
            return false;
        }
    }

    internal static bool TryUpdate(
        string relaySessionId,
        Func<SessionPermissionsSnapshot, bool> update,
        out SessionPermissionsSnapshot snapshot)
    {
        try
        {
            snapshot = WithSessionLock(relaySessionId, () =>
            {
                var current = LoadCore(relaySessionId);
                // The file is saved only when the delegate reports a change; the returned snapshot
                // is the loaded contents after the delegate ran, saved or not.
                if (update(current))
                {
                    SaveCore(relaySessionId, current);
                }

                return current;
            });
            return true;
        }
        catch
        {
            snapshot = SessionPermissionsSnapshot.CreateInitial();
            return false;
        }
    }

    internal static void MarkSessionEnded(string relaySessionId)
    {
        // Idempotent: an already-ended session is not rewritten, and the outcome is discarded.
        TryUpdate(relaySessionId, snapshot =>
        {
            if (snapshot.SessionEnded)
            {
                return false;
            }

            snapshot.SessionEnded = true;
            return true;
        }, out _);
    }

    private static SessionPermissionsSnapshot LoadCore(string relaySessionId)
    {
        var path = SessionPermissionsPaths.BuildPermissionsFilePath(relaySessionId);
        // A missing file is not created here; it is first written by a save.
        if (!File.Exists(path))
        {
            return SessionPermissionsSnapshot.CreateInitial();
        }

        var json = File.ReadAllText(path, Encoding.UTF8);
        var snapshot = JsonSerializer.Deserialize<SessionPermissionsSnapshot>(json, ProtocolJson.Options)
            ?? throw new InvalidDataException("Session permissions are empty.");
        EnsureAllPermissionsPresent(snapshot);
        return snapshot;
    }

    private static void SaveCore(string relaySessionId, SessionPermissionsSnapshot snapshot)
    {
        var directory = SessionPermissionsPaths.BuildSessionDirectory(relaySessionId);
        Directory.CreateDirectory(directory);

        // Every save stamps UpdatedUtc, even though SnapshotsEqual ignores that field.
        snapshot.UpdatedUtc = DateTimeOffset.UtcNow;
        EnsureAllPermissionsPresent(snapshot);

        var filePath = SessionPermissionsPaths.BuildPermissionsFilePath(relaySessionId);
        // A unique name in the same directory keeps concurrent writers apart and keeps the move
        // within one folder.
        var tempPath = Path.Combine(directory, $"permissions.{Guid.NewGuid():N}.tmp");
        try
        {
            var json = JsonSerializer.Serialize(snapshot, ProtocolJson.Options);
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            // The target is replaced in one move, so readers do not see a partly written file.
            File.Move(tempPath, filePath, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temp file is gone; this only removes leftovers from
                // a failed write.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best-effort cleanup.
            }
        }
    }

    private static T WithSessionLock<T>(string relaySessionId, Func<T> action)
    {
        lock (Sync)
        {
            var directory = SessionPermissionsPaths.BuildSessionDirectory(relaySessionId);
            Directory.CreateDirectory(directory);

            var lockPath = Path.Combine(directory, "permissions.lock");
            for (var attempt = 0;; attempt++)
            {
                try
                {
                    // FileShare.None makes the open fail with an IOException while another process
                    // holds the file. The lock lasts until action returns, and the file itself is
                    // never deleted.
                    using var _ = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return action();
                }
                catch (IOException) when (attempt < LockRetryCount)
                {
                    // The sleep runs while Sync is held, so other threads in this process also
                    // wait.
                    Thread.Sleep(LockRetryDelay);
                }
            }
        }
    }

    private static void EnsureAllPermissionsPresent(SessionPermissionsSnapshot snapshot)
    {
        snapshot.EnsureAllPermissionsPresent();
    }
}
