/*
 * Builds the agent's host. It fills in a default LOG_SERVICE_NAME, runs the host as a Windows
 * service, sends logs only through the global logger provider at Information and above, and
 * registers the shared singletons and hosted services that form the agent.
 */
using ZenroTec.AuditLog;
using ZenroTec.Update;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

internal static class AgentServiceHostFactory
{
    internal static HostApplicationBuilder CreateApplicationBuilder(string[] args)
    {
        // The default is applied only when the variable is missing or blank, so a value supplied
        // by the environment is kept. It is set before the builder and logging are created.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LOG_SERVICE_NAME")))
        {
            Environment.SetEnvironmentVariable("LOG_SERVICE_NAME", "AgentService");
        }

        var builder = Host.CreateApplicationBuilder(args);
        builder.Services.AddWindowsService(options => options.ServiceName = "ZenroTec Agent Service");
        // Clearing the default providers leaves the global provider as the only log output.
        builder.Logging.ClearProviders();
        builder.Logging.AddGlobalLoggerProvider();
        builder.Logging.SetMinimumLevel(LogLevel.Information);

        builder.Services.AddSingleton<AgentServiceRuntime>();
        builder.Services.AddSingleton<UpdateClientService>();
        // The generic host starts hosted services in registration order and stops them in reverse
        // order.
        builder.Services.AddHostedService<AgentLifecycleHostedService>();
        builder.Services.AddSingleton<CaptureSessionManager>();
        builder.Services.AddSingleton<FileHelperSessionManager>();
        builder.Services.AddHostedService<FileHelperShutdownHostedService>();
        builder.Services.AddHostedService<AgentControlPipeHostedService>();
        builder.Services.AddHostedService<AgentServiceUpdateHostedService>();
        builder.Services.AddHostedService<UserSessionNotifierHostedService>();
        return builder;
    }
}
