using Microsoft.Extensions.Hosting;

namespace ZenroTec.Agent;

/// <summary>Wrapper that forwards lifecycle calls to an already constructed hosted service.</summary>
internal sealed class ExistingHostedServiceRunner<T> : IHostedService
    where T : class, IHostedService
{
    /// <summary>
    /// Holds the service that was built before the container existed, so the host drives that same
    /// instance and never a second one.
    /// </summary>
    private readonly T _inner;

    public ExistingHostedServiceRunner(T inner)
    {
        _inner = inner;
    }

    public Task StartAsync(CancellationToken cancellationToken) => _inner.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => _inner.StopAsync(cancellationToken);
}
