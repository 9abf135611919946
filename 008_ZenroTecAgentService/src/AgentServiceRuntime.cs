using ZenroTec.Agent.Capture;
using ZenroTec.Agent.Capture.Screen;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

/// <summary>
/// Holds the agent inside the Windows service: its options, the service's notifier and portal
/// jobs, and the agent host (relay connection, direct viewers) that 009's AgentHostRunner builds
/// with the Windows platform services, the service's display list, RDP identity enforcer and
/// terminal launcher (shells in FileHelpers started in the user's session).
/// </summary>
internal sealed class AgentServiceRuntime
{
    private readonly SemaphoreSlim _hostLock = new(1, 1);
    private IHost? _host;

    public AgentServiceRuntime(ILoggerFactory loggerFactory)
    {
        LoggerFactory = loggerFactory;
        Platform = WindowsPlatformServices.Instance;
        Layout = WindowsPlatformServices.Instance;
        Options = AgentOptionsStore.LoadEffectiveOptions(Layout);
        var registry = new AgentConnectionRegistry(
            Layout.GetConnectionRegistryPath(),
            loggerFactory.CreateLogger<AgentConnectionRegistry>());
        Notifier = new AgentServiceNotifier(registry, Platform.GetAgentId, AgentOptionsStore.TryLoadAccountBinding(Layout));
        Portal = new AgentServicePortal(this, loggerFactory.CreateLogger<AgentServicePortal>());
    }

    public ILoggerFactory LoggerFactory { get; }

    public IAgentPlatformServices Platform { get; }

    public IAgentPathLayout Layout { get; }

    public AgentOptions Options { get; }

    public AgentServiceNotifier Notifier { get; }

    public AgentServicePortal Portal { get; }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        await _hostLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_host is not null)
            {
                return;
            }

            var enforcer = new AgentRdpIdentityEnforcer(
                Notifier.Registry,
                Notifier,
                Microsoft.Extensions.Options.Options.Create(Options),
                LoggerFactory.CreateLogger<AgentRdpIdentityEnforcer>());
            var host = new AgentHostRunner().BuildHost(
                Options,
                Notifier,
                telemetry: Notifier,
                platform: Platform,
                captureDisplayProvider: new WindowsCaptureDisplayProvider(),
                rdpIdentityEnforcer: enforcer,
                terminalSessionLauncher: new WindowsTerminalSessionLauncher(new AgentControlClient(), LoggerFactory.CreateLogger<WindowsTerminalSessionLauncher>()));
            await host.StartAsync(cancellationToken).ConfigureAwait(false);
            _host = host;
        }
        finally
        {
            _hostLock.Release();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _hostLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_host is null)
            {
                return;
            }

            try
            {
                await _host.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _host.Dispose();
                _host = null;
                Notifier.SetDisconnected();
            }
        }
        finally
        {
            _hostLock.Release();
        }
    }

    private sealed class WindowsCaptureDisplayProvider : ICaptureDisplayProvider
    {
        public CaptureDisplayDescriptor[] ListDisplays() => CaptureDisplayLayout.ListDisplays();

        public bool IsDisplayAvailable(string displayId)
            => ListDisplays().Any(x => string.Equals(x.Id, displayId?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
