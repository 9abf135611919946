using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Ui;

namespace ZenroTec.Agent.ViewModels;

/// <summary>
/// Main window of the agent app: the service status polled over the control pipe, the screen
/// access code, active sessions, RDP readiness of this machine, the create-connection form and
/// the settings dialog, whose result the service saves. Holds no WPF types; the window is an
/// owner object and the settings dialog a delegate.
/// </summary>
public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    internal static readonly TimeSpan StatusPollInterval = TimeSpan.FromSeconds(3);

    private const string ServiceUnavailableTitle = "Служба недоступна";
    private const string ServiceNotRespondingText = "Служба агента не отвечает.";

    private readonly IAgentControlClient _controlClient;
    private readonly IAgentDialogService _dialogs;
    private readonly Func<object?, AgentOptions?, AgentOptions?> _showSettings;
    private readonly CancellationTokenSource _cts = new();
    private object? _owner;
    private bool _pollStarted;
    private AgentServiceStatusDto? _status;
    private string _friendlyStatusTitle = AgentMainWindowText.MapFriendlyStatusTitle(null);
    private string _statusText = "";
    private string _statusGuidanceText = AgentMainWindowText.StatusGuidance;
    private string _footerStatusText = "";
    private bool _isScreenAccessCodeAvailable;
    private string _screenAccessCodeDisplay = AgentMainWindowText.FormatAccessCodeDisplay(null);
    private string _screenAccessCodeStatus = "";
    private string _screenAccessCodePlaceholder = AgentMainWindowText.MapScreenAccessCodePlaceholder(false);
    private string _screenViewAuthorizationModeText = AgentMainWindowText.FormatAuthorizationMode(null);
    private string _screenViewPinStatusText = AgentMainWindowText.FormatPinStatusText(false, null);
    private string _screenViewPin = "";
    private bool _isScreenViewPinAvailable;
    private string _sessionsEmptyTitle = "";
    private string _sessionsEmptyDetail = "";
    private bool _createConnectionEnabled;
    private string _createConnectionToolTip = AgentMainWindowText.MapCreateConnectionToolTip(false);
    private AgentRdpReadinessSummary _rdpSummary = new();

    public MainViewModel(
        IAgentControlClient controlClient,
        IAgentDialogService dialogs,
        CreateConnectionFileViewModel createConnection,
        Func<object?, AgentOptions?, AgentOptions?> showSettings)
    {
        _controlClient = controlClient;
        _dialogs = dialogs;
        _showSettings = showSettings;
        CreateConnection = createConnection;

        OpenSettingsCommand = new AsyncRelayCommand(_ => OpenSettingsAsync());
        CopyScreenAccessCodeCommand = new AsyncRelayCommand(
            _ =>
            {
                CopyScreenAccessCode();
                return Task.CompletedTask;
            },
            _ => IsScreenAccessCodeAvailable);
        RotateScreenAccessCodeCommand = new AsyncRelayCommand(_ => RotateScreenAccessCodeAsync(), _ => _status is not null);
        KickSessionCommand = new AsyncRelayCommand(KickSessionAsync);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public CreateConnectionFileViewModel CreateConnection { get; }

    public ObservableCollection<MainSessionItem> ActiveSessions { get; } = new();

    public ICommand OpenSettingsCommand { get; }

    public ICommand CopyScreenAccessCodeCommand { get; }

    public ICommand RotateScreenAccessCodeCommand { get; }

    public ICommand KickSessionCommand { get; }

    /// <summary>Token of the last status, for the connections the form registers.</summary>
    public string ViewerToken => _status?.ViewerToken ?? "";

    public string FriendlyStatusTitle { get => _friendlyStatusTitle; private set => SetField(ref _friendlyStatusTitle, value); }

    public string StatusText { get => _statusText; private set => SetField(ref _statusText, value); }

    public string StatusGuidanceText
    {
        get => _statusGuidanceText;
        private set
        {
            if (SetField(ref _statusGuidanceText, value))
            {
                OnPropertyChanged(nameof(HasStatusGuidance));
            }
        }
    }

    public bool HasStatusGuidance => !string.IsNullOrEmpty(StatusGuidanceText);

    public string FooterStatusText { get => _footerStatusText; private set => SetField(ref _footerStatusText, value); }

    public bool IsScreenAccessCodeAvailable { get => _isScreenAccessCodeAvailable; private set => SetField(ref _isScreenAccessCodeAvailable, value); }

    public string ScreenAccessCodeDisplay { get => _screenAccessCodeDisplay; private set => SetField(ref _screenAccessCodeDisplay, value); }

    public string ScreenAccessCodeStatus { get => _screenAccessCodeStatus; private set => SetField(ref _screenAccessCodeStatus, value); }

    public string ScreenAccessCodePlaceholder { get => _screenAccessCodePlaceholder; private set => SetField(ref _screenAccessCodePlaceholder, value); }

    public string ScreenViewAuthorizationModeText { get => _screenViewAuthorizationModeText; private set => SetField(ref _screenViewAuthorizationModeText, value); }

    public string ScreenViewPinStatusText { get => _screenViewPinStatusText; private set => SetField(ref _screenViewPinStatusText, value); }

    public string ScreenViewPin { get => _screenViewPin; private set => SetField(ref _screenViewPin, value); }

    public bool IsScreenViewPinAvailable { get => _isScreenViewPinAvailable; private set => SetField(ref _isScreenViewPinAvailable, value); }

    public bool ShowEmptySessionsHint => ActiveSessions.Count == 0;

    public string SessionsEmptyTitle { get => _sessionsEmptyTitle; private set => SetField(ref _sessionsEmptyTitle, value); }

    public string SessionsEmptyDetail { get => _sessionsEmptyDetail; private set => SetField(ref _sessionsEmptyDetail, value); }

    public bool CreateConnectionEnabled { get => _createConnectionEnabled; private set => SetField(ref _createConnectionEnabled, value); }

    public string CreateConnectionToolTip { get => _createConnectionToolTip; private set => SetField(ref _createConnectionToolTip, value); }

    public bool ShowRdpSummary => _rdpSummary.IsVisible;

    public AgentRdpStatusTone RdpSummaryTone => _rdpSummary.Tone;

    public string RdpSummaryTitle => _rdpSummary.Title;

    public string RdpSummaryDetail => _rdpSummary.Detail;

    /// <summary>The window owns the dialogs of this view model and of the create-connection form.</summary>
    public void AttachMainWindow(object window)
    {
        _owner = window;
        CreateConnection.AttachOwner(window);
    }

    /// <summary>Checks RDP on this machine, loads the connection list and starts the status poll.</summary>
    public void OnViewLoaded()
    {
        if (_pollStarted)
        {
            return;
        }

        _pollStarted = true;
        SetRdpSummary(AgentRdpReadinessText.BuildMachineSummary(AgentRdpReadinessChecker.EvaluateMachine()));
        _ = CreateConnection.RefreshConnectionsFromServiceAsync();
        _ = PollStatusAsync(_cts.Token);
    }

    public async Task RefreshStatusAsync()
    {
        AgentControlResponse? response;
        try
        {
            response = await _controlClient
                .SendAsync(new AgentControlRequest { Command = "get_status" }, _cts.Token)
                .ConfigureAwait(true);
        }
        catch (Exception) when (!_cts.IsCancellationRequested)
        {
            response = null;
        }

        ApplyStatus(response?.Status);
    }

    public void Dispose()
    {
        _cts.Cancel();
        CreateConnection.CancelCreation();
    }

    private async Task PollStatusAsync(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                await RefreshStatusAsync().ConfigureAwait(true);
                await Task.Delay(StatusPollInterval, cancellationToken).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // The window closed.
        }
    }

    /// <summary>A null status means the service did not answer.</summary>
    internal void ApplyStatus(AgentServiceStatusDto? status)
    {
        _status = status;
        var unavailable = status is null;
        var isRunning = status?.IsRunning ?? false;
        var isConnected = status?.IsConnected ?? false;
        var statusTitle = unavailable ? ServiceUnavailableTitle : status!.StatusTitle;

        FriendlyStatusTitle = AgentMainWindowText.MapFriendlyStatusTitle(statusTitle);
        StatusText = unavailable ? ServiceNotRespondingText : status!.StatusText;
        StatusGuidanceText = AgentMainWindowText.MapStatusGuidance(unavailable, isRunning, isConnected);
        FooterStatusText = AgentMainWindowText.MapFooterStatusText(isRunning, isConnected, statusTitle);

        IsScreenAccessCodeAvailable = status is { IsScreenAccessCodeAvailable: true } && !string.IsNullOrWhiteSpace(status.ScreenAccessCode);
        ScreenAccessCodeDisplay = AgentMainWindowText.FormatAccessCodeDisplay(status?.ScreenAccessCode);
        ScreenAccessCodeStatus = AgentMainWindowText.MapScreenAccessCodeStatus(
            unavailable ? ServiceNotRespondingText : status!.ScreenAccessCodeStatus,
            IsScreenAccessCodeAvailable);
        ScreenAccessCodePlaceholder = AgentMainWindowText.MapScreenAccessCodePlaceholder(unavailable);
        ScreenViewAuthorizationModeText = AgentMainWindowText.FormatAuthorizationMode(status?.ScreenViewSecurityPolicy);
        IsScreenViewPinAvailable = status is { IsScreenViewPinAvailable: true };
        ScreenViewPin = status?.CurrentScreenViewPin ?? "";
        ScreenViewPinStatusText = AgentMainWindowText.FormatPinStatusText(IsScreenViewPinAvailable, status?.CurrentScreenViewPinExpiresUtc);

        var now = DateTimeOffset.UtcNow;
        ActiveSessions.Clear();
        foreach (var session in status?.ActiveSessions ?? [])
        {
            ActiveSessions.Add(new MainSessionItem(
                session.SessionId,
                session.RemoteUserName,
                session.RemoteMachineName,
                AgentMainWindowText.FormatOpenedRelative(session.OpenedUtc, now)));
        }

        OnPropertyChanged(nameof(ShowEmptySessionsHint));
        SessionsEmptyTitle = AgentMainWindowText.MapSessionsEmptyTitle(unavailable, isConnected);
        SessionsEmptyDetail = AgentMainWindowText.MapSessionsEmptyDetail(unavailable, isConnected);

        CreateConnectionEnabled = isConnected;
        CreateConnectionToolTip = AgentMainWindowText.MapCreateConnectionToolTip(isConnected);
        OnPropertyChanged(nameof(ViewerToken));
        (CopyScreenAccessCodeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RotateScreenAccessCodeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    private void CopyScreenAccessCode()
    {
        var code = _status?.ScreenAccessCode?.Trim();
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        _dialogs.CopyToClipboard(_owner, code);
        ScreenAccessCodeStatus = AgentMainWindowText.MapScreenAccessCodeStatus("Код просмотра экрана скопирован.", true);
    }

    private async Task RotateScreenAccessCodeAsync()
    {
        ScreenAccessCodeStatus = AgentMainWindowText.MapScreenAccessCodeStatus("Обновляем код просмотра экрана…", IsScreenAccessCodeAvailable);
        var response = await SendCommandAsync(new AgentControlRequest { Command = "rotate_screen_access_code" }, "Не удалось обновить код просмотра экрана.")
            .ConfigureAwait(true);
        await ApplyResponseStatusAsync(response).ConfigureAwait(true);
    }

    private async Task KickSessionAsync(object? parameter)
    {
        var sessionId = parameter switch
        {
            MainSessionItem item => item.SessionId,
            Guid id => id,
            _ => Guid.Empty
        };
        if (sessionId == Guid.Empty)
        {
            return;
        }

        var response = await SendCommandAsync(
                new AgentControlRequest { Command = "kick_session", SessionId = sessionId.ToString("N") },
                "Не удалось отключить сессию.")
            .ConfigureAwait(true);
        await ApplyResponseStatusAsync(response).ConfigureAwait(true);
    }

    /// <summary>
    /// The dialog starts from the options the service runs with (null when it cannot give them:
    /// the dialog then reads the options file); a saved result goes to the service, which writes
    /// the agent options.
    /// </summary>
    private async Task OpenSettingsAsync()
    {
        AgentOptions? options;
        try
        {
            var current = await _controlClient
                .SendAsync(new AgentControlRequest { Command = "get_options" }, _cts.Token)
                .ConfigureAwait(true);
            options = current is { Ok: true } ? current.Options : null;
        }
        catch (Exception) when (!_cts.IsCancellationRequested)
        {
            options = null;
        }

        var result = _showSettings(_owner, options);
        if (result is null)
        {
            return;
        }

        var response = await SendCommandAsync(
                new AgentControlRequest { Command = "save_options", Options = result },
                "Не удалось сохранить настройки.")
            .ConfigureAwait(true);
        await ApplyResponseStatusAsync(response).ConfigureAwait(true);
    }

    /// <summary>A refusal or no answer is shown as a warning, an exception as an error; both give null.</summary>
    private async Task<AgentControlResponse?> SendCommandAsync(AgentControlRequest request, string failureText)
    {
        try
        {
            var response = await _controlClient.SendAsync(request, _cts.Token).ConfigureAwait(true);
            if (response is null || !response.Ok)
            {
                _dialogs.ShowWarning(_owner, failureText + "\n\n" + (response?.Message ?? "Нет ответа."), "ZenroTec Agent");
                return null;
            }

            return response;
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception exception)
        {
            _dialogs.ShowError(_owner, failureText + "\n\n" + exception.Message, "ZenroTec Agent");
            return null;
        }
    }

    private Task ApplyResponseStatusAsync(AgentControlResponse? response)
    {
        if (response?.Status is not null)
        {
            ApplyStatus(response.Status);
            return Task.CompletedTask;
        }

        return _cts.IsCancellationRequested ? Task.CompletedTask : RefreshStatusAsync();
    }

    private void SetRdpSummary(AgentRdpReadinessSummary summary)
    {
        _rdpSummary = summary;
        OnPropertyChanged(nameof(ShowRdpSummary));
        OnPropertyChanged(nameof(RdpSummaryTone));
        OnPropertyChanged(nameof(RdpSummaryTitle));
        OnPropertyChanged(nameof(RdpSummaryDetail));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private bool SetField<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }
}

/// <summary>One active session in the main window's list.</summary>
public sealed record MainSessionItem(Guid SessionId, string RemoteUserName, string RemoteMachineName, string OpenedText);
