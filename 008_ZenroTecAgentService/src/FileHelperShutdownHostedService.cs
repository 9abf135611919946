using Microsoft.Extensions.Hosting;

namespace ZenroTec.Agent.Service;

/// <summary>
/// Exists only to call StopAll when the host stops.
/// </summary>
internal sealed class FileHelperShutdownHostedService : IHostedService
{
    private readonly FileHelperSessionManager _fileHelperSessions;

    public FileHelperShutdownHostedService(FileHelperSessionManager fileHelperSessions)
    {
        _fileHelperSessions = fileHelperSessions;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // At service shutdown there is nothing left keeping a helper alive, so
        // terminate every still-running file helper process tree.
        _fileHelperSessions.StopAll();
        return Task.CompletedTask;
    }
}
