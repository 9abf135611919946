/*
 * Registers a hosted service that has already been built with the DI container. It wraps the
 * service in ExistingHostedServiceRunner, closed over the service's runtime type, registers that
 * runner as a singleton, and adds a hosted-service entry that resolves the same singleton.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ZenroTec.Agent;

internal static class HostedServiceRegistration
{
    internal static void AddExisting(IServiceCollection services, IHostedService instance)
    {
        var runnerType = typeof(ExistingHostedServiceRunner<>).MakeGenericType(instance.GetType());
        var runner = Activator.CreateInstance(runnerType, instance);

        services.AddSingleton(runnerType, runner!);
        // Reflection is needed because RegisterRunner is generic and the runner type is only known
        // at runtime. Its factory returns the singleton registered above, so the host starts the
        // same wrapped instance.
        typeof(HostedServiceRegistration)
            .GetMethod(nameof(RegisterRunner), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .MakeGenericMethod(runnerType)
            .Invoke(null, [services]);
    }

    private static void RegisterRunner<TRunner>(IServiceCollection services)
        where TRunner : class, IHostedService
    {
        services.AddHostedService(sp => sp.GetRequiredService<TRunner>());
    }
}
