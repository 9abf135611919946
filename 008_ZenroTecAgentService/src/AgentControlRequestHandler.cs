using System.Text.Json;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Service;

/// <summary>The capture helper jobs the control pipe can ask for (CaptureSessionManager).</summary>
internal interface IServiceCaptureControl
{
    IReadOnlyList<WindowsSessionDescriptor> ListWindowsSessions();
    CaptureDisplayDescriptor[] ListDisplays();
    bool TryStart(AgentControlCaptureStartRequest request, out string? error);
    bool TryStop(string relaySessionId);
    bool TryRequestRestart(string relaySessionId, string? captureDesktopOverride, out string? error);
    bool TryRecoverStartup(string relaySessionId, int expectedProcessId, out string? error);
    bool TryGetTargetSessionId(string relaySessionId, out int targetSessionId);
}

/// <summary>The file helper jobs the control pipe can ask for (FileHelperSessionManager).</summary>
internal interface IServiceFileHelperControl
{
    bool TryStart(AgentControlFileHelperStartRequest request, out string? error);
    bool TryStop(string relaySessionId, bool terminal = false);
}

/// <summary>The portal-backed jobs: screen-view approvals, account binding, screen access code.</summary>
internal interface IAgentServicePortal
{
    Task<AgentControlResponse> RefreshScreenViewSecurityAsync(bool forcePolicySync, CancellationToken cancellationToken);
    Task<AgentControlResponse> ResolveApprovalAsync(string? attemptId, bool approve, CancellationToken cancellationToken);
    Task<AgentControlResponse> BindAsync(string? bindCode, CancellationToken cancellationToken);
    Task<AgentControlResponse> UnbindAsync(CancellationToken cancellationToken);
    Task<AgentControlResponse> RefreshAccountBindingAsync(CancellationToken cancellationToken);
    Task<AgentControlResponse> RotateScreenAccessCodeAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Answers one line of the service control pipe (ZenroTec.Agent.Service.Control.v1): a camelCase
/// JSON AgentControlRequest in, one AgentControlResponse line out. The pipe server owns the
/// transport; everything here runs without Windows-only types.
/// </summary>
internal sealed class AgentControlRequestHandler
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly AgentServiceNotifier _notifier;
    private readonly Func<AgentOptions> _getOptions;
    private readonly IAgentPathLayout _layout;
    private readonly IAgentPlatformServices _platform;
    private readonly IServiceCaptureControl _captureSessions;
    private readonly IServiceFileHelperControl _fileHelperSessions;
    private readonly IAgentServicePortal _portal;
    private readonly AgentCaptureChatService _captureChat;
    private readonly Func<Task> _restartAgentHost;

    public AgentControlRequestHandler(
        AgentServiceNotifier notifier,
        Func<AgentOptions> getOptions,
        IAgentPathLayout layout,
        IAgentPlatformServices platform,
        IServiceCaptureControl captureSessions,
        IServiceFileHelperControl fileHelperSessions,
        IAgentServicePortal portal,
        AgentCaptureChatService captureChat,
        Func<Task> restartAgentHost)
    {
        _notifier = notifier;
        _getOptions = getOptions;
        _layout = layout;
        _platform = platform;
        _captureSessions = captureSessions;
        _fileHelperSessions = fileHelperSessions;
        _portal = portal;
        _captureChat = captureChat;
        _restartAgentHost = restartAgentHost;
    }

    public async Task<string> HandleLineAsync(string? line, CancellationToken cancellationToken)
    {
        AgentControlResponse response;
        if (string.IsNullOrWhiteSpace(line))
        {
            response = Fail("Пустой запрос.");
        }
        else
        {
            AgentControlRequest? request = null;
            try
            {
                request = JsonSerializer.Deserialize<AgentControlRequest>(line, JsonOptions);
            }
            catch (JsonException)
            {
            }

            response = request is null
                ? Fail("Неверный формат запроса.")
                : await DispatchAsync(request, cancellationToken).ConfigureAwait(false);
        }

        return JsonSerializer.Serialize(response, JsonOptions);
    }

    public Task<AgentControlResponse> DispatchAsync(AgentControlRequest request, CancellationToken cancellationToken)
    {
        var command = request.Command?.Trim().ToLowerInvariant() ?? "";
        return command switch
        {
            "get_status" or "get_private_status" => Task.FromResult(StatusResponse("ok")),
            "list_windows_sessions" => Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "ok",
                WindowsSessions = _captureSessions.ListWindowsSessions().ToArray(),
                Displays = _captureSessions.ListDisplays()
            }),
            "start_capture" => Task.FromResult(StartCapture(request.Capture)),
            "restart_capture" => Task.FromResult(Result(
                _captureSessions.TryRequestRestart(request.SessionId ?? "", request.CaptureDesktop, out var restartError),
                "capture_restart_requested",
                restartError)),
            "recover_capture_startup" => Task.FromResult(Result(
                _captureSessions.TryRecoverStartup(request.SessionId ?? "", request.ExpectedCaptureProcessId ?? 0, out var recoverError),
                "capture_restart_requested",
                recoverError)),
            // The overlay's "Завершить" (002 CaptureChatControlClient names its Windows session) ends the session too.
            "stop_capture" when request.WindowsSessionId is not null => Task.FromResult(StopLocalCapture(request.SessionId)),
            "stop_capture" => Task.FromResult(Result(_captureSessions.TryStop(request.SessionId ?? ""), "capture_stopped", "capture_not_found")),
            "get_capture_target" => Task.FromResult(GetCaptureTarget(request.SessionId)),
            "start_file_helper" => Task.FromResult(StartFileHelper(request.FileHelper)),
            "stop_file_helper" => Task.FromResult(Result(
                _fileHelperSessions.TryStop(request.SessionId ?? "", request.Terminal),
                "file_helper_stopped",
                "file_helper_not_found")),
            "kick_session" => Task.FromResult(Kick(request.SessionId)),
            "register_connection" => Task.FromResult(RegisterConnection(request.RegistryItem)),
            "revoke_connection" => Task.FromResult(ChangeConnection(request.ConnectionId, (r, id) => r.Revoke(id))),
            "allow_connection" => Task.FromResult(ChangeConnection(request.ConnectionId, (r, id) => r.Allow(id))),
            "delete_connection" => Task.FromResult(ChangeConnection(request.ConnectionId, (r, id) => r.Delete(id))),
            "refresh_screen_view_security" => _portal.RefreshScreenViewSecurityAsync(true, cancellationToken),
            "list_pending_screen_view_approvals" => _portal.RefreshScreenViewSecurityAsync(false, cancellationToken),
            "approve_screen_view" => _portal.ResolveApprovalAsync(request.AttemptId, approve: true, cancellationToken),
            "reject_screen_view" => _portal.ResolveApprovalAsync(request.AttemptId, approve: false, cancellationToken),
            "bind_account" => _portal.BindAsync(request.BindCode, cancellationToken),
            "unbind_account" => _portal.UnbindAsync(cancellationToken),
            "refresh_account_binding" => _portal.RefreshAccountBindingAsync(cancellationToken),
            "rotate_screen_access_code" => _portal.RotateScreenAccessCodeAsync(cancellationToken),
            // The capture helper's chat panel (002 CaptureChatControlClient): one conversation per capture.
            "get_capture_chat_state" or "mark_capture_chat_read" or "post_capture_chat_message"
                when !AgentCaptureChatAccess.CanServeForWindowsSession(request.WindowsSessionId ?? 0) => Task.FromResult(Fail("capture_chat_unavailable")),
            "get_capture_chat_state" => Task.FromResult(new AgentControlResponse { Ok = true, Message = "ok", ChatState = _captureChat.GetState(request.SessionId) }),
            "mark_capture_chat_read" => Task.FromResult(MarkCaptureChatRead(request.SessionId)),
            "post_capture_chat_message" => _captureChat.PostAsync(request.SessionId, request.ChatSenderName, request.ChatText, cancellationToken),
            "get_options" => Task.FromResult(new AgentControlResponse { Ok = true, Message = "ok", Options = _getOptions() }),
            "save_options" => SaveOptionsAsync(request.Options),
            _ => Task.FromResult(Fail("Неизвестная команда: " + request.Command))
        };
    }

    private AgentControlResponse StartCapture(AgentControlCaptureStartRequest? capture)
    {
        if (capture is null)
        {
            return Fail("invalid_capture_request");
        }

        return Result(_captureSessions.TryStart(capture, out var error), "capture_started", error);
    }

    private AgentControlResponse GetCaptureTarget(string? relaySessionId)
    {
        if (!_captureSessions.TryGetTargetSessionId(relaySessionId ?? "", out var target))
        {
            return Fail("capture_not_found");
        }

        return new AgentControlResponse { Ok = true, Message = "ok", ResolvedCaptureTargetWindowsSessionId = target };
    }

    private AgentControlResponse StartFileHelper(AgentControlFileHelperStartRequest? fileHelper)
    {
        if (fileHelper is null)
        {
            return Fail("invalid_file_helper_request");
        }

        return Result(_fileHelperSessions.TryStart(fileHelper, out var error), "file_helper_started", error);
    }

    private AgentControlResponse MarkCaptureChatRead(string? relaySessionId)
    {
        _captureChat.MarkRead(relaySessionId);
        return new AgentControlResponse { Ok = true, Message = "ok", ChatState = _captureChat.GetState(relaySessionId) };
    }

    private AgentControlResponse StopLocalCapture(string? relaySessionId)
    {
        _captureSessions.TryStop(relaySessionId ?? "");
        return Result(_notifier.TryKick(relaySessionId), "capture_stopped", "invalid_session_id");
    }

    private AgentControlResponse Kick(string? sessionId)
    {
        var kicked = _notifier.TryKick(sessionId);
        var response = StatusResponse(kicked ? "kicked" : "invalid_session_id");
        response.Ok = kicked;
        return response;
    }

    private AgentControlResponse RegisterConnection(AgentConnectionRegistryItem? item)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.ConnectionId))
        {
            return Fail("Не передан RegistryItem или ConnectionId.");
        }

        try
        {
            _notifier.Registry.AddOrReplace(item);
            return StatusResponse("registered");
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    private AgentControlResponse ChangeConnection(string? connectionId, Action<AgentConnectionRegistry, string> change)
    {
        var id = connectionId?.Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            return Fail("Не передан ConnectionId.");
        }

        try
        {
            change(_notifier.Registry, id);
            return StatusResponse("updated");
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    /// <summary>The options getter reads the saved file, so the status and get_options give them next.</summary>
    private async Task<AgentControlResponse> SaveOptionsAsync(AgentOptions? options)
    {
        if (options is null)
        {
            return Fail("Параметры не переданы.");
        }

        AgentOptionsStore.SaveAdminOptions(options, _layout);
        await _restartAgentHost().ConfigureAwait(false);
        return StatusResponse("saved");
    }

    private AgentControlResponse StatusResponse(string message) => new()
    {
        Ok = true,
        Message = message,
        Status = _notifier.GetStatus(_getOptions(), _platform)
    };

    private static AgentControlResponse Result(bool ok, string okMessage, string? error)
        => new() { Ok = ok, Message = ok ? okMessage : error ?? "failed" };

    private static AgentControlResponse Fail(string message) => new() { Ok = false, Message = message };
}
