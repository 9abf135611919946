using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

/// <summary>
/// Starts the agent host when the service starts and stops it with the service; meanwhile keeps
/// the portal-backed status fresh: screen-view approvals every 2 s, account binding and screen
/// access code every 5 min.
/// </summary>
internal sealed class AgentLifecycleHostedService : BackgroundService
{
    private static readonly TimeSpan ApprovalsInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan BindingInterval = TimeSpan.FromMinutes(5);
    private readonly AgentServiceRuntime _runtime;
    private readonly ILogger<AgentLifecycleHostedService> _logger;

    public AgentLifecycleHostedService(AgentServiceRuntime runtime, ILogger<AgentLifecycleHostedService> logger)
    {
        _runtime = runtime;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await _runtime.StartAsync(stoppingToken).ConfigureAwait(false);
            _logger.LogInformation("Agent host started.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The service keeps running so the tray can show the reason over the control pipe.
            _logger.LogError(ex, "Agent host failed to start.");
            _runtime.Notifier.SetRuntimeError("Не удалось запустить агент: " + ex.Message);
        }

        await _runtime.Portal.RefreshAccountBindingAsync(stoppingToken).ConfigureAwait(false);
        var nextBindingRefresh = DateTimeOffset.UtcNow + BindingInterval;
        using var timer = new PeriodicTimer(ApprovalsInterval);
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            if (DateTimeOffset.UtcNow >= nextBindingRefresh)
            {
                nextBindingRefresh = DateTimeOffset.UtcNow + BindingInterval;
                await _runtime.Portal.RefreshAccountBindingAsync(stoppingToken).ConfigureAwait(false);
                continue;
            }

            await _runtime.Portal.RefreshApprovalsAsync(false, stoppingToken).ConfigureAwait(false);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        await _runtime.StopAsync(cancellationToken).ConfigureAwait(false);
    }
}
