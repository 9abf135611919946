/*
 * Windows implementation of the same platform and path services. It hands the id, RDP port,
 * remote-desktop status, memory and file locations to Windows-specific helpers, and the RDP host
 * default matches Linux.
 */
namespace ZenroTec.Agent;

public sealed class WindowsPlatformServices : IAgentPlatformServices, IAgentPathLayout
{
    public static readonly WindowsPlatformServices Instance = new();

    public WindowsPlatformServices()
    {
    }

    public string GetAgentId()
    {
        return WindowsMachineId.GetMachineGuid();
    }

    public string GetRdpHost(AgentOptions options)
    {
        return string.IsNullOrWhiteSpace(options.RdpHost)
            ? "127.0.0.1"
            : options.RdpHost.Trim();
    }

    public int GetRdpPort(AgentOptions options)
    {
        // Unlike Linux, an out-of-range configured port is replaced by the helper's resolved port
        // rather than by 3389.
        return options.RdpPort is <= 0 or > 65535
            ? WindowsRdpPortResolver.GetPortOrDefault()
            : options.RdpPort;
    }

    public bool? GetRemoteDesktopEnabled(AgentOptions options)
    {
        return WindowsRemoteDesktopEnabledReader.TryGetRemoteDesktopAcceptConnectionsEnabled();
    }

    public long? GetTotalPhysicalMemoryBytes()
    {
        return PhysicalMemory.TryGetTotalPhysicalMemoryBytes();
    }

    public string GetOptionsPath()
    {
        return AgentOptionsStore.GetDefaultWindowsOptionsPath();
    }

    public string GetConnectionRegistryPath()
    {
        return AgentConnectionRegistryStore.GetDefaultWindowsRegistryPath();
    }

    public string GetStateRoot()
    {
        // The state root is the registry file's folder, or the application base folder when that
        // path has no directory part.
        return Path.GetDirectoryName(GetConnectionRegistryPath()) ?? AppContext.BaseDirectory;
    }

    public string GetViewerTokenPath()
    {
        return Path.Combine(GetStateRoot(), "viewer-token.txt");
    }
}
