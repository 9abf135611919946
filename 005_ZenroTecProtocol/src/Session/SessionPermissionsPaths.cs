namespace ZenroTec.Protocol.Session;

/// <summary>
/// Where each relay session's permission file and its lock live. Windows keeps them under the
/// machine-wide data folder (the service grants the session user access); Linux keeps them in the
/// session user's state folder beside the portal consent token.
/// </summary>
public static class SessionPermissionsPaths
{
    public static string BuildSessionDirectory(string relaySessionId)
    {
        var safeId = relaySessionId?.Trim() ?? string.Empty;
        return Path.Combine(GetRoot(), safeId);
    }

    public static string BuildPermissionsFilePath(string relaySessionId) =>
        Path.Combine(BuildSessionDirectory(relaySessionId), "permissions.json");

    private static string GetRoot()
    {
        if (OperatingSystem.IsWindows())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenroTec", "session-permissions");
        // A relative or empty XDG_STATE_HOME is ignored, as for the portal consent store.
        var stateHome = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        if (string.IsNullOrEmpty(stateHome) || !Path.IsPathFullyQualified(stateHome))
            stateHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
        return Path.Combine(stateHome, "zenrotec-agent", "session-permissions");
    }
}
