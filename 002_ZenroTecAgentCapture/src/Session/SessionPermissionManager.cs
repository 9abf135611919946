/*
 * Keeps one relay session's permission snapshot in memory under a single lock and mirrors it
 * through SessionPermissionStore. Every write goes through UpdateSnapshot, which first tries the
 * store's locked read-modify-write. If the store fails, it edits a local clone instead and marks
 * that edit as unpublished. IsEnabled pulls the file at most once per refresh interval, so changes
 * made by other processes show up, but it skips the pull while local edits are unpublished.
 * Changed fires outside the lock after any accepted change.
 */
using ZenroTec.Agent.Capture.Screen;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Capture.Session;

/// <summary>
/// Thread-safe in-memory session permission flags backed by the same file stored for relay-session mirroring.
/// </summary>
internal sealed class SessionPermissionManager
{
    /// <summary>
    /// Throttle for file polling from IsEnabled; any accepted write also pushes the next poll this
    /// far out.
    /// </summary>
    private static readonly TimeSpan ExternalRefreshInterval = TimeSpan.FromMilliseconds(250);

    private readonly string _relaySessionId;
    private readonly bool _markSessionEndedOnDispose;
    /// <summary>
    /// Replaced as a whole, never handed out directly; readers get clones.
    /// </summary>
    private SessionPermissionsSnapshot _snapshot;
    /// <summary>
    /// Set whenever a snapshot is adopted from the store or written, so after any such change
    /// EnsureSessionStartedUtc does nothing.
    /// </summary>
    private bool _sessionStartUtcSynced;
    /// <summary>
    /// True only when the last accepted change could not be written to the store; a later
    /// successful write clears it.
    /// </summary>
    private bool _hasUnpublishedLocalChanges;
    /// <summary>
    /// Environment.TickCount64 deadline for the next poll; it starts at 0, so the first IsEnabled
    /// call polls at once.
    /// </summary>
    private long _nextExternalRefreshAt;
    private readonly object _sync = new();

    public SessionPermissionManager(string relaySessionId, bool markSessionEndedOnDispose = true)
    {
        _relaySessionId = relaySessionId;
        _markSessionEndedOnDispose = markSessionEndedOnDispose;
        // LoadOrCreate falls back to an initial snapshot on any failure, so construction does not
        // throw on store errors.
        _snapshot = SessionPermissionStore.LoadOrCreate(relaySessionId);
    }

    public event Action? Changed;

    public SessionPermissionsSnapshot Snapshot
    {
        get
        {
            lock (_sync)
            {
                // A clone, so callers cannot change shared state outside the lock.
                return CloneSnapshot(_snapshot);
            }
        }
    }

    public bool IsEnabled(string permissionId)
    {
        // Runs before taking _sync because RefreshFromStore takes the lock itself and does file
        // I/O.
        RefreshFromStoreIfDue();

        lock (_sync)
        {
            return _snapshot.IsEnabled(permissionId);
        }
    }

    /// <summary>
    /// Merges the session file authored by another helper process into this cached snapshot.
    /// Local unpublished changes win until they are flushed, preserving the operator's latest toggle.
    /// </summary>
    public bool RefreshFromStore()
    {
        lock (_sync)
        {
            // Cheap early exit that avoids file I/O. It is checked again below because a local
            // update can land while the file loads.
            if (_hasUnpublishedLocalChanges)
            {
                return false;
            }
        }

        // Loaded outside _sync, so waiting on the file lock (up to about a second) does not block
        // other callers of this manager.
        if (!SessionPermissionStore.TryLoad(_relaySessionId, out var latestSnapshot))
        {
            return false;
        }

        Action? changed;
        lock (_sync)
        {
            if (_hasUnpublishedLocalChanges)
            {
                return false;
            }

            // No change means no event and no state update.
            if (SnapshotsEqual(_snapshot, latestSnapshot))
            {
                return false;
            }

            _snapshot = latestSnapshot;
            _sessionStartUtcSynced = true;
            _hasUnpublishedLocalChanges = false;
            // The handler is captured under the lock and invoked after release, so handlers do not
            // run while _sync is held.
            changed = Changed;
        }

        changed?.Invoke();
        return true;
    }

    public void SetEnabled(string permissionId, bool enabled)
    {
        UpdateSnapshot(snapshot =>
        {
            // Returning false for a no-op lets the store skip rewriting the file.
            if (snapshot.IsEnabled(permissionId) == enabled)
            {
                return false;
            }

            snapshot.SetEnabled(permissionId, enabled);
            return true;
        });
    }

    /// <summary>Applies each flag from another manager (e.g. input or clipboard helper when toggles happened in capture_core).</summary>
    public void CopyEnabledFlagsFrom(SessionPermissionManager source)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (ReferenceEquals(source, this))
        {
            return;
        }

        // The source is cloned before UpdateSnapshot runs, so this manager's lock and the source's
        // lock are never held together. Keys absent from the source stay as they are here.
        var sourceFlags = source.Snapshot.Permissions;

        UpdateSnapshot(snapshot =>
        {
            var changed = false;
            foreach (var pair in sourceFlags)
            {
                if (snapshot.IsEnabled(pair.Key) != pair.Value)
                {
                    snapshot.SetEnabled(pair.Key, pair.Value);
                    changed = true;
                }
            }

            return changed;
        });
    }

    public void UpdateOperatorInfo(string operatorName, string operatorMachine)
    {
        UpdateSnapshot(snapshot =>
        {
            if (string.Equals(snapshot.OperatorName, operatorName, StringComparison.Ordinal)
                && string.Equals(snapshot.OperatorMachine, operatorMachine, StringComparison.Ordinal))
            {
                return false;
            }

            snapshot.OperatorName = operatorName;
            snapshot.OperatorMachine = operatorMachine;
            return true;
        });
    }

    /// <summary>
    /// Ensures the operator-facing session start timestamp matches the relay/controller session open time.
    /// Uses UTC; the console formats the value to local wall time for display only.
    /// Applied at most once per manager instance to avoid extra permission-file churn once synced to the handshake time.
    /// </summary>
    public void EnsureSessionStartedUtc(DateTimeOffset openedUtc)
    {
        lock (_sync)
        {
            // This check is not atomic with the update below. Two concurrent callers can both
            // write, and the last one wins.
            if (_sessionStartUtcSynced)
            {
                return;
            }
        }

        // If the stored time already matches, nothing is written, but the flag is still set below.
        UpdateSnapshot(snapshot =>
        {
            if (snapshot.SessionStartedUtc == openedUtc)
            {
                return false;
            }

            snapshot.SessionStartedUtc = openedUtc;
            return true;
        });

        lock (_sync)
        {
            _sessionStartUtcSynced = true;
        }
    }

    public void Dispose()
    {
        if (_markSessionEndedOnDispose)
        {
            // Store failures are swallowed by TryUpdate, so Dispose does not throw for them.
            SessionPermissionStore.MarkSessionEnded(_relaySessionId);
        }
    }

    private void UpdateSnapshot(Func<SessionPermissionsSnapshot, bool> update)
    {
        Action? changed = null;

        lock (_sync)
        {
            // The delegate may run twice: once on the file contents inside TryUpdate, and again on
            // a local clone if the store call failed. The check-then-set delegates tolerate this.
            var wrote = SessionPermissionStore.TryUpdate(_relaySessionId, update, out var updatedSnapshot);
            if (!wrote)
            {
                updatedSnapshot = CloneSnapshot(_snapshot);
                if (!update(updatedSnapshot))
                {
                    return;
                }
            }

            // After a successful write, updatedSnapshot is the file's contents, so edits made by
            // other processes are adopted here too.
            if (SnapshotsEqual(_snapshot, updatedSnapshot))
            {
                return;
            }

            _snapshot = updatedSnapshot;
            _sessionStartUtcSynced = true;
            // Published if written, otherwise kept as a local-only change that blocks polling.
            _hasUnpublishedLocalChanges = !wrote;
            DeferExternalRefresh();
            changed = Changed;
        }

        changed?.Invoke();
    }

    private void RefreshFromStoreIfDue()
    {
        // Example: the deadline is 1000 and now is 1200. The first thread moves the deadline to
        // 1450 with CompareExchange and refreshes. A second thread that also read 1000 fails the
        // exchange and returns.
        var now = Environment.TickCount64;
        var due = Interlocked.Read(in _nextExternalRefreshAt);
        if (now < due)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _nextExternalRefreshAt, now + (long)ExternalRefreshInterval.TotalMilliseconds, due) != due)
        {
            return;
        }

        RefreshFromStore();
    }

    private void DeferExternalRefresh()
    {
        Interlocked.Exchange(ref _nextExternalRefreshAt, Environment.TickCount64 + (long)ExternalRefreshInterval.TotalMilliseconds);
    }

    /// <summary>
    /// UpdatedUtc is ignored, so a save that only bumps the timestamp counts as no change.
    /// </summary>
    private static bool SnapshotsEqual(SessionPermissionsSnapshot left, SessionPermissionsSnapshot right)
    {
        if (left.SessionEnded != right.SessionEnded
            || left.SessionStartedUtc != right.SessionStartedUtc
            || !string.Equals(left.OperatorName, right.OperatorName, StringComparison.Ordinal)
            || !string.Equals(left.OperatorMachine, right.OperatorMachine, StringComparison.Ordinal)
            || left.Permissions.Count != right.Permissions.Count)
        {
            return false;
        }

        // With equal counts, each left key being present in the right map with the same value
        // proves the maps are equal.
        return left.Permissions.All(pair =>
            right.Permissions.TryGetValue(pair.Key, out var value) && value == pair.Value);
    }

    private static SessionPermissionsSnapshot CloneSnapshot(SessionPermissionsSnapshot source)
    {
        // A new dictionary with ordinal keys, so edits to the clone never touch the source.
        return new SessionPermissionsSnapshot
        {
            Permissions = new Dictionary<string, bool>(source.Permissions, StringComparer.Ordinal),
            OperatorName = source.OperatorName,
            OperatorMachine = source.OperatorMachine,
            SessionStartedUtc = source.SessionStartedUtc,
            UpdatedUtc = source.UpdatedUtc,
            SessionEnded = source.SessionEnded
        };
    }
}
