using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZenroTec.Update;

namespace ZenroTec.Agent.Service;

/// <summary>
/// Update loop of the agent service: heartbeat, check, download + SHA-256 check, then
/// <c>ZenroTec.Updater</c> (staged next to the package) installs the package and writes
/// <c>data/update-result.json</c>, which the next heartbeat reports. Server address and key come from the
/// <c>Update</c> configuration section (<c>Update:BaseUrl</c>, <c>Update:ApiKey</c>, any other
/// <see cref="UpdateClientOptions"/> member); without a base address the loop does not run.
/// </summary>
internal sealed class AgentServiceUpdateHostedService : BackgroundService
{
    private const string ServiceName = "ZenroTec Agent Service";
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

    private readonly UpdateClientService _updateClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AgentServiceUpdateHostedService> _logger;

    public AgentServiceUpdateHostedService(
        UpdateClientService updateClient,
        IConfiguration configuration,
        ILogger<AgentServiceUpdateHostedService> logger)
    {
        _updateClient = updateClient;
        _configuration = configuration;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var options = BuildOptions();
        if (string.IsNullOrWhiteSpace(options.BaseUrl))
        {
            _logger.LogInformation("Проверка обновлений отключена: не задан Update:BaseUrl.");
            return;
        }

        await Task.Delay(FirstCheckDelay, stoppingToken).ConfigureAwait(false);
        using var timer = new PeriodicTimer(CheckInterval);
        do
        {
            await RunOnceAsync(options, stoppingToken).ConfigureAwait(false);
        }
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
    }

    private async Task RunOnceAsync(UpdateClientOptions options, CancellationToken cancellationToken)
    {
        try
        {
            await _updateClient.SendHeartbeatAsync(options, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Не удалось отправить heartbeat обновлений.");
        }

        try
        {
            var update = await _updateClient.CheckForUpdateAsync(options, cancellationToken).ConfigureAwait(false);
            if (update == null ||
                string.IsNullOrWhiteSpace(update.LatestVersion) ||
                string.Equals(update.LatestVersion, options.CurrentVersion, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _logger.LogInformation("Доступно обновление агента {Version} (текущая {CurrentVersion}).", update.LatestVersion, options.CurrentVersion);
            await _updateClient.DownloadAndLaunchInstallerAsync(options, update, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Не удалось проверить или установить обновление агента.");
        }
    }

    internal UpdateClientOptions BuildOptions()
    {
        var options = new UpdateClientOptions();
        _configuration.GetSection("Update").Bind(options);

        if (string.IsNullOrWhiteSpace(options.Product))
            options.Product = UpdateApiConstants.AgentProduct;
        if (string.IsNullOrWhiteSpace(options.ClientId))
            options.ClientId = WindowsMachineId.GetMachineGuid();
        if (string.IsNullOrWhiteSpace(options.ClientName))
            options.ClientName = Environment.MachineName;
        if (string.IsNullOrWhiteSpace(options.CurrentVersion))
            options.CurrentVersion = ApplicationVersionProvider.GetCurrentVersion<AgentServiceUpdateHostedService>();
        if (string.IsNullOrWhiteSpace(options.MachineName))
            options.MachineName = Environment.MachineName;
        if (string.IsNullOrWhiteSpace(options.OSVersion))
            options.OSVersion = Environment.OSVersion.VersionString;
        if (string.IsNullOrWhiteSpace(options.ApplicationDirectory))
            // Without the trailing separator: 006 quotes the value, and "…\" would escape the closing quote.
            options.ApplicationDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        if (string.IsNullOrWhiteSpace(options.ExecutablePath))
            options.ExecutablePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ZenroTec.Agent.Service.exe");
        if (string.IsNullOrWhiteSpace(options.WindowsServiceName))
        {
            // The service keeps running after it starts the updater; msiexec (msi) or sc.exe (zip) stops
            // and starts it, so the updater has no process of ours to wait for (process id 0).
            options.WindowsServiceName = ServiceName;
            options.RestartWindowsServiceAfterUpdate = true;
        }

        return options;
    }
}
