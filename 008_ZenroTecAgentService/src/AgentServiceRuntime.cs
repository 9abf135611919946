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
        var registry = new AgentConnectionRegistry(
            Layout.GetConnectionRegistryPath(),
            loggerFactory.CreateLogger<AgentConnectionRegistry>());
        Notifier = new AgentServiceNotifier(registry, Platform.GetAgentId, AgentOptionsStore.TryLoadAccountBinding(Layout));
        Portal = new AgentServicePortal(this, loggerFactory.CreateLogger<AgentServicePortal>());
    }

    public ILoggerFactory LoggerFactory { get; }

    public IAgentPlatformServices Platform { get; }

    public IAgentPathLayout Layout { get; }

    /// <summary>Read at each use, as the Linux daemon does, so options saved through the control pipe count at once.</summary>
    public AgentOptions Options => AgentOptionsStore.LoadEffectiveOptions(Layout);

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

            var options = Options;
            var enforcer = new AgentRdpIdentityEnforcer(
                Notifier.Registry,
                Notifier,
                Microsoft.Extensions.Options.Options.Create(options),
                LoggerFactory.CreateLogger<AgentRdpIdentityEnforcer>());
            var host = new AgentHostRunner().BuildHost(
                options,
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

    /// <summary>After save_options: a running agent host is started again, with the options just saved.</summary>
    public async Task RestartHostAsync()
    {
        if (_host is null)
        {
            return;
        }

        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await StartAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Notifier.SetRuntimeError("Не удалось запустить агент: " + ex.Message);
        }
    }

    private sealed class WindowsCaptureDisplayProvider : ICaptureDisplayProvider
    {
        public CaptureDisplayDescriptor[] ListDisplays() => CaptureDisplayLayout.ListDisplays();

        public bool IsDisplayAvailable(string displayId)
            => ListDisplays().Any(x => string.Equals(x.Id, displayId?.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
