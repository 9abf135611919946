using System.Text.Json;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Service;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Agent.Service.Tests;

public sealed class AgentControlRequestHandlerTests : IDisposable
{
    private static readonly JsonSerializerOptions ClientJson = new(JsonSerializerDefaults.Web);
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "zenrotec-svc-tests-" + Guid.NewGuid().ToString("N"));
    private readonly FakeCapture _capture = new();
    private readonly FakeFileHelpers _fileHelpers = new();
    private readonly FakePortal _portal = new();
    private readonly AgentOptions _options = new();
    private int _hostRestarts;
    private readonly AgentServiceNotifier _notifier;
    private readonly AgentControlRequestHandler _handler;

    public AgentControlRequestHandlerTests()
    {
        Directory.CreateDirectory(_folder);
        var registry = new AgentConnectionRegistry(Path.Combine(_folder, "agent-connections.dat"), enableLegacyJsonMigration: false);
        _notifier = new AgentServiceNotifier(registry, () => "agent-1", binding: null);
        var layout = new FolderLayout(_folder);
        _handler = new AgentControlRequestHandler(_notifier, () => AgentOptionsStore.LoadEffectiveOptions(layout, _options), layout, new FakePlatform(), _capture, _fileHelpers, _portal,
            new AgentCaptureChatService(_ => false, () => _options, () => "agent-1", Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance),
            () => Task.FromResult(++_hostRestarts));
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>One request line as AgentControlClient writes it, one response line as it reads it.</summary>
    private async Task<AgentControlResponse> SendAsync(AgentControlRequest request)
    {
        var line = await _handler.HandleLineAsync(JsonSerializer.Serialize(request, ClientJson), CancellationToken.None);
        Assert.DoesNotContain('\n', line);
        return JsonSerializer.Deserialize<AgentControlResponse>(line, ClientJson)!;
    }

    [Fact]
    public async Task Get_status_reports_registration_approvals_and_pin_without_secrets()
    {
        _options.ScreenViewSecurityPolicy.RequiredFlags = (int)ScreenViewSecurityFactors.PinCode;
        _options.ScreenViewSecurityPolicy.PinSecret = ScreenViewPinCode.GenerateSecret();
        _options.ScreenViewSecurityPolicy.PasswordHash = "hash";
        _notifier.SetRegistered("viewer-token");
        _notifier.SetPendingScreenViewApprovals([new PendingScreenViewApprovalDto { AttemptId = "a1", RequesterEmail = "tech@example.com" }]);

        var response = await SendAsync(new AgentControlRequest { Command = " GET_STATUS " });

        Assert.True(response.Ok);
        var status = response.Status!;
        Assert.True(status.IsConnected);
        Assert.Equal("viewer-token", status.ViewerToken);
        Assert.Equal("a1", Assert.Single(status.PendingScreenViewApprovals).AttemptId);
        Assert.True(status.IsScreenViewPinAvailable);
        Assert.NotEmpty(status.CurrentScreenViewPin);
        Assert.Equal("", status.ScreenViewSecurityPolicy.PinSecret);
        Assert.Equal("", status.ScreenViewSecurityPolicy.PasswordHash);
    }

    [Theory]
    [InlineData("", "Пустой запрос.")]
    [InlineData("{not json", "Неверный формат запроса.")]
    [InlineData("null", "Неверный формат запроса.")]
    [InlineData("{\"command\":\"format_disk\"}", "Неизвестная команда: format_disk")]
    public async Task Bad_lines_get_a_failed_answer(string line, string message)
    {
        var response = JsonSerializer.Deserialize<AgentControlResponse>(await _handler.HandleLineAsync(line, CancellationToken.None), ClientJson)!;

        Assert.False(response.Ok);
        Assert.Equal(message, response.Message);
    }

    [Fact]
    public async Task Helper_commands_reach_the_managers_and_carry_their_errors_back()
    {
        var missing = await SendAsync(new AgentControlRequest { Command = "start_capture" });
        Assert.Equal("invalid_capture_request", missing.Message);

        _capture.StartError = "capture_target_session_required";
        var failed = await SendAsync(new AgentControlRequest { Command = "start_capture", Capture = new() { RelaySessionId = "r1" } });
        Assert.False(failed.Ok);
        Assert.Equal("capture_target_session_required", failed.Message);
        Assert.Equal("r1", _capture.LastStart?.RelaySessionId);

        var restart = await SendAsync(new AgentControlRequest { Command = "restart_capture", SessionId = "r1", CaptureDesktop = "winlogon" });
        Assert.True(restart.Ok);
        Assert.Equal(("r1", "winlogon"), _capture.LastRestart);

        var target = await SendAsync(new AgentControlRequest { Command = "get_capture_target", SessionId = "r1" });
        Assert.Equal(4, target.ResolvedCaptureTargetWindowsSessionId);

        var stop = await SendAsync(new AgentControlRequest { Command = "stop_file_helper", SessionId = "r1", Terminal = true });
        Assert.False(stop.Ok);
        Assert.Equal(("r1", true), _fileHelpers.LastStop);
    }

    [Fact]
    public async Task Stop_capture_from_the_overlay_also_ends_the_session()
    {
        var sessionId = Guid.NewGuid();
        using var cancellation = new CancellationTokenSource();
        _notifier.RegisterSessionKickCancellation(sessionId, cancellation);

        // The agent's own stop (009, no Windows session) leaves the session; the overlay's ends it.
        await SendAsync(new AgentControlRequest { Command = "stop_capture", SessionId = sessionId.ToString("N") });
        Assert.False(cancellation.IsCancellationRequested);
        var stop = await SendAsync(new AgentControlRequest { Command = "stop_capture", SessionId = sessionId.ToString("N"), WindowsSessionId = 1 });

        Assert.True(stop.Ok, stop.Message);
        Assert.Equal(sessionId.ToString("N"), _capture.LastStop);
        Assert.True(cancellation.IsCancellationRequested);
    }

    [Fact]
    public async Task Saved_options_are_the_ones_get_options_and_the_status_give_next()
    {
        var saved = new AgentOptions { ReconnectMinMs = 4321 };
        saved.ScreenViewSecurityPolicy.Factors = ScreenViewSecurityFactors.PinCode;

        Assert.True((await SendAsync(new AgentControlRequest { Command = "save_options", Options = saved })).Ok);
        var options = (await SendAsync(new AgentControlRequest { Command = "get_options" })).Options!;
        var status = (await SendAsync(new AgentControlRequest { Command = "get_status" })).Status!;

        Assert.Equal((4321, ScreenViewSecurityFactors.PinCode), (options.ReconnectMinMs, options.ScreenViewSecurityPolicy.Factors));
        Assert.Equal((4321, ScreenViewSecurityFactors.PinCode), (status.ReconnectMinMs, status.ScreenViewSecurityPolicy.Factors));
        Assert.Equal(1, _hostRestarts);
    }

    [Fact]
    public async Task Capture_chat_is_refused_to_session_zero_and_takes_no_post_without_an_operator()
    {
        var fromServices = await SendAsync(new AgentControlRequest { Command = "get_capture_chat_state", SessionId = "r1", WindowsSessionId = 0 });
        Assert.Equal((false, "capture_chat_unavailable"), (fromServices.Ok, fromServices.Message));

        var state = await SendAsync(new AgentControlRequest { Command = "get_capture_chat_state", SessionId = "r1", WindowsSessionId = 1 });
        Assert.True(state.Ok);
        Assert.False(state.ChatState!.IsConnected);
        var post = await SendAsync(new AgentControlRequest { Command = "post_capture_chat_message", SessionId = "r1", WindowsSessionId = 1, ChatText = "здравствуйте" });
        Assert.Equal((false, "capture_chat_not_connected"), (post.Ok, post.Message));
    }

    [Fact]
    public async Task Approval_decisions_and_kicks_go_to_their_owners()
    {
        await SendAsync(new AgentControlRequest { Command = "reject_screen_view", AttemptId = "a7" });
        Assert.Equal(("a7", false), _portal.LastDecision);

        var sessionId = Guid.NewGuid();
        using var cancellation = new CancellationTokenSource();
        _notifier.RegisterSessionKickCancellation(sessionId, cancellation);
        Assert.True((await SendAsync(new AgentControlRequest { Command = "kick_session", SessionId = sessionId.ToString("N") })).Ok);
        Assert.True(cancellation.IsCancellationRequested);

        // An unregistered session waits in the kick queue for the relay loop.
        var queued = Guid.NewGuid();
        Assert.True((await SendAsync(new AgentControlRequest { Command = "kick_session", SessionId = queued.ToString() })).Ok);
        Assert.True(_notifier.TryDequeueKick(out var dequeued));
        Assert.Equal(queued, dequeued);

        var invalid = await SendAsync(new AgentControlRequest { Command = "kick_session", SessionId = "nope" });
        Assert.False(invalid.Ok);
        Assert.Equal("invalid_session_id", invalid.Message);
    }

    [Fact]
    public async Task Connection_files_are_registered_and_revoked_through_the_registry()
    {
        var item = new AgentConnectionRegistryItem { ConnectionId = "c1", DisplayName = "Office" };
        var registered = await SendAsync(new AgentControlRequest { Command = "register_connection", RegistryItem = item });
        Assert.True(registered.Ok, registered.Message);
        Assert.Equal("c1", Assert.Single(registered.Status!.ConnectionFiles).ConnectionId);

        var revoked = await SendAsync(new AgentControlRequest { Command = "revoke_connection", ConnectionId = " c1 " });
        Assert.True(revoked.Ok, revoked.Message);
        Assert.False(_notifier.IsConnectionAllowed("c1"));

        Assert.False((await SendAsync(new AgentControlRequest { Command = "allow_connection" })).Ok);
    }

    private sealed class FakePlatform : IAgentPlatformServices
    {
        public string GetAgentId() => "agent-1";
        public string GetRdpHost(AgentOptions options) => "127.0.0.1";
        public int GetRdpPort(AgentOptions options) => 3389;
        public bool? GetRemoteDesktopEnabled(AgentOptions options) => true;
        public long? GetTotalPhysicalMemoryBytes() => null;
    }

    private sealed class FolderLayout(string root) : IAgentPathLayout
    {
        public string GetOptionsPath() => Path.Combine(root, "agent-options.json");
        public string GetConnectionRegistryPath() => Path.Combine(root, "agent-connections.dat");
        public string GetStateRoot() => root;
        public string GetViewerTokenPath() => Path.Combine(root, "viewer-token.txt");
    }

    private sealed class FakeCapture : IServiceCaptureControl
    {
        public string? StartError;
        public AgentControlCaptureStartRequest? LastStart;
        public (string, string?) LastRestart;

        public IReadOnlyList<WindowsSessionDescriptor> ListWindowsSessions() => [];
        public CaptureDisplayDescriptor[] ListDisplays() => [];

        public bool TryStart(AgentControlCaptureStartRequest request, out string? error)
        {
            LastStart = request;
            error = StartError;
            return error is null;
        }

        public string? LastStop;

        public bool TryStop(string relaySessionId)
        {
            LastStop = relaySessionId;
            return false;
        }

        public bool TryRequestRestart(string relaySessionId, string? captureDesktopOverride, out string? error)
        {
            LastRestart = (relaySessionId, captureDesktopOverride);
            error = null;
            return true;
        }

        public bool TryRecoverStartup(string relaySessionId, int expectedProcessId, out string? error)
        {
            error = "capture_generation_changed";
            return false;
        }

        public bool TryGetTargetSessionId(string relaySessionId, out int targetSessionId)
        {
            targetSessionId = 4;
            return true;
        }
    }

    private sealed class FakeFileHelpers : IServiceFileHelperControl
    {
        public (string, bool) LastStop;

        public bool TryStart(AgentControlFileHelperStartRequest request, out string? error)
        {
            error = null;
            return true;
        }

        public bool TryStop(string relaySessionId, bool terminal = false)
        {
            LastStop = (relaySessionId, terminal);
            return false;
        }
    }

    private sealed class FakePortal : IAgentServicePortal
    {
        public (string?, bool) LastDecision;

        private static Task<AgentControlResponse> Ok() => Task.FromResult(new AgentControlResponse { Ok = true, Message = "ok" });

        public Task<AgentControlResponse> RefreshScreenViewSecurityAsync(bool forcePolicySync, CancellationToken cancellationToken) => Ok();

        public Task<AgentControlResponse> ResolveApprovalAsync(string? attemptId, bool approve, CancellationToken cancellationToken)
        {
            LastDecision = (attemptId, approve);
            return Ok();
        }

        public Task<AgentControlResponse> BindAsync(string? bindCode, CancellationToken cancellationToken) => Ok();
        public Task<AgentControlResponse> UnbindAsync(CancellationToken cancellationToken) => Ok();
        public Task<AgentControlResponse> RefreshAccountBindingAsync(CancellationToken cancellationToken) => Ok();
        public Task<AgentControlResponse> RotateScreenAccessCodeAsync(CancellationToken cancellationToken) => Ok();
    }
}
