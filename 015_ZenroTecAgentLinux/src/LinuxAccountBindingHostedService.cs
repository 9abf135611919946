/*
 * Keeps the account binding in sync for the host's lifetime: one refresh at startup, then one
 * every five minutes until the stopping token fires. RefreshAsync returns most failures as
 * results, but cancellation propagates and ends the loop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace ZenroTec.Agent.Linux;

internal sealed class LinuxAccountBindingHostedService : BackgroundService
{
    private readonly LinuxAccountBindingService _service;

    public LinuxAccountBindingHostedService(LinuxAccountBindingService service)
    {
        _service = service;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _service.RefreshAsync(stoppingToken).ConfigureAwait(false);
        using var timer = new PeriodicTimer(TimeSpan.FromMinutes(5));
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
        {
            await _service.RefreshAsync(stoppingToken).ConfigureAwait(false);
        }
    }
}
