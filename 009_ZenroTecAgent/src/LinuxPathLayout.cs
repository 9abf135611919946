/*
 * Fixed Linux locations for agent configuration and state. Options live under the config root, and
 * the connection registry and viewer token live under the state root. Each path is joined with a
 * forward slash whatever the host system.
 */
namespace ZenroTec.Agent;

public static class LinuxPathLayout
{
    public const string ConfigRoot = "/etc/zenrotec-agent";
    /// <summary>
    /// Also holds the device certificate and key files written by the certificate store.
    /// </summary>
    public const string StateRoot = "/var/lib/zenrotec-agent";
    public const string OptionsFileName = "agent-options.json";
    public const string RegistryFileName = "agent-connections.dat";
    public const string ViewerTokenFileName = "viewer-token.txt";

    public static string GetOptionsPath()
    {
        return JoinLinuxPath(ConfigRoot, OptionsFileName);
    }

    public static string GetConnectionRegistryPath()
    {
        return JoinLinuxPath(StateRoot, RegistryFileName);
    }

    public static string GetViewerTokenPath()
    {
        return JoinLinuxPath(StateRoot, ViewerTokenFileName);
    }

    /// <summary>
    /// Joins with '/' regardless of host OS, so "/etc/zenrotec-agent/" plus "agent-options.json"
    /// gives "/etc/zenrotec-agent/agent-options.json".
    /// </summary>
    private static string JoinLinuxPath(string root, string fileName)
    {
        return root.TrimEnd('/') + "/" + fileName;
    }
}
