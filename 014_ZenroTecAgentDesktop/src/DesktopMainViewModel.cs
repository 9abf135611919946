using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Avalonia.Threading;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Ui;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Desktop;

/// <summary>
/// State of the tray icon and the admin window, read from the agent service through its control
/// socket every few seconds, and the commands the window offers (start/stop, code copy/rotate,
/// kick, account bind/unbind, Screen View approvals, chat).
/// </summary>
internal sealed class DesktopMainViewModel : INotifyPropertyChanged, IDisposable
{
    private const string Title = "ZenroTec Agent";
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan CopiedMarkDuration = TimeSpan.FromSeconds(2);

    private readonly IAgentControlClient _control;
    private readonly IAgentDialogService _dialogs;
    private readonly LinuxPrivilegeHelper _privilegeHelper = new();
    private readonly Func<bool> _isRoot;
    private readonly string? _desktopSessionId;
    private readonly DispatcherTimer? _timer;
    private bool _refreshing;
    private bool _disposed;
    private AgentServiceStatusDto? _status;
    private bool _serviceUnavailable = true;

    private DesktopTrayState _trayState = DesktopTrayState.Error;
    private string _friendlyStatusTitle = AgentMainWindowText.MapFriendlyStatusTitle("Служба недоступна");
    private string _statusText = "Нет данных от службы.";
    private string _statusGuidanceText = "";
    private string _startStopButtonText = AgentMainWindowText.MapStartStopButtonText(null, serviceUnavailable: true);
    private bool _createConnectionFileEnabled;
    private bool _isScreenAccessCodeAvailable;
    private string _screenAccessCodeDisplay = "—";
    private bool _isScreenAccessCodeCopied;
    private string _screenAccessCodeStatus = "";
    private bool _requiresScreenViewPassword;
    private string _screenViewAuthorizationModeText = "";
    private bool _isScreenViewPinAvailable;
    private string _screenViewPinDisplay = "";
    private string _screenViewPinStatusText = "";
    private DesktopActiveSessionItem? _selectedSession;
    private string _accountAndScreenText = "";
    private bool _isCaptureChatVisible;
    private string _captureChatStatus = "";
    private string _captureChatInput = "";
    private string _footerStatusText = "";
    private string _trayAccountMenuText = "Аккаунт: недоступен";
    private string _trayScreenViewMenuText = "Screen View: недоступен";

    public DesktopMainViewModel()
        : this(new AgentControlClient(), new AvaloniaDialogService(), LinuxPrivilegeHelper.IsRunningAsRoot, startPolling: true)
    {
    }

    internal DesktopMainViewModel(IAgentControlClient control, IAgentDialogService dialogs, Func<bool> isRoot, bool startPolling)
    {
        _control = control;
        _dialogs = dialogs;
        _isRoot = isRoot;
        var sessionId = Environment.GetEnvironmentVariable("ZENROTEC_SESSION_ID");
        _desktopSessionId = string.IsNullOrWhiteSpace(sessionId) ? Environment.GetEnvironmentVariable("XDG_SESSION_ID") : sessionId;
        ApplicationVersion = "Версия " + (typeof(DesktopMainViewModel).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "1.0.0");

        StartStopCommand = new AsyncRelayCommand(_ => StartStopAsync());
        CopyScreenAccessCodeCommand = new AsyncRelayCommand(_ => CopyScreenAccessCodeAsync(), _ => IsScreenAccessCodeAvailable);
        RotateScreenAccessCodeCommand = new AsyncRelayCommand(_ => RotateScreenAccessCodeAsync(), _ => !_serviceUnavailable);
        KickSessionCommand = new AsyncRelayCommand(p => p is Guid id ? KickSessionAsync(id) : Task.CompletedTask);
        ApproveScreenViewCommand = new AsyncRelayCommand(p => ResolveApprovalAsync(p as DesktopPendingApprovalItem, approve: true));
        RejectScreenViewCommand = new AsyncRelayCommand(p => ResolveApprovalAsync(p as DesktopPendingApprovalItem, approve: false));
        SendCaptureChatCommand = new AsyncRelayCommand(_ => SendCaptureChatAsync());
        ApplyStatus(null, null);

        if (startPolling)
        {
            _timer = new DispatcherTimer { Interval = PollInterval };
            _timer.Tick += async (_, _) => await RefreshAsync().ConfigureAwait(true);
            _timer.Start();
            Dispatcher.UIThread.Post(async () => await RefreshAsync().ConfigureAwait(true));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public DesktopTrayState TrayState { get => _trayState; private set => Set(ref _trayState, value); }
    public string TrayMenuText => FriendlyStatusTitle;
    public string TrayToolTipText => Title + " — " + FriendlyStatusTitle;
    public string TrayAccountMenuText { get => _trayAccountMenuText; private set => Set(ref _trayAccountMenuText, value); }
    public string TrayScreenViewMenuText { get => _trayScreenViewMenuText; private set => Set(ref _trayScreenViewMenuText, value); }

    public string FriendlyStatusTitle
    {
        get => _friendlyStatusTitle;
        private set
        {
            if (Set(ref _friendlyStatusTitle, value))
            {
                OnPropertyChanged(nameof(TrayMenuText));
                OnPropertyChanged(nameof(TrayToolTipText));
            }
        }
    }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }
    public bool HasStatusGuidance => !string.IsNullOrWhiteSpace(StatusGuidanceText);
    public string StatusGuidanceText
    {
        get => _statusGuidanceText;
        private set
        {
            if (Set(ref _statusGuidanceText, value))
                OnPropertyChanged(nameof(HasStatusGuidance));
        }
    }

    public string StartStopButtonText { get => _startStopButtonText; private set => Set(ref _startStopButtonText, value); }
    public ICommand StartStopCommand { get; }
    public string CreateConnectionToolTip => AgentMainWindowText.MapCreateConnectionToolTip(CreateConnectionFileEnabled);
    public bool CreateConnectionFileEnabled
    {
        get => _createConnectionFileEnabled;
        private set
        {
            if (Set(ref _createConnectionFileEnabled, value))
                OnPropertyChanged(nameof(CreateConnectionToolTip));
        }
    }

    public bool IsScreenAccessCodeAvailable { get => _isScreenAccessCodeAvailable; private set => Set(ref _isScreenAccessCodeAvailable, value); }
    public string ScreenAccessCodeDisplay { get => _screenAccessCodeDisplay; private set => Set(ref _screenAccessCodeDisplay, value); }
    public ICommand CopyScreenAccessCodeCommand { get; }
    public bool IsScreenAccessCodeCopied { get => _isScreenAccessCodeCopied; private set => Set(ref _isScreenAccessCodeCopied, value); }
    public ICommand RotateScreenAccessCodeCommand { get; }
    public string ScreenAccessCodeStatus { get => _screenAccessCodeStatus; private set => Set(ref _screenAccessCodeStatus, value); }
    public string ScreenAccessCodePlaceholder => AgentMainWindowText.MapScreenAccessCodePlaceholder(_serviceUnavailable);
    public bool RequiresScreenViewPassword { get => _requiresScreenViewPassword; private set => Set(ref _requiresScreenViewPassword, value); }
    public string ScreenViewAuthorizationModeText { get => _screenViewAuthorizationModeText; private set => Set(ref _screenViewAuthorizationModeText, value); }
    public bool IsScreenViewPinAvailable { get => _isScreenViewPinAvailable; private set => Set(ref _isScreenViewPinAvailable, value); }
    public string ScreenViewPinDisplay { get => _screenViewPinDisplay; private set => Set(ref _screenViewPinDisplay, value); }
    public string ScreenViewPinStatusText { get => _screenViewPinStatusText; private set => Set(ref _screenViewPinStatusText, value); }

    public ObservableCollection<DesktopActiveSessionItem> ActiveSessions { get; } = [];
    public DesktopActiveSessionItem? SelectedSession { get => _selectedSession; set => Set(ref _selectedSession, value); }
    public bool ShowEmptySessionsHint => ActiveSessions.Count == 0;
    public ICommand KickSessionCommand { get; }
    public string SessionsEmptyTitle => AgentMainWindowText.MapSessionsEmptyTitle(_serviceUnavailable, _status?.IsConnected == true);
    public string SessionsEmptyDetail => AgentMainWindowText.MapSessionsEmptyDetail(_serviceUnavailable, _status?.IsConnected == true);

    /// <summary>Binding is a root job on Linux, as the window's bind/unbind handlers require.</summary>
    public bool CanManageAccount => !_serviceUnavailable && (!OperatingSystem.IsLinux() || _isRoot());
    public string AccountAndScreenText { get => _accountAndScreenText; private set => Set(ref _accountAndScreenText, value); }

    public bool HasPendingApprovals => PendingScreenViewApprovals.Count > 0;
    public ObservableCollection<DesktopPendingApprovalItem> PendingScreenViewApprovals { get; } = [];
    public ICommand ApproveScreenViewCommand { get; }
    public ICommand RejectScreenViewCommand { get; }

    public bool IsCaptureChatVisible { get => _isCaptureChatVisible; private set => Set(ref _isCaptureChatVisible, value); }
    public ObservableCollection<DesktopCaptureChatMessageItem> CaptureChatMessages { get; } = [];
    public string CaptureChatStatus { get => _captureChatStatus; private set => Set(ref _captureChatStatus, value); }
    public string CaptureChatInput { get => _captureChatInput; set => Set(ref _captureChatInput, value ?? ""); }
    public ICommand SendCaptureChatCommand { get; }

    public string FooterStatusText { get => _footerStatusText; private set => Set(ref _footerStatusText, value); }
    public string ApplicationVersion { get; }

    /// <summary>Each time the window is shown the status is read at once instead of at the next tick.</summary>
    public async void OnOpened() => await RefreshAsync().ConfigureAwait(true);

    public string? GetViewerTokenSnapshot() => _status?.ViewerToken;

    public Task BindAccountAsync(string bindCode)
        => SendCommandAsync(new AgentControlRequest { Command = "bind_account", BindCode = bindCode.Trim() }, "Не удалось привязать аккаунт.");

    public Task UnbindAccountAsync()
        => SendCommandAsync(new AgentControlRequest { Command = "unbind_account" }, "Не удалось отвязать аккаунт.");

    /// <summary>
    /// Reads the status (root reads the private one, which also carries pending approvals) and,
    /// when this desktop session is known, the Screen View chat. A refresh still running skips
    /// the next tick.
    /// </summary>
    internal async Task RefreshAsync()
    {
        if (_refreshing || _disposed)
            return;

        _refreshing = true;
        try
        {
            AgentControlResponse? response;
            try
            {
                response = await _control.SendAsync(new AgentControlRequest
                {
                    Command = OperatingSystem.IsLinux() && _isRoot() ? "get_private_status" : "get_status"
                }, CancellationToken.None).ConfigureAwait(true);
            }
            catch
            {
                response = null;
            }

            ApplyStatus(response?.Ok == true ? response.Status : null, response?.Message);
            if (!_serviceUnavailable && !string.IsNullOrWhiteSpace(_desktopSessionId))
            {
                await RefreshChatAsync().ConfigureAwait(true);
            }
            else
            {
                IsCaptureChatVisible = false;
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void ApplyStatus(AgentServiceStatusDto? status, string? failureMessage)
    {
        _status = status;
        _serviceUnavailable = status is null;
        var title = status?.StatusTitle ?? "Служба недоступна";
        var isRunning = status?.IsRunning == true;
        var isConnected = status?.IsConnected == true;

        TrayState = status is null || title == "Ошибка"
            ? DesktopTrayState.Error
            : isConnected ? DesktopTrayState.Connected : DesktopTrayState.Disconnected;
        FriendlyStatusTitle = AgentMainWindowText.MapFriendlyStatusTitle(title);
        StatusText = status?.StatusText
            ?? (string.IsNullOrWhiteSpace(failureMessage) ? "Служба агента не отвечает." : failureMessage);
        StatusGuidanceText = AgentMainWindowText.MapStatusGuidance(_serviceUnavailable, isRunning, isConnected);
        StartStopButtonText = AgentMainWindowText.MapStartStopButtonText(isRunning ? "Остановить" : "Запустить", _serviceUnavailable);
        CreateConnectionFileEnabled = isRunning;
        FooterStatusText = AgentMainWindowText.MapFooterStatusText(isRunning, isConnected, title);

        var code = status?.ScreenAccessCode;
        IsScreenAccessCodeAvailable = status?.IsScreenAccessCodeAvailable == true && !string.IsNullOrWhiteSpace(code);
        ScreenAccessCodeDisplay = AgentMainWindowText.FormatAccessCodeDisplay(code);
        ScreenAccessCodeStatus = _serviceUnavailable
            ? "Служба агента не отвечает."
            : AgentMainWindowText.MapScreenAccessCodeStatus(status!.ScreenAccessCodeStatus, IsScreenAccessCodeAvailable);

        var policy = status?.ScreenViewSecurityPolicy;
        RequiresScreenViewPassword = policy?.Factors.HasFlag(ScreenViewSecurityFactors.Password) == true;
        ScreenViewAuthorizationModeText = AgentMainWindowText.FormatAuthorizationMode(policy);
        IsScreenViewPinAvailable = status?.IsScreenViewPinAvailable == true && !string.IsNullOrWhiteSpace(status.CurrentScreenViewPin);
        ScreenViewPinDisplay = status?.CurrentScreenViewPin ?? "";
        ScreenViewPinStatusText = AgentMainWindowText.FormatPinStatusText(IsScreenViewPinAvailable, status?.CurrentScreenViewPinExpiresUtc);

        var account = status is null
            ? "Аккаунт недоступен"
            : status.IsBoundToAccount
                ? string.IsNullOrWhiteSpace(status.BoundAccountStatus) ? "Привязано. Тариф: " + status.BoundAccountPlan + "." : status.BoundAccountStatus
                : "Устройство не привязано.";
        AccountAndScreenText = account + " Screen View: " + ScreenViewAuthorizationModeText + ".";
        TrayAccountMenuText = "Аккаунт: " + (status is null ? "недоступен" : status.IsBoundToAccount ? "привязан" : "не привязан");
        TrayScreenViewMenuText = "Screen View: " + (IsScreenAccessCodeAvailable ? "код " + ScreenAccessCodeDisplay : "недоступен");

        ApplySessions(status?.ActiveSessions ?? []);
        ApplyApprovals(status?.PendingScreenViewApprovals ?? []);

        OnPropertyChanged(nameof(ScreenAccessCodePlaceholder));
        OnPropertyChanged(nameof(SessionsEmptyTitle));
        OnPropertyChanged(nameof(SessionsEmptyDetail));
        OnPropertyChanged(nameof(CanManageAccount));
        (CopyScreenAccessCodeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
        (RotateScreenAccessCodeCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
    }

    /// <summary>Rows are rebuilt only when the set of sessions changes, keeping the selection.</summary>
    private void ApplySessions(IReadOnlyList<ActiveAgentSessionDto> sessions)
    {
        if (sessions.Select(s => s.SessionId).SequenceEqual(ActiveSessions.Select(s => s.SessionId)))
            return;

        var selected = SelectedSession?.SessionId;
        var now = DateTimeOffset.UtcNow;
        ActiveSessions.Clear();
        foreach (var session in sessions)
        {
            ActiveSessions.Add(new DesktopActiveSessionItem
            {
                SessionId = session.SessionId,
                UserName = string.IsNullOrWhiteSpace(session.RemoteUserName) ? "—" : session.RemoteUserName,
                RemoteViewer = session.RemoteMachineName,
                ConnectionId = session.ConnectionId,
                OpenedUtc = session.OpenedUtc,
                OpenedRelativeText = AgentMainWindowText.FormatOpenedRelative(session.OpenedUtc, now)
            });
        }

        SelectedSession = ActiveSessions.FirstOrDefault(s => s.SessionId == selected);
        OnPropertyChanged(nameof(ShowEmptySessionsHint));
    }

    private void ApplyApprovals(IReadOnlyList<PendingScreenViewApprovalDto> approvals)
    {
        if (approvals.Select(a => a.AttemptId).SequenceEqual(PendingScreenViewApprovals.Select(a => a.AttemptId), StringComparer.Ordinal))
            return;

        PendingScreenViewApprovals.Clear();
        foreach (var approval in approvals)
        {
            var viewer = string.Join("@", new[] { approval.ViewerUserName, approval.ViewerMachineName }.Where(x => !string.IsNullOrWhiteSpace(x)));
            PendingScreenViewApprovals.Add(new DesktopPendingApprovalItem
            {
                AttemptId = approval.AttemptId,
                Requester = string.IsNullOrWhiteSpace(approval.RequesterEmail) ? viewer : approval.RequesterEmail,
                ExpiresText = approval.ExpiresUtc.ToLocalTime().ToString("HH:mm:ss")
            });
        }

        OnPropertyChanged(nameof(HasPendingApprovals));
    }

    /// <summary>
    /// The chat token the daemon wrote, for this desktop session's user (and root) only, into the
    /// session folder of the capture the status lists for this desktop session.
    /// </summary>
    private string? CaptureChatToken => _status?.ActiveSessions
        .FirstOrDefault(session => string.Equals(session.DesktopSessionId, _desktopSessionId, StringComparison.Ordinal)) is { } capture
        ? SessionPermissionsPaths.ReadChatToken(capture.SessionId.ToString("N"))
        : null;

    private async Task RefreshChatAsync()
    {
        AgentControlResponse? response;
        try
        {
            response = await _control.SendAsync(new AgentControlRequest
            {
                Command = "get_capture_chat_state",
                DesktopSessionId = _desktopSessionId,
                ChatSessionToken = CaptureChatToken
            }, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            response = null;
        }

        ApplyChat(response?.Ok == true ? response.ChatState : null);
    }

    private void ApplyChat(AgentCaptureChatStateDto? chat)
    {
        IsCaptureChatVisible = chat?.IsVisible == true;
        CaptureChatStatus = chat?.StatusText ?? "";
        var messages = chat?.Messages ?? [];
        if (messages.Select(m => m.Sequence).SequenceEqual(CaptureChatMessages.Select(m => m.Sequence)))
            return;

        CaptureChatMessages.Clear();
        foreach (var message in messages)
        {
            CaptureChatMessages.Add(new DesktopCaptureChatMessageItem
            {
                Sequence = message.Sequence,
                IsSystem = CaptureChatSenderRoles.IsSystem(message.SenderRole),
                Sender = message.SenderName,
                Text = message.Text,
                Time = message.CreatedUtc.ToLocalTime().ToString("HH:mm")
            });
        }
    }

    private async Task StartStopAsync()
    {
        // A service that answers is running; stopping it is the only way to turn access off.
        var action = !_serviceUnavailable && _status?.IsRunning == true ? "stop" : "start";
        var (result, error) = await _privilegeHelper.RequestServiceActionAsync(action).ConfigureAwait(true);
        if (result == LinuxPrivilegeRequestResult.Failed)
        {
            _dialogs.ShowError(null, error ?? "Не удалось изменить состояние службы ZenroTec Agent.", Title);
        }

        await RefreshAsync().ConfigureAwait(true);
    }

    private async Task CopyScreenAccessCodeAsync()
    {
        var code = _status?.ScreenAccessCode;
        if (string.IsNullOrWhiteSpace(code))
            return;

        _dialogs.CopyToClipboard(null, code.Trim());
        IsScreenAccessCodeCopied = true;
        await Task.Delay(CopiedMarkDuration).ConfigureAwait(true);
        IsScreenAccessCodeCopied = false;
    }

    private Task RotateScreenAccessCodeAsync()
        => SendCommandAsync(new AgentControlRequest { Command = "rotate_screen_access_code" }, "Не удалось получить новый код.");

    private Task KickSessionAsync(Guid sessionId)
        => SendCommandAsync(new AgentControlRequest { Command = "kick_session", SessionId = sessionId.ToString() }, "Не удалось отключить сеанс.");

    private async Task ResolveApprovalAsync(DesktopPendingApprovalItem? item, bool approve)
    {
        if (item is null || item.IsResolving)
            return;

        item.IsResolving = true;
        item.StatusText = approve ? "Разрешаем…" : "Отклоняем…";
        var response = await TrySendAsync(new AgentControlRequest
        {
            Command = approve ? "approve_screen_view" : "reject_screen_view",
            AttemptId = item.AttemptId
        }).ConfigureAwait(true);
        item.IsResolving = false;
        if (response?.Ok != true)
        {
            item.StatusText = response?.Message ?? "Служба агента не отвечает.";
            _dialogs.ShowWarning(null, approve ? "Не удалось разрешить просмотр экрана." : "Не удалось отклонить просмотр экрана.", Title);
        }

        await RefreshAsync().ConfigureAwait(true);
    }

    private async Task SendCaptureChatAsync()
    {
        var text = CaptureChatInput.Trim();
        if (text.Length == 0 || string.IsNullOrWhiteSpace(_desktopSessionId))
            return;

        var response = await TrySendAsync(new AgentControlRequest
        {
            Command = "post_capture_chat_message",
            DesktopSessionId = _desktopSessionId,
            ChatText = text,
            ChatSenderName = Environment.UserName,
            ChatSessionToken = CaptureChatToken
        }).ConfigureAwait(true);
        if (response?.Ok == true)
        {
            CaptureChatInput = "";
            ApplyChat(response.ChatState);
            return;
        }

        CaptureChatStatus = response?.Message ?? "Служба агента не отвечает.";
    }

    /// <summary>Sends one command; a refusal is shown with the service's own message, then the status is read again.</summary>
    private async Task SendCommandAsync(AgentControlRequest request, string failureText)
    {
        var response = await TrySendAsync(request).ConfigureAwait(true);
        if (response?.Ok != true)
        {
            _dialogs.ShowWarning(null, string.IsNullOrWhiteSpace(response?.Message) ? failureText : response.Message, Title);
        }

        await RefreshAsync().ConfigureAwait(true);
    }

    private async Task<AgentControlResponse?> TrySendAsync(AgentControlRequest request)
    {
        try
        {
            return await _control.SendAsync(request, CancellationToken.None).ConfigureAwait(true);
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _timer?.Stop();
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
