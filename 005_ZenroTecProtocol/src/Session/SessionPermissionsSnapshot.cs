namespace ZenroTec.Protocol.Session;

/// <summary>
/// Per-relay-session permission flags plus the operator details shown beside them, as stored in
/// the session's permissions.json.
/// </summary>
public sealed class SessionPermissionsSnapshot
{
    public Dictionary<string, bool> Permissions { get; set; } = new(StringComparer.Ordinal);

    public string OperatorName { get; set; } = "";

    public string OperatorMachine { get; set; } = "";

    public DateTimeOffset? SessionStartedUtc { get; set; }

    public DateTimeOffset UpdatedUtc { get; set; }

    public bool SessionEnded { get; set; }

    /// <summary>
    /// Every catalogue permission starts enabled; the local user switches them off.
    /// </summary>
    public static SessionPermissionsSnapshot CreateInitial()
    {
        var snapshot = new SessionPermissionsSnapshot { UpdatedUtc = DateTimeOffset.UtcNow };
        snapshot.EnsureAllPermissionsPresent();
        return snapshot;
    }

    /// <summary>
    /// An id missing from the map counts as disabled.
    /// </summary>
    public bool IsEnabled(string permissionId) =>
        Permissions.TryGetValue(permissionId, out var enabled) && enabled;

    public void SetEnabled(string permissionId, bool enabled) => Permissions[permissionId] = enabled;

    /// <summary>
    /// Adds catalogue ids a stored file lacks, enabled, and keeps the ones it has. A map read from
    /// JSON is rebuilt with ordinal keys.
    /// </summary>
    public void EnsureAllPermissionsPresent()
    {
        if (Permissions is null || !ReferenceEquals(Permissions.Comparer, StringComparer.Ordinal))
            Permissions = new Dictionary<string, bool>(Permissions ?? new(), StringComparer.Ordinal);
        foreach (var definition in SessionPermissionId.All)
            Permissions.TryAdd(definition.Id, true);
    }
}
