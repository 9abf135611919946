using ZenroTec.Agent;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Ui;
using ZenroTec.Agent.ViewModels;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.App.Tests;

public sealed class MainViewModelTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zenrotec-app-tests-" + Guid.NewGuid().ToString("N"));
    private readonly FakeControlClient _control = new();
    private readonly FakeDialogs _dialogs = new();

    public void Dispose()
    {
        if (Directory.Exists(_dir))
        {
            Directory.Delete(_dir, recursive: true);
        }
    }

    private MainViewModel Create(Func<object?, AgentOptions?, AgentOptions?> showSettings)
    {
        Directory.CreateDirectory(_dir);
        var createConnection = new CreateConnectionFileViewModel(
            new AgentConnectionRegistry(Path.Combine(_dir, "agent-connections.dat"), enableLegacyJsonMigration: false),
            () => "",
            () => "agent-1",
            _dialogs,
            new NoFileSave(),
            _control);
        return new MainViewModel(_control, _dialogs, createConnection, showSettings);
    }

    private static AgentServiceStatusDto ConnectedStatus() => new()
    {
        StatusTitle = "Подключено",
        StatusText = "Агент подключён к relay.",
        IsRunning = true,
        IsConnected = true,
        ViewerToken = "token-1",
        ScreenAccessCode = "12345678",
        IsScreenAccessCodeAvailable = true,
        ScreenAccessCodeStatus = "Код просмотра экрана готов.",
        ReconnectMinMs = 2_000,
        ReconnectMaxMs = 30_000,
        ScreenViewSecurityPolicy = new ScreenViewSecurityPolicy { RequiredFlags = (int)ScreenViewSecurityFactors.PinCode }
    };

    [Fact]
    public async Task Settings_dialog_starts_from_the_service_options_and_its_result_is_saved_by_the_service()
    {
        AgentOptions? shown = null;
        var running = new AgentOptions { ReconnectMinMs = 2_000 };
        var edited = new AgentOptions { ReconnectMinMs = 5_000, ReconnectMaxMs = 50_000 };
        var vm = Create((_, options) => { shown = options; return edited; });
        _control.Reply = _ => new AgentControlResponse { Ok = true, Status = ConnectedStatus() };
        await vm.RefreshStatusAsync();

        var saved = ConnectedStatus();
        saved.StatusText = "Параметры сохранены.";
        _control.Reply = request => request.Command == "get_options"
            ? new AgentControlResponse { Ok = true, Options = running }
            : new AgentControlResponse { Ok = true, Message = "saved", Status = saved };
        vm.OpenSettingsCommand.Execute(null);

        Assert.Same(running, shown);
        var request = _control.Requests[^1];
        Assert.Equal("save_options", request.Command);
        Assert.Same(edited, request.Options);
        Assert.Equal("Параметры сохранены.", vm.StatusText);
        Assert.Empty(_dialogs.Messages);
    }

    [Fact]
    public async Task Settings_cancelled_saves_nothing_and_a_refusal_is_shown_with_the_service_reason()
    {
        AgentOptions? result = null;
        var shownOptions = new List<AgentOptions?>();
        var vm = Create((_, options) => { shownOptions.Add(options); return result; });
        _control.Reply = r => r.Command == "get_options"
            ? new AgentControlResponse { Ok = false, Message = "Неизвестная команда: get_options" }
            : null;
        await vm.RefreshStatusAsync();

        vm.OpenSettingsCommand.Execute(null);
        Assert.Null(Assert.Single(shownOptions));
        Assert.DoesNotContain(_control.Requests, r => r.Command == "save_options");

        result = new AgentOptions();
        _control.Reply = r => r.Command == "save_options"
            ? new AgentControlResponse { Ok = false, Message = "Неизвестная команда: save_options" }
            : null;
        vm.OpenSettingsCommand.Execute(null);

        var warning = Assert.Single(_dialogs.Messages);
        Assert.StartsWith("warning:Не удалось сохранить настройки.", warning);
        Assert.Contains("Неизвестная команда: save_options", warning);
    }

    [Fact]
    public async Task Status_from_a_connected_service_and_from_a_silent_one()
    {
        var vm = Create((_, _) => null);
        _control.Reply = _ => new AgentControlResponse { Ok = true, Status = ConnectedStatus() };
        await vm.RefreshStatusAsync();

        Assert.Equal("Доступ включён", vm.FriendlyStatusTitle);
        Assert.False(vm.HasStatusGuidance);
        Assert.Equal("Работает нормально", vm.FooterStatusText);
        Assert.True(vm.IsScreenAccessCodeAvailable);
        Assert.Equal("123 456 78", vm.ScreenAccessCodeDisplay);
        Assert.Equal("Код готов — передайте его в Viewer.", vm.ScreenAccessCodeStatus);
        Assert.True(vm.CreateConnectionEnabled);
        Assert.Equal("token-1", vm.ViewerToken);

        _control.Reply = _ => throw new IOException("pipe is gone");
        await vm.RefreshStatusAsync();

        Assert.Equal("Служба недоступна", vm.FriendlyStatusTitle);
        Assert.Equal("Служба агента не отвечает.", vm.StatusText);
        Assert.Equal(AgentMainWindowText.ServiceUnavailableGuidance, vm.StatusGuidanceText);
        Assert.Equal("Служба не отвечает", vm.FooterStatusText);
        Assert.False(vm.IsScreenAccessCodeAvailable);
        Assert.Equal("Код появится после запуска службы", vm.ScreenAccessCodePlaceholder);
        Assert.False(vm.CreateConnectionEnabled);
        Assert.Equal("", vm.ViewerToken);
        Assert.Empty(_dialogs.Messages);
    }

    [Fact]
    public async Task Kick_sends_the_session_id_and_copy_puts_the_code_on_the_clipboard()
    {
        var vm = Create((_, _) => null);
        var sessionId = Guid.NewGuid();
        var status = ConnectedStatus();
        status.ActiveSessions.Add(new ActiveAgentSessionDto { SessionId = sessionId, RemoteUserName = "ivan", RemoteMachineName = "PC-1", OpenedUtc = DateTimeOffset.UtcNow });
        _control.Reply = _ => new AgentControlResponse { Ok = true, Status = status };
        await vm.RefreshStatusAsync();
        Assert.False(vm.ShowEmptySessionsHint);

        vm.KickSessionCommand.Execute(Assert.Single(vm.ActiveSessions));
        var kick = _control.Requests[^1];
        Assert.Equal("kick_session", kick.Command);
        Assert.Equal(sessionId, Guid.Parse(kick.SessionId!));

        vm.CopyScreenAccessCodeCommand.Execute(null);
        Assert.Equal("12345678", _dialogs.Clipboard);
        Assert.Equal("Скопировано", vm.ScreenAccessCodeStatus);
    }

    [Fact]
    public async Task Codes_stay_when_the_portal_sync_after_a_revoke_has_no_answer()
    {
        Directory.CreateDirectory(_dir);
        // Without an agent id the portal sync returns no response, as when the portal is unreachable.
        var vm = new CreateConnectionFileViewModel(
            new AgentConnectionRegistry(Path.Combine(_dir, "agent-connections.dat"), enableLegacyJsonMigration: false),
            () => "", () => "", _dialogs, new NoFileSave(), _control);
        var status = ConnectedStatus();
        status.ConnectionFiles =
        [
            new AgentConnectionRegistryItem { ConnectionId = "a", DisplayName = "A", AccessCode = "111222333" },
            new AgentConnectionRegistryItem { ConnectionId = "b", DisplayName = "B", AccessCode = "444555666" }
        ];
        _control.Reply = _ => new AgentControlResponse { Ok = true, Status = status };
        await vm.RefreshConnectionsFromServiceAsync();
        vm.SelectedConnection = vm.Connections.Single(x => x.ConnectionId == "a");

        vm.RevokeConnectionCommand.Execute(null);

        Assert.Equal("revoke_connection", _control.Requests[^1].Command);
        Assert.Equal("444555666", vm.Connections.Single(x => x.ConnectionId == "b").AccessCode);
    }

    private sealed class FakeControlClient : IAgentControlClient
    {
        public Func<AgentControlRequest, AgentControlResponse?> Reply { get; set; } = _ => null;

        public List<AgentControlRequest> Requests { get; } = new();

        public Task<AgentControlResponse?> SendAsync(AgentControlRequest request, CancellationToken cancellationToken)
        {
            Requests.Add(request);
            return Task.FromResult(Reply(request));
        }
    }

    private sealed class FakeDialogs : IAgentDialogService
    {
        public List<string> Messages { get; } = new();

        public string? Clipboard { get; private set; }

        public void ShowError(object? owner, string message, string title) => Messages.Add("error:" + message);

        public void ShowWarning(object? owner, string message, string title) => Messages.Add("warning:" + message);

        public void ShowInformation(object? owner, string message, string title) => Messages.Add("info:" + message);

        public bool ShowConfirmation(object? owner, string message, string title) => false;

        public void CopyToClipboard(object? owner, string text) => Clipboard = text;
    }

    private sealed class NoFileSave : IAgentFileSaveDialogService
    {
        public Task<string?> ShowSaveConnectionFileDialogAsync(object? owner, string suggestedFileName, CancellationToken cancellationToken = default)
            => Task.FromResult<string?>(null);
    }
}
