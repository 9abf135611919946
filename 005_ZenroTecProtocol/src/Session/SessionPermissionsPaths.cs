namespace ZenroTec.Protocol.Session;

/// <summary>
/// Where the per-relay-session permission file lives. The agent service creates the folder and
/// gives the session user Modify on it; the capture helper in the user's session writes the file,
/// and the agent reads it back.
/// </summary>
public static class SessionPermissionsPaths
{
    private const string RootFolderName = "ZenroTec";
    private const string PermissionsFolderName = "session-permissions";
    private const string PermissionsFileName = "permissions.json";

    public static string BuildSessionDirectory(string relaySessionId)
    {
        var commonRoot = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(commonRoot, RootFolderName, PermissionsFolderName, NormalizeRelaySessionId(relaySessionId));
    }

    public static string BuildPermissionsFilePath(string relaySessionId)
    {
        return Path.Combine(BuildSessionDirectory(relaySessionId), PermissionsFileName);
    }

    /// <summary>
    /// Relay session ids are GUID text; anything that could leave the folder (separators, dots)
    /// is dropped so a crafted id stays inside it.
    /// </summary>
    private static string NormalizeRelaySessionId(string relaySessionId)
    {
        var trimmed = relaySessionId?.Trim() ?? "";
        return new string(trimmed.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').ToArray());
    }
}
