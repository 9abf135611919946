namespace ZenroTec.Agent.Capture.Session;

/// <summary>
/// Keeps independent permission managers (e.g. user vs elevated capture) in step after a shared toggle.
/// </summary>
internal static class SessionSharedPermissionSync
{
    /// <summary>
    /// Each manager reads and writes the file on its own; managers already holding the value do
    /// nothing.
    /// </summary>
    public static void ApplyToAll(IEnumerable<SessionPermissionManager> sessions, string permissionId, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(sessions);
        foreach (var session in sessions)
        {
            session.SetEnabled(permissionId, enabled);
        }
    }

    /// <summary>Realign every manager to the user-session (<paramref name="canonical"/>) snapshot.</summary>
    public static void AlignWithCanonical(SessionPermissionManager canonical, IEnumerable<SessionPermissionManager> sessions)
    {
        ArgumentNullException.ThrowIfNull(canonical);
        ArgumentNullException.ThrowIfNull(sessions);

        foreach (var session in sessions)
        {
            // Copies permission flags only; the canonical manager is skipped if it also appears in
            // sessions.
            session.CopyEnabledFlagsFrom(canonical);
        }
    }
}
