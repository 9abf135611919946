using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol;
using ZenroTec.Viewer.Services;
using ZenroTec.Wpf.Commands;

namespace ZenroTec.Viewer.ViewModels;

/// <summary>
/// View model of one RDP session: preflight, the local tunnel (<see cref="TunnelService"/>), mstsc
/// pointed at its port (<see cref="MstscLauncher"/>), and the HUD line (<see cref="RdpTunnelHud"/>).
/// When mstsc exits the tunnel closes; when the tunnel loses its session while mstsc still runs,
/// the state says so (mstsc reconnects through a new tunnel session by itself). An offline agent is
/// retried every 15 s while the auto-retry option is on.
/// </summary>
internal sealed class MainViewModel : INotifyPropertyChanged, IViewerSessionController
{
    private static readonly TimeSpan OfflineRetryDelay = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan HudInterval = TimeSpan.FromSeconds(1);

    private readonly TunnelService _tunnel;
    private readonly ViewerConnectionParams _connection;
    private readonly AgentAvailabilityService _availability;
    private readonly ILogger<MainViewModel> _logger;
    private readonly Func<Task> _chooseAnotherConnectionAsync;
    private readonly Func<bool> _canChooseAnotherConnection;
    private readonly Action<bool> _updateAutoRetryPreference;
    private readonly Action? _onConnected;
    private readonly DispatcherTimer _hudTimer;
    private CancellationTokenSource? _sessionCts;
    private Process? _mstsc;
    private bool _autoConnectTriggered;
    private bool _isConnecting;
    private bool _isConnected;
    private bool _isDisconnecting;
    private bool _isChoosingAnotherConnection;
    private bool _hasError;
    private bool _autoRetryOffline;
    private string _stateTitle = "Готово к подключению";
    private string _statusMessage = "Подготавливаем RDP-подключение.";
    private string _hudConnection = "—";
    private string _hudSpeed = "—";
    private string _hudDuration = "—";
    private string _hudTooltip = "";
    private long _hudReceived;
    private long _hudSent;
    private DateTime _hudSampledAt;

    public MainViewModel(
        TunnelService tunnel,
        ViewerConnectionParams connection,
        AgentAvailabilityService availability,
        ILogger<MainViewModel> logger,
        Func<Task> chooseAnotherConnectionAsync,
        Func<bool> canChooseAnotherConnection,
        Action<bool> updateAutoRetryPreference,
        Action? onConnected = null,
        bool initialAutoRetryOffline = false)
    {
        _tunnel = tunnel;
        _connection = connection;
        _availability = availability;
        _logger = logger;
        _chooseAnotherConnectionAsync = chooseAnotherConnectionAsync;
        _canChooseAnotherConnection = canChooseAnotherConnection;
        _updateAutoRetryPreference = updateAutoRetryPreference;
        _onConnected = onConnected;
        _autoRetryOffline = initialAutoRetryOffline;
        _tunnel.StatusChanged += OnTunnelStatusChanged;
        _hudTimer = new DispatcherTimer { Interval = HudInterval };
        _hudTimer.Tick += (_, _) => RefreshHud();

        ConnectCommand = new RelayCommand(_ => StartSessionAsync(), _ => !_isConnecting && !_isConnected && !_isChoosingAnotherConnection);
        DisconnectCommand = new RelayCommand(_ => DisconnectAsync("user_command"), _ => _isConnecting || _isConnected);
        ChooseAnotherConnectionCommand = new RelayCommand(_ => ChooseAnotherConnectionAsync(), _ => !_isChoosingAnotherConnection && _canChooseAnotherConnection());
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public RelayCommand ConnectCommand { get; }
    public RelayCommand DisconnectCommand { get; }
    public RelayCommand ChooseAnotherConnectionCommand { get; }

    public string DisplayName => string.IsNullOrWhiteSpace(_connection.DisplayName) ? "Удалённый рабочий стол" : _connection.DisplayName;

    public bool IsConnected => _isConnected;

    public bool IsConnecting
    {
        get => _isConnecting;
        private set => SetField(ref _isConnecting, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetField(ref _hasError, value);
    }

    public string StateTitle
    {
        get => _stateTitle;
        private set => SetField(ref _stateTitle, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set => SetField(ref _statusMessage, value);
    }

    /// <summary>Bound two-way; the choice is saved in the preferences at once.</summary>
    public bool AutoRetryOffline
    {
        get => _autoRetryOffline;
        set
        {
            if (SetField(ref _autoRetryOffline, value))
            {
                _updateAutoRetryPreference(value);
            }
        }
    }

    public string HudConnection
    {
        get => _hudConnection;
        private set => SetField(ref _hudConnection, value);
    }

    public string HudSpeed
    {
        get => _hudSpeed;
        private set => SetField(ref _hudSpeed, value);
    }

    public string HudDuration
    {
        get => _hudDuration;
        private set => SetField(ref _hudDuration, value);
    }

    public string HudTooltip
    {
        get => _hudTooltip;
        private set => SetField(ref _hudTooltip, value);
    }

    public void StartAutoConnect()
    {
        if (_autoConnectTriggered)
        {
            return;
        }

        _autoConnectTriggered = true;
        _ = StartSessionAsync();
    }

    public Task PrepareForShutdownAsync() => DisconnectAsync("application_shutdown");

    public void Dispose()
    {
        _hudTimer.Stop();
        _tunnel.StatusChanged -= OnTunnelStatusChanged;
        _sessionCts?.Cancel();
        _sessionCts?.Dispose();
        _sessionCts = null;
        DetachMstsc();
    }

    /// <summary>
    /// Preflight, tunnel, mstsc. An offline agent with auto-retry on waits 15 s and tries again until
    /// the agent answers, the user disconnects, or the option is turned off.
    /// </summary>
    private async Task StartSessionAsync()
    {
        if (_isConnecting || _isConnected || _isChoosingAnotherConnection)
        {
            return;
        }

        _sessionCts?.Cancel();
        _sessionCts?.Dispose();
        _sessionCts = new CancellationTokenSource();
        var ct = _sessionCts.Token;
        SetBusy("Подключаемся", "Проверяем доступность устройства…");
        try
        {
            while (true)
            {
                var preflight = await _availability.CheckPreflightAsync(_connection, ct).ConfigureAwait(true);
                if (preflight.CanConnect)
                {
                    break;
                }

                if (_autoRetryOffline && string.Equals(preflight.ErrorCode, ViewerErrorCodes.AgentOffline, StringComparison.Ordinal))
                {
                    StatusMessage = $"{preflight.UserMessage} Повторная попытка через {(int)OfflineRetryDelay.TotalSeconds} с.";
                    await Task.Delay(OfflineRetryDelay, ct).ConfigureAwait(true);
                    continue;
                }

                SetFailed(ViewerErrorMessages.GetFailureTitle(preflight.ErrorCode ?? ""), preflight.UserMessage);
                return;
            }

            StatusMessage = "Открываем RDP-туннель…";
            var port = await _tunnel.StartAsync(_connection, ct).ConfigureAwait(true);
            StatusMessage = "Запускаем подключение к удалённому рабочему столу…";
            var mstsc = MstscLauncher.LaunchToLocalPort(port, _connection);
            _mstsc = mstsc;
            mstsc.EnableRaisingEvents = true;
            mstsc.Exited += OnMstscExited;
            if (mstsc.HasExited)
            {
                OnMstscExited(mstsc, EventArgs.Empty);
            }

            HasError = false;
            StateTitle = "Подключено";
            StatusMessage = "Удалённый рабочий стол открыт в окне подключения.";
            IsConnecting = false;
            SetConnected(true);
            _hudReceived = 0;
            _hudSent = 0;
            _hudSampledAt = DateTime.UtcNow;
            _hudTimer.Start();
            _onConnected?.Invoke();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            if (!_isDisconnecting)
            {
                ResetToIdle("Подключение остановлено.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RDP session failed to start");
            await _tunnel.StopAsync().ConfigureAwait(true);
            var code = (ex as TunnelConnectionException)?.ErrorCode;
            SetFailed(code is null ? "Подключение не удалось" : ViewerErrorMessages.GetFailureTitle(code), TunnelService.GetUserFacingMessage(ex));
        }
    }

    private async Task DisconnectAsync(string reason)
    {
        if (_isDisconnecting)
        {
            return;
        }

        _logger.LogInformation("RDP session disconnect: reason={Reason}", reason);
        _isDisconnecting = true;
        try
        {
            _sessionCts?.Cancel();
            _hudTimer.Stop();
            var mstsc = DetachMstsc();
            if (mstsc is not null && reason != "mstsc_exited")
            {
                try
                {
                    if (!mstsc.HasExited)
                    {
                        mstsc.CloseMainWindow();
                    }
                }
                catch
                {
                }
            }

            await _tunnel.StopAsync().ConfigureAwait(true);
            ResetToIdle(reason == "mstsc_exited" ? "Окно удалённого рабочего стола закрыто." : "Подключение завершено.");
        }
        finally
        {
            _isDisconnecting = false;
            RaiseCommandStates();
        }
    }

    private async Task ChooseAnotherConnectionAsync()
    {
        if (_isChoosingAnotherConnection)
        {
            return;
        }

        _isChoosingAnotherConnection = true;
        RaiseCommandStates();
        try
        {
            await _chooseAnotherConnectionAsync().ConfigureAwait(true);
        }
        finally
        {
            _isChoosingAnotherConnection = false;
            RaiseCommandStates();
        }
    }

    private void OnMstscExited(object? sender, EventArgs e) =>
        Dispatch(() =>
        {
            if (ReferenceEquals(sender, _mstsc))
            {
                _ = DisconnectAsync("mstsc_exited");
            }
        });

    private void OnTunnelStatusChanged(string message) =>
        Dispatch(() =>
        {
            if (TunnelProgressMessages.IsSessionLost(message))
            {
                if (_isConnected)
                {
                    StatusMessage = "Соединение с удалённым компьютером прервано. Подключение восстановится при повторной попытке RDP.";
                }

                return;
            }

            if (TunnelProgressMessages.TryParseRelayError(message, out var code, out var userMessage))
            {
                if (_isConnected)
                {
                    StatusMessage = userMessage;
                    return;
                }

                SetFailed(ViewerErrorMessages.GetFailureTitle(code ?? ""), userMessage);
                return;
            }

            if (_isConnecting)
            {
                StatusMessage = message;
            }
        });

    private void RefreshHud()
    {
        var now = DateTime.UtcNow;
        var snapshot = _tunnel.GetHudSnapshot(now - _hudSampledAt, _hudReceived, _hudSent, out _hudReceived, out _hudSent);
        _hudSampledAt = now;
        HudConnection = RdpTunnelHud.FormatConnectionLabel(snapshot.IsDirect);
        HudSpeed = RdpTunnelHud.FormatSpeedLabel(snapshot);
        HudDuration = RdpTunnelHud.FormatDurationLabel(snapshot);
        HudTooltip = RdpTunnelHud.FormatTooltip(snapshot);
    }

    private Process? DetachMstsc()
    {
        var mstsc = _mstsc;
        _mstsc = null;
        if (mstsc is not null)
        {
            mstsc.Exited -= OnMstscExited;
        }

        return mstsc;
    }

    private void SetBusy(string title, string message)
    {
        StateTitle = title;
        StatusMessage = message;
        HasError = false;
        IsConnecting = true;
        SetConnected(false);
    }

    private void ResetToIdle(string message)
    {
        StateTitle = "Готово к подключению";
        StatusMessage = message;
        HasError = false;
        IsConnecting = false;
        SetConnected(false);
        ClearHud();
    }

    private void SetFailed(string title, string message)
    {
        StateTitle = title;
        StatusMessage = message;
        HasError = true;
        IsConnecting = false;
        SetConnected(false);
        ClearHud();
    }

    private void ClearHud()
    {
        HudConnection = "—";
        HudSpeed = "—";
        HudDuration = "—";
        HudTooltip = "";
    }

    private void SetConnected(bool value)
    {
        if (_isConnected == value)
        {
            RaiseCommandStates();
            return;
        }

        _isConnected = value;
        OnPropertyChanged(nameof(IsConnected));
        RaiseCommandStates();
    }

    private void RaiseCommandStates()
    {
        ConnectCommand.RaiseCanExecuteChanged();
        DisconnectCommand.RaiseCanExecuteChanged();
        ChooseAnotherConnectionCommand.RaiseCanExecuteChanged();
    }

    private static void Dispatch(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
