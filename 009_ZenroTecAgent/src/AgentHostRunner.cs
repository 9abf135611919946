/*
 * Builds the agent's Generic Host from an options snapshot and services supplied by the caller.
 * The options are copied first and exposed as IOptions<AgentOptions>, so the host does not share
 * the caller's object. Telemetry, platform, capture-display and RDP enforcer services fall back to
 * shared null or Windows instances when not given. An RDP identity enforcer that is also a hosted
 * service is wrapped through HostedServiceRegistration, so the host starts and stops that same
 * instance instead of building a new one. Logging is reset to the debug and global providers at
 * Information level.
 */
namespace ZenroTec.Agent;

using ZenroTec.AuditLog;
using ZenroTec.Agent.Capture;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

/// <summary>
/// Shared Generic Host wiring for the agent.
/// </summary>
public sealed class AgentHostRunner
{
    public IHost BuildHost(AgentOptions snapshot, IAgentConnectionNotifier notifier, IAgentTelemetryProvider? telemetry = null, IAgentPlatformServices? platform = null, ICaptureDisplayProvider? captureDisplayProvider = null, IAgentRdpIdentityEnforcer? rdpIdentityEnforcer = null, ITerminalSessionLauncher? terminalSessionLauncher = null)
    {
        // Both are required because they are registered as singletons below; the remaining
        // parameters are optional.
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(notifier);

        // The copy becomes the host's options, so edits the caller makes to the snapshot after
        // this call don't reach the running services.
        var boundary = Clone(snapshot);
        var builder = Host.CreateEmptyApplicationBuilder(new HostApplicationBuilderSettings
        {
            ContentRootPath = AppContext.BaseDirectory,
        });

        builder.Services.AddSingleton<IOptions<AgentOptions>>(Microsoft.Extensions.Options.Options.Create(boundary));
        // No fallback here: without a launcher, this method registers nothing for
        // ITerminalSessionLauncher, unlike the services below.
        if (terminalSessionLauncher is not null)
            builder.Services.AddSingleton(terminalSessionLauncher);
        builder.Services.AddSingleton(notifier);
        builder.Services.AddSingleton(telemetry ?? NullAgentTelemetryProvider.Instance);
        builder.Services.AddSingleton(platform ?? WindowsPlatformServices.Instance);
        builder.Services.AddSingleton(captureDisplayProvider ?? NullCaptureDisplayProvider.Instance);
        if (rdpIdentityEnforcer is not null)
        {
            builder.Services.AddSingleton(rdpIdentityEnforcer);
            // Registering the enforcer as a singleton alone would not run it; the wrapper makes
            // the host call StartAsync and StopAsync on this exact instance. Because it is added
            // before the two AddHostedService calls, the Generic Host starts it before them.
            if (rdpIdentityEnforcer is Microsoft.Extensions.Hosting.IHostedService hosted)
                HostedServiceRegistration.AddExisting(builder.Services, hosted);
        }
        else
        {
            builder.Services.AddSingleton<IAgentRdpIdentityEnforcer>(NullAgentRdpIdentityEnforcer.Instance);
        }
        builder.Services.AddHostedService<AgentHostedService>();
        builder.Services.AddHostedService<AgentDirectViewerHostedService>();

        builder.Logging.ClearProviders();
        builder.Logging.AddDebug();
        // Only filled in when unset, so a name already supplied by the environment is kept; the
        // variable is set for the whole process before the global provider is added.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LOG_SERVICE_NAME")))
            Environment.SetEnvironmentVariable("LOG_SERVICE_NAME", "Agent");
        builder.Logging.AddGlobalLoggerProvider();
        builder.Logging.SetMinimumLevel(LogLevel.Information);

        return builder.Build();
    }

    /// <summary>
    /// Field-by-field copy; WebRtcStunUrls gets its own array, so later changes to the caller's
    /// array don't show up in the host.
    /// </summary>
    private static AgentOptions Clone(AgentOptions o) => new()
    {
        ReconnectMinMs = o.ReconnectMinMs,
        ReconnectMaxMs = o.ReconnectMaxMs,
        HeartbeatIntervalSeconds = o.HeartbeatIntervalSeconds,
        ExpectedRelayOfflineTimeoutSeconds = o.ExpectedRelayOfflineTimeoutSeconds,
        RelayTcpKeepAliveTimeSeconds = o.RelayTcpKeepAliveTimeSeconds,
        RelayTcpKeepAliveIntervalSeconds = o.RelayTcpKeepAliveIntervalSeconds,
        RelayTlsEnabled = o.RelayTlsEnabled,
        RelayTlsServerName = o.RelayTlsServerName,
        RdpHost = o.RdpHost,
        RdpPort = o.RdpPort,
        BillingEntitlementApiBaseUrl = o.BillingEntitlementApiBaseUrl,
        BillingInternalApiKey = o.BillingInternalApiKey,
        BillingEntitlementCacheSeconds = o.BillingEntitlementCacheSeconds,
        BillingFreeMaxConcurrentSessions = o.BillingFreeMaxConcurrentSessions,
        BillingFreeMaxSessionDurationMinutes = o.BillingFreeMaxSessionDurationMinutes,
        BillingFreeSessionCooldownMinutes = o.BillingFreeSessionCooldownMinutes,
        BillingSessionWarningMinutesBeforeEnd = o.BillingSessionWarningMinutesBeforeEnd,
        ScreenViewSecurityPolicy = o.ScreenViewSecurityPolicy,
        WebRtcStunUrls = o.WebRtcStunUrls is { Length: > 0 } ? (string[])o.WebRtcStunUrls.Clone() : Array.Empty<string>(),
        RdpIdentityEnforcementEnabled = o.RdpIdentityEnforcementEnabled,
        RdpIdentityEnforcementPollIntervalSeconds = o.RdpIdentityEnforcementPollIntervalSeconds,
        RdpIdentityEnforcementGraceSeconds = o.RdpIdentityEnforcementGraceSeconds,
        LinuxScreenViewEnabled = o.LinuxScreenViewEnabled,
        LinuxFileManagerEnabled = o.LinuxFileManagerEnabled,
        LinuxTerminalOnly = o.LinuxTerminalOnly,
        LinuxTerminalUser = o.LinuxTerminalUser,
    };
}

/// <summary>
/// Wraps an already-constructed <see cref="IHostedService"/> instance without constructing it again.
/// </summary>
internal sealed class ExistingHostedServiceRunner<T>(T inner) : IHostedService where T : class, IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken) => inner.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => inner.StopAsync(cancellationToken);
}

internal static class HostedServiceRegistration
{
    internal static void AddExisting(IServiceCollection services, IHostedService instance)
    {
        var innerType = instance.GetType();
        var runnerType = typeof(ExistingHostedServiceRunner<>).MakeGenericType(innerType);
        // The runner is built here around the existing instance and registered as a singleton of
        // its closed generic type; the reflected call then adds the hosted-service entry that
        // resolves it.
        services.AddSingleton(runnerType, Activator.CreateInstance(runnerType, instance)!);
        typeof(HostedServiceRegistration)
            .GetMethod(nameof(RegisterRunner), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(runnerType)
            .Invoke(null, new object[] { services });
    }

    /// <summary>
    /// The factory returns the singleton registered by AddExisting, so the host gets the wrapper
    /// around the caller's instance rather than a newly constructed object.
    /// </summary>
    private static void RegisterRunner<TRunner>(IServiceCollection services) where TRunner : class, IHostedService
        => services.AddHostedService(sp => sp.GetRequiredService<TRunner>());
}
