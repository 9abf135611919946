using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using ZenroTec.Update;

namespace ZenroTec.Viewer;

/// <summary>
/// The viewer's updates over 006's <see cref="UpdateClientService"/>: a heartbeat and a check every
/// six hours; a newer version is downloaded and unpacked at once (progress to the picker, a toast
/// when done) and installed by <c>ZenroTec.UpdateInstaller</c> when this viewer exits. The exiting
/// viewer writes the shutdown request, so other running viewers see it and exit too
/// (<see cref="ForceExitForUpdate"/>); their windows close without the usual confirmation.
/// </summary>
internal sealed partial class ViewerUpdateCoordinator : IDisposable
{
    private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
    private static readonly TimeSpan ShutdownPollInterval = TimeSpan.FromSeconds(30);

    private readonly UpdateClientService _updates;
    private readonly ViewerUpdateContext _context;
    private readonly ILogger<ViewerUpdateCoordinator> _logger;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sync = new();
    private Task? _loop;
    private PreparedViewerUpdate? _prepared;
    private double? _activeProgress;
    private bool _closedForUpdate;
    private bool _disposed;

    public ViewerUpdateCoordinator(UpdateClientService updates, ViewerUpdateContext context, ILogger<ViewerUpdateCoordinator> logger)
    {
        _updates = updates;
        _context = context;
        _logger = logger;
        Options = CreateOptions();
    }

    /// <summary>Called on the UI side to end the app for an install started by another viewer.</summary>
    public Action? ForceExitForUpdate { get; set; }

    /// <summary>Download progress 0..1 for the picker; null = nobody listens.</summary>
    public IProgress<double>? DownloadProgress { get; set; }

    /// <summary>Called with the version once an update is downloaded and ready to install.</summary>
    public Action<string>? DownloadCompleted { get; set; }

    /// <summary>What this viewer tells the update server and where it is installed.</summary>
    internal UpdateClientOptions Options { get; }

    /// <summary>Whether the viewer that wrote a shutdown request still runs; null: a process named ZenroTec.Viewer.</summary>
    internal Func<int, bool>? IsViewerLeaderAlive { get; set; }

    internal PreparedViewerUpdate? PreparedUpdate
    {
        get
        {
            lock (_sync)
            {
                return _prepared;
            }
        }
    }

    public void Start()
    {
        lock (_sync)
        {
            if (_loop is not null || _disposed)
            {
                return;
            }

            _loop = Task.Run(() => RunAsync(_cts.Token));
        }
    }

    public bool TryGetActiveDownloadProgress(out double progress)
    {
        lock (_sync)
        {
            progress = _activeProgress ?? 0;
            return _activeProgress.HasValue;
        }
    }

    /// <summary>The window closed because an update shuts the viewers down: nothing is installed from here.</summary>
    public void NotifyClosedForUpdate()
    {
        _closedForUpdate = true;
        _logger.LogInformation("Viewer window closed for an update install.");
    }

    /// <summary>On exit: a prepared update is installed (see <see cref="InstallPreparedUpdateOnExit"/>).</summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        _cts.Cancel();
        InstallPreparedUpdateOnExit();
    }

    /// <summary>
    /// Launches the update installer for the prepared update, after the shutdown request for the other
    /// viewers is written; a launch that fails takes the request back so they keep running. Nothing
    /// happens without a prepared update or when this viewer is itself closing for another's install.
    /// </summary>
    internal bool InstallPreparedUpdateOnExit()
    {
        var prepared = PreparedUpdate;
        if (prepared is null || _closedForUpdate)
        {
            return false;
        }

        try
        {
            ViewerUpdateInstallSupport.WriteShutdownRequest(Options.ApplicationDirectory, prepared.Version, Environment.ProcessId);
            if (string.IsNullOrWhiteSpace(Options.UpdateInstallerPath))
            {
                PrepareUpdateInstaller(Options);
            }

            return _updates.LaunchPreparedViewerUpdate(Options, prepared);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Viewer update {Version} could not be launched.", prepared.Version);
            ViewerUpdateInstallSupport.TryDeleteShutdownRequest(Options.ApplicationDirectory);
            return false;
        }
    }

    /// <summary>Unpacks the installer the viewer carries (a program cannot replace the folder it runs from).</summary>
    partial void PrepareUpdateInstaller(UpdateClientOptions options);

    private async Task RunAsync(CancellationToken ct)
    {
        var nextCheck = DateTimeOffset.UtcNow + FirstCheckDelay;
        try
        {
            await AdoptPendingUpdateAsync(ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                if (ExitIfAnotherViewerInstalls())
                {
                    return;
                }

                if (DateTimeOffset.UtcNow >= nextCheck)
                {
                    nextCheck = DateTimeOffset.UtcNow + CheckInterval;
                    await CheckAndDownloadAsync(ct).ConfigureAwait(false);
                }

                var untilCheck = nextCheck - DateTimeOffset.UtcNow;
                await Task.Delay(untilCheck > TimeSpan.Zero && untilCheck < ShutdownPollInterval ? untilCheck : ShutdownPollInterval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Viewer update loop stopped.");
        }
    }

    /// <summary>An update an earlier run downloaded (its pending flag still valid) installs on this exit, if newer.</summary>
    internal async Task AdoptPendingUpdateAsync(CancellationToken ct)
    {
        var pending = await _updates.TryGetPendingViewerUpdateAsync(Options, ct).ConfigureAwait(false);
        if (pending is not null && IsNewer(pending.Version, Options.CurrentVersion))
        {
            SetPrepared(pending);
        }
    }

    /// <summary>Another live viewer is installing an update: this one exits without installing anything itself.</summary>
    internal bool ExitIfAnotherViewerInstalls()
    {
        var shutdown = ViewerUpdateInstallSupport.TryReadActiveShutdownRequest(Options.ApplicationDirectory, IsViewerLeaderAlive);
        if (shutdown is null || shutdown.LeaderProcessId == Environment.ProcessId)
        {
            return false;
        }

        _logger.LogInformation("Another viewer installs update {Version}; this viewer exits.", shutdown.Version);
        _closedForUpdate = true;
        ForceExitForUpdate?.Invoke();
        return true;
    }

    /// <summary>Heartbeat, then (unless an update is already prepared) check, download and unpack a newer version.</summary>
    internal async Task CheckAndDownloadAsync(CancellationToken ct)
    {
        var options = Options;
        try
        {
            await _updates.SendHeartbeatAsync(options, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogInformation(ex, "Update heartbeat failed.");
        }

        if (PreparedUpdate is not null)
        {
            return;
        }

        try
        {
            var update = await _updates.CheckForUpdateAsync(options, ct).ConfigureAwait(false);
            if (update is null || !IsNewer(update.LatestVersion, options.CurrentVersion) || string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                return;
            }

            lock (_sync)
            {
                _activeProgress = 0;
            }

            var progress = new InlineProgress(value =>
            {
                lock (_sync)
                {
                    _activeProgress = value;
                }

                DownloadProgress?.Report(value);
            });
            var prepared = await _updates.PrepareViewerUpdateAsync(options, update, ct, progress).ConfigureAwait(false);
            if (prepared is not null)
            {
                SetPrepared(prepared);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Viewer update check or download failed.");
        }
        finally
        {
            lock (_sync)
            {
                _activeProgress = null;
            }
        }
    }

    private void SetPrepared(PreparedViewerUpdate prepared)
    {
        lock (_sync)
        {
            _prepared = prepared;
        }

        _logger.LogInformation("Viewer update {Version} is ready; it installs when the viewer exits (profile {Profile}).", prepared.Version, _context.CurrentProfile?.DisplayName ?? "-");
        DownloadCompleted?.Invoke(prepared.Version);
    }

    internal static bool IsNewer(string? candidate, string? current) =>
        Version.TryParse(candidate?.Trim(), out var next) && (!Version.TryParse(current?.Trim(), out var now) || next > now);

    private static UpdateClientOptions CreateOptions()
    {
        var appDirectory = AppContext.BaseDirectory;
        return new UpdateClientOptions
        {
            BaseUrl = RelayWebAddress.BuildBaseUrl(ViewerBuildConstants.RelayWebHost, ViewerBuildConstants.RelayWebPort),
            ApiKey = ViewerBuildConstants.UpdateApiKey,
            Product = UpdateApiConstants.ViewerProduct,
            ClientId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName)))[..32].ToLowerInvariant(),
            ClientName = Environment.UserName,
            CurrentVersion = ApplicationVersionProvider.GetCurrentVersion<ViewerUpdateCoordinator>(),
            MachineName = Environment.MachineName,
            OSVersion = Environment.OSVersion.VersionString,
            ApplicationDirectory = appDirectory,
            ExecutablePath = Environment.ProcessPath ?? Path.Combine(appDirectory, "ZenroTec.Viewer.exe"),
            ProcessId = Environment.ProcessId,
            PackageKind = "zip",
        };
    }

    /// <summary>
    /// Reports on the downloading thread (<see cref="Progress{T}"/> would post to whatever context
    /// started the check); the picker's own progress sink moves it to the UI thread.
    /// </summary>
    private sealed class InlineProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
