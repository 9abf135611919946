using System.Text;
using Microsoft.Extensions.Options;
using ZenroTec.AuditLog;

namespace ZenroTec.Agent.Linux;

/// <summary>
/// zenrotec-agent: the root daemon (systemd unit zenrotec-agent) by default; the verbs ctl,
/// export-connection-file and gnome-rdp-refresh-credentials; the console menu when started under
/// the name zenrotec-agent-console.
/// </summary>
internal static class Program
{
    internal const string ConsoleCommandName = "zenrotec-agent-console";

    public static async Task<int> Main(string[] args)
    {
        if (LinuxCommandLine.IsControlProxy(args))
            return await LinuxPrivilegedControlCommand.RunAsync().ConfigureAwait(false);
        if (GnomeRdpRefreshCommand.IsRequested(args))
            return await GnomeRdpRefreshCommand.RunAsync(args).ConfigureAwait(false);
        if (LinuxCommandLine.TryParseExport(args, out var export))
            return LinuxConnectionFileExporter.Run(export);
        if (IsStartedAs(ConsoleCommandName))
            return await LinuxAgentTuiCommand.RunAsync().ConfigureAwait(false);

        using var host = BuildDaemonHost(args);
        await host.RunAsync().ConfigureAwait(false);
        return 0;
    }

    internal static IHost BuildDaemonHost(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddSystemd();

        var platform = LinuxPlatformServices.Instance;
        builder.Services.AddSingleton<IOptions<AgentOptions>>(Options.Create(LinuxAgentOptionsLoader.Load()));
        builder.Services.AddSingleton<IAgentPlatformServices>(platform);
        builder.Services.AddSingleton<IAgentPathLayout>(platform);
        builder.Services.AddSingleton<LinuxAgentNotifier>();
        builder.Services.AddSingleton<IAgentConnectionNotifier>(services => services.GetRequiredService<LinuxAgentNotifier>());
        builder.Services.AddSingleton<IAgentTelemetryProvider>(services => services.GetRequiredService<LinuxAgentNotifier>());
        builder.Services.AddSingleton<IAgentRdpIdentityEnforcer>(NullAgentRdpIdentityEnforcer.Instance);
        builder.Services.AddSingleton<ITerminalSessionLauncher, LinuxTerminalSessionLauncher>();
        builder.Services.AddSingleton<LinuxSessionProcessLauncher>();
        builder.Services.AddSingleton<LinuxCaptureSessionManager>();
        builder.Services.AddSingleton<LinuxFileHelperSessionManager>();
        builder.Services.AddSingleton<LinuxCaptureChatService>();
        builder.Services.AddSingleton<GnomeRdpPreparationService>();
        builder.Services.AddSingleton<LinuxScreenViewSecurityService>();
        builder.Services.AddSingleton<LinuxAccountBindingService>();

        builder.Services.AddHostedService<LinuxAgentControlSocketHostedService>();
        builder.Services.AddHostedService<LinuxAccountBindingHostedService>();
        builder.Services.AddHostedService<LinuxScreenViewSecurityHostedService>();
        builder.Services.AddHostedService<AgentHostedService>();
        builder.Services.AddHostedService<AgentDirectViewerHostedService>();

        // As the shared agent host does: the service name is set before the file logger reads it.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("LOG_SERVICE_NAME")))
            Environment.SetEnvironmentVariable("LOG_SERVICE_NAME", "Agent");
        builder.Logging.AddGlobalLoggerProvider();
        return builder.Build();
    }

    /// <summary>
    /// argv[0] as the process was started (a symlink or copy named zenrotec-agent-console), read
    /// from /proc because .NET reports the assembly path instead.
    /// </summary>
    private static bool IsStartedAs(string name)
    {
        try
        {
            var commandLine = File.ReadAllBytes("/proc/self/cmdline");
            var end = Array.IndexOf(commandLine, (byte)0);
            var argv0 = Encoding.UTF8.GetString(commandLine, 0, end < 0 ? commandLine.Length : end);
            return string.Equals(Path.GetFileName(argv0), name, StringComparison.Ordinal);
        }
        catch (IOException)
        {
            return false;
        }
    }
}
