/*
 * Keeps an in-memory list of agent connection records that mirrors one file on disk, re-reading
 * that file at the start of every public member whenever its last-write time differs from the one
 * last seen, so changes made by another process are picked up. Each public member takes a single
 * lock, reloads, then reads or changes _state; members that change it write the whole state back
 * through SaveUnsafe. Connection ids are trimmed and matched ignoring case, and a record counts as
 * active while RevokedUtc is null or empty. If the file is missing, an older JSON file can seed
 * it. Errors during reload are logged and leave an empty registry instead of throwing.
 */
using ZenroTec.Agent.Core;
using ZenroTec.Protocol;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZenroTec.Agent;

public sealed class AgentConnectionRegistry
{
    /// <summary>
    /// The registry file that is read and written.
    /// </summary>
    private readonly string _path;
    /// <summary>
    /// A JSON file named agent-connections.json in the same folder as _path, checked first when
    /// looking for a legacy file.
    /// </summary>
    private readonly string _legacyJsonPath;
    /// <summary>
    /// A second legacy JSON location under the executable's data folder, checked only if the
    /// sibling file is absent.
    /// </summary>
    private readonly string _legacyJsonPathNearExe;
    private readonly ILogger<AgentConnectionRegistry> _logger;
    private readonly bool _enableLegacyJsonMigration;
    /// <summary>
    /// Guards every mutable field below; each private method ending in Unsafe is called only while
    /// this lock is held.
    /// </summary>
    private readonly object _lock = new();
    private AgentConnectionRegistryState _state = new();
    /// <summary>
    /// The write time recorded at the last load, reset or save; a reload skips reading the file
    /// while the file still has this time.
    /// </summary>
    private DateTime? _lastObservedWriteTimeUtc;
    /// <summary>
    /// Set after any load, reset or save; the write-time shortcut in ReloadFromDiskUnsafe is used
    /// only once this is true.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Keeps the "legacy file ignored" warning to a single log entry per instance.
    /// </summary>
    private bool _legacyJsonIgnoreWarningLogged;

    public AgentConnectionRegistry(
        string path,
        ILogger<AgentConnectionRegistry>? logger = null,
        bool enableLegacyJsonMigration = true)
    {
        _path = path;
        // If GetDirectoryName returns null, combining with "" leaves just the bare file name,
        // which resolves against the current directory.
        _legacyJsonPath = Path.Combine(Path.GetDirectoryName(path) ?? "", "agent-connections.json");
        _legacyJsonPathNearExe = Path.Combine(AppContext.BaseDirectory, "data", "agent-connections.json");
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<AgentConnectionRegistry>.Instance;
        _enableLegacyJsonMigration = enableLegacyJsonMigration;

        // Loading here means a legacy migration or a load failure is logged when the registry is
        // built, not on its first use.
        lock (_lock)
            ReloadFromDiskUnsafe();
    }

    public IReadOnlyList<AgentConnectionRegistryItem> Snapshot()
    {
        lock (_lock)
        {
            ReloadFromDiskUnsafe();
            // The array is new, but its elements are the same item objects held in _state.
            return _state.Items.OrderByDescending(i => i.CreatedUtc).ToArray();
        }
    }

    public (int Total, int Active) GetConnectionFileCounts()
    {
        lock (_lock)
        {
            ReloadFromDiskUnsafe();
            var total = _state.Items.Count;
            // Example: three records, one with a RevokedUtc value, gives (3, 2).
            var active = _state.Items.Count(i => string.IsNullOrEmpty(i.RevokedUtc));
            return (total, active);
        }
    }

    public bool IsAllowed(string connectionId)
    {
        // Missing, unknown and revoked ids all give false.
        return GetAccessState(connectionId) == AgentConnectionAccessState.Allowed;
    }

    public AgentConnectionAccessState GetAccessState(string connectionId)
    {
        // A blank id is answered without touching the disk.
        if (string.IsNullOrWhiteSpace(connectionId))
            return AgentConnectionAccessState.MissingConnectionId;

        connectionId = connectionId.Trim();

        lock (_lock)
        {
            ReloadFromDiskUnsafe();
            // Example: " Abc " is trimmed and matches a stored "abc"; if several records match,
            // the first in list order decides.
            var item = _state.Items.FirstOrDefault(i =>
                string.Equals(i.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
            if (item is null)
                return AgentConnectionAccessState.UnknownConnection;

            return string.IsNullOrEmpty(item.RevokedUtc)
                ? AgentConnectionAccessState.Allowed
                : AgentConnectionAccessState.Revoked;
        }
    }

    public bool TryGetItem(string connectionId, out AgentConnectionRegistryItem? item)
    {
        item = null;
        if (string.IsNullOrWhiteSpace(connectionId))
            return false;

        connectionId = connectionId.Trim();

        lock (_lock)
        {
            ReloadFromDiskUnsafe();
            // The item returned is the registry's own object, not a copy.
            item = _state.Items.FirstOrDefault(i =>
                string.Equals(i.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
            return item is not null;
        }
    }

    public AgentConnectionRegistryItem AddOrReplace(AgentConnectionRegistryItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(item.ConnectionId))
            throw new ArgumentException("ConnectionId is required.", nameof(item));

        lock (_lock)
        {
            // Like the other members, this reloads first, so a change made on disk since the last
            // read is kept by this save.
            ReloadFromDiskUnsafe();
            // The id of the incoming item is compared as given, without the trimming the other
            // members apply.
            var idx = _state.Items.FindIndex(i =>
                string.Equals(i.ConnectionId, item.ConnectionId, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                _state.Items[idx] = item;
            else
                _state.Items.Add(item);

            // Exceptions from writing the file reach the caller.
            SaveUnsafe();
            return item;
        }
    }

    public void Revoke(string connectionId)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
            return;

        connectionId = connectionId.Trim();

        lock (_lock)
        {
            ReloadFromDiskUnsafe();
            var item = _state.Items.FirstOrDefault(i =>
                string.Equals(i.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
            if (item is null)
                return;

            // Stored as round-trip "O" text; revoking an already revoked id replaces the old
            // timestamp.
            item.RevokedUtc = DateTimeOffset.UtcNow.ToString("O");
            SaveUnsafe();
        }
    }

    public void Allow(string connectionId)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
            return;

        connectionId = connectionId.Trim();

        lock (_lock)
        {
            ReloadFromDiskUnsafe();
            var item = _state.Items.FirstOrDefault(i =>
                string.Equals(i.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
            // Unknown ids return before saving, so the file is left untouched.
            if (item is null)
                return;

            item.RevokedUtc = null;
            SaveUnsafe();
        }
    }

    public void Delete(string connectionId)
    {
        if (string.IsNullOrWhiteSpace(connectionId))
            return;

        connectionId = connectionId.Trim();

        lock (_lock)
        {
            ReloadFromDiskUnsafe();
            // Removes every matching record, and the save below runs even when nothing was
            // removed.
            _state.Items.RemoveAll(i =>
                string.Equals(i.ConnectionId, connectionId, StringComparison.OrdinalIgnoreCase));
            SaveUnsafe();
        }
    }

    private void ReloadFromDiskUnsafe()
    {
        try
        {
            // Called on every reload, but the once-only flag keeps it from repeating.
            if (!_enableLegacyJsonMigration)
                WarnLegacyJsonIgnoredUnsafe();

            if (!File.Exists(_path))
            {
                // A successful migration has already saved and set the state, so nothing else is
                // needed here.
                if (_enableLegacyJsonMigration && TryMigrateFromLegacyJsonUnsafe())
                    return;

                _state = new AgentConnectionRegistryState();
                _lastObservedWriteTimeUtc = null;
                _loadedOnce = true;
                return;
            }

            var writeTimeUtc = File.GetLastWriteTimeUtc(_path);
            // Unchanged write time means _state already matches the file, which avoids decrypting
            // it on every call.
            if (_loadedOnce && _lastObservedWriteTimeUtc == writeTimeUtc)
                return;

            var readResult = AgentRegistryStateSerializer.ReadFile(_path, AgentRegistryEncryptionKeyHelper.GetDefaultKey());
            _state = readResult.State;
            _lastObservedWriteTimeUtc = writeTimeUtc;
            _loadedOnce = true;

            // Saving at once rewrites the file in the current format, so later reads take the
            // normal path.
            if (readResult.Outcome == AgentRegistryReadOutcome.MigratedFromLegacy)
            {
                _logger.LogWarning(
                    "Agent connection registry migrated from legacy portable format to machine-bound format. path={Path}",
                    _path);
                SaveUnsafe();
            }
        }
        catch (AgentRegistryLegacyMigrationException ex)
        {
            _logger.LogWarning(ex,
                "Agent connection registry legacy migration failed; registry will be treated as empty. path={Path}",
                _path);
            ResetToEmptyUnsafe();
        }
        catch (AgentRegistryMachineBindingException ex)
        {
            _logger.LogWarning(ex,
                "Agent connection registry rejected as machine-bound mismatch or unreadable DPAPI blob; registry will be treated as empty. path={Path}",
                _path);
            ResetToEmptyUnsafe();
        }
        catch (InvalidDataException ex)
        {
            _logger.LogWarning(ex,
                "Agent connection registry rejected as corrupted or incompatible; registry will be treated as empty. path={Path}",
                _path);
            ResetToEmptyUnsafe();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Agent connection registry reload failed unexpectedly; registry will be treated as empty. path={Path}",
                _path);
            ResetToEmptyUnsafe();
        }
    }

    /// <summary>
    /// Records the new write time after writing, so the next reload sees no change and does not
    /// re-read the file this instance just wrote.
    /// </summary>
    private void SaveUnsafe()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        AgentRegistryStateSerializer.WriteFile(_path, _state);
        try
        {
            _lastObservedWriteTimeUtc = File.Exists(_path)
                ? File.GetLastWriteTimeUtc(_path)
                : null;
            _loadedOnce = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Failures here, such as unreadable JSON, propagate to ReloadFromDiskUnsafe, which logs them
    /// and resets to empty.
    /// </summary>
    private bool TryMigrateFromLegacyJsonUnsafe()
    {
        if (!TryGetLegacyJsonPathUnsafe(out var legacyPath))
            return false;

        var json = File.ReadAllText(legacyPath);
        // A JSON body of null yields an empty state instead of null.
        _state = System.Text.Json.JsonSerializer.Deserialize<AgentConnectionRegistryState>(json) ?? new AgentConnectionRegistryState();
        _logger.LogWarning(
            "Agent connection registry migrated from legacy JSON file. source={SourcePath} target={TargetPath}",
            legacyPath,
            _path);
        // The legacy file is left in place; once _path exists, later reloads no longer reach this
        // migration.
        SaveUnsafe();
        return true;
    }

    private void WarnLegacyJsonIgnoredUnsafe()
    {
        if (_legacyJsonIgnoreWarningLogged)
            return;

        if (!TryGetLegacyJsonPathUnsafe(out var legacyPath))
            return;

        _logger.LogWarning(
            "Legacy insecure agent connection registry file is present but ignored. source={SourcePath} target={TargetPath}",
            legacyPath,
            _path);
        _legacyJsonIgnoreWarningLogged = true;
    }

    private bool TryGetLegacyJsonPathUnsafe(out string legacyPath)
    {
        if (File.Exists(_legacyJsonPath))
        {
            legacyPath = _legacyJsonPath;
            return true;
        }

        if (File.Exists(_legacyJsonPathNearExe))
        {
            legacyPath = _legacyJsonPathNearExe;
            return true;
        }

        legacyPath = "";
        return false;
    }

    private void ResetToEmptyUnsafe()
    {
        _state = new AgentConnectionRegistryState();
        // Keeping the current write time means an unreadable file is not parsed again on each call
        // until it changes on disk.
        _lastObservedWriteTimeUtc = File.Exists(_path) ? File.GetLastWriteTimeUtc(_path) : null;
        _loadedOnce = true;
    }
}
