using ZenroTec.Agent.Control;

namespace ZenroTec.Agent.Linux;

internal static class LinuxAgentOptionsLoader
{
    internal static AgentOptions Load()
    {
        // Reads settings from the application directory plus /etc/zenrotec-agent/appsettings.json,
        // then resolves the effective options through the platform services.
        var baseOptions = AgentOptionsLoader.LoadFromBasePath(
            AppContext.BaseDirectory,
            new[] { Path.Combine("/etc/zenrotec-agent", "appsettings.json") });

        return AgentOptionsStore.LoadEffectiveOptions(
            LinuxPlatformServices.Instance,
            baseOptions);
    }
}
