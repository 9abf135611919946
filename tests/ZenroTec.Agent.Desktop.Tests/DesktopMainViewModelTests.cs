using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Desktop.Tests;

public class DesktopMainViewModelTests
{
    private const string ConnectedStatus = """
        {"ok":true,"message":"ok","status":{"statusTitle":"Подключено","statusText":"Агент подключён к relay.","isRunning":true,"isConnected":true,
         "viewerToken":"vt-1","screenAccessCode":"12345678","isScreenAccessCodeAvailable":true,"isBoundToAccount":true,"boundAccountPlan":"Free",
         "screenViewSecurityPolicy":{"requiredFlags":9},"isScreenViewPinAvailable":true,"currentScreenViewPin":"424242",
         "activeSessions":[{"sessionId":"6f1c8f0e-8e44-4c53-9d59-2a4b9f3f0a11","connectionId":"c1","remoteMachineName":"VIEWER-PC","remoteUserName":"ivan","openedUtc":"2026-01-01T10:00:00Z"}],
         "pendingScreenViewApprovals":[{"attemptId":"a-1","requesterEmail":"boss@example.com","expiresUtc":"2026-01-01T10:05:00Z"}]}}
        """;

    [Fact]
    public async Task Root_window_shows_the_private_status_and_kicks_a_session_through_the_service()
    {
        var agent = new FakeAgent()
            .Reply("get_private_status", ConnectedStatus)
            .Reply("kick_session", """{"ok":true,"message":"kicked"}""");
        var vm = new DesktopMainViewModel(agent, new RecordingDialogs(), isRoot: () => true, startPolling: false);

        await vm.RefreshAsync();

        Assert.Equal(DesktopTrayState.Connected, vm.TrayState);
        Assert.Equal("Доступ включён", vm.FriendlyStatusTitle);
        Assert.Equal("123 456 78", vm.ScreenAccessCodeDisplay);
        Assert.True(vm.IsScreenAccessCodeAvailable);
        Assert.True(vm.RequiresScreenViewPassword);
        Assert.Equal("Требуется: пароль + PIN", vm.ScreenViewAuthorizationModeText);
        Assert.Equal("424242", vm.ScreenViewPinDisplay);
        Assert.Equal("vt-1", vm.GetViewerTokenSnapshot());
        Assert.Equal("Screen View: код 123 456 78", vm.TrayScreenViewMenuText);
        Assert.Equal("ivan", Assert.Single(vm.ActiveSessions).UserName);
        Assert.Equal("boss@example.com", Assert.Single(vm.PendingScreenViewApprovals).Requester);
        Assert.True(vm.CreateConnectionFileEnabled && vm.CanManageAccount);

        vm.KickSessionCommand.Execute(vm.ActiveSessions[0].SessionId);

        var kick = Assert.Single(agent.Requests, r => r.Command == "kick_session");
        Assert.Equal("6f1c8f0e-8e44-4c53-9d59-2a4b9f3f0a11", kick.SessionId);
        Assert.Equal("get_private_status", agent.Requests[^1].Command);
    }

    [Fact]
    public async Task A_refused_command_shows_the_service_message_and_a_silent_service_reads_as_unavailable()
    {
        var dialogs = new RecordingDialogs();
        var agent = new FakeAgent()
            .Reply("get_status", ConnectedStatus)
            .Reply("approve_screen_view", """{"ok":false,"message":"attempt_expired"}""");
        var vm = new DesktopMainViewModel(agent, dialogs, isRoot: () => false, startPolling: false);
        await vm.RefreshAsync();

        // A user that is not root reads the public status and may not manage the account.
        Assert.Equal("get_status", agent.Requests[0].Command);
        Assert.Equal(OperatingSystem.IsLinux(), !vm.CanManageAccount);

        var item = vm.PendingScreenViewApprovals[0];
        vm.ApproveScreenViewCommand.Execute(item);
        Assert.Equal("a-1", agent.Requests.Single(r => r.Command == "approve_screen_view").AttemptId);
        Assert.Equal("attempt_expired", item.StatusText);
        Assert.Single(dialogs.Messages);

        vm.RotateScreenAccessCodeCommand.Execute(null);
        Assert.Contains("Не удалось получить новый код.", dialogs.Messages);

        var down = new DesktopMainViewModel(new FakeAgent(), dialogs, isRoot: () => true, startPolling: false);
        await down.RefreshAsync();
        Assert.Equal(DesktopTrayState.Error, down.TrayState);
        Assert.Equal("Запустить службу", down.StartStopButtonText);
        Assert.False(down.IsScreenAccessCodeAvailable || down.CreateConnectionFileEnabled || down.CanManageAccount);
        Assert.Equal("Код появится после запуска службы", down.ScreenAccessCodePlaceholder);
    }

    [Fact]
    public async Task Chat_goes_to_the_daemon_with_the_token_in_the_session_folder_of_this_desktop_sessions_capture()
    {
        // The public status names the desktop session each capture shows; the daemon wrote the
        // capture's chat token into its session folder.
        var relay = Guid.NewGuid();
        var tokenPath = SessionPermissionsPaths.BuildChatTokenFilePath(relay.ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(tokenPath)!);
        File.WriteAllText(tokenPath, "9c2e41d7\n");
        var agent = new FakeAgent()
            .Reply("get_status", ConnectedStatus.Replace("6f1c8f0e-8e44-4c53-9d59-2a4b9f3f0a11", relay.ToString()).Replace("\"connectionId\":\"c1\"", "\"desktopSessionId\":\"c7\",\"connectionId\":\"c1\""))
            .Reply("get_capture_chat_state", """{"ok":true,"chatState":{"isVisible":true,"isConnected":true,"messages":[{"sequence":1,"senderRole":"viewer","senderName":"Иван","text":"Добрый день"}]}}""")
            .Reply("post_capture_chat_message", """{"ok":true}""");
        Environment.SetEnvironmentVariable("ZENROTEC_SESSION_ID", "c7");
        DesktopMainViewModel vm;
        try
        {
            vm = new DesktopMainViewModel(agent, new RecordingDialogs(), isRoot: () => false, startPolling: false);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ZENROTEC_SESSION_ID", null);
        }

        await vm.RefreshAsync();
        Assert.True(vm.IsCaptureChatVisible);
        Assert.Equal("Добрый день", Assert.Single(vm.CaptureChatMessages).Text);
        vm.CaptureChatInput = "Спасибо";
        vm.SendCaptureChatCommand.Execute(null);
        Directory.Delete(Path.GetDirectoryName(tokenPath)!, recursive: true);

        var post = agent.Requests.Single(r => r.Command == "post_capture_chat_message");
        Assert.Equal(("c7", "9c2e41d7", "Спасибо"), (post.DesktopSessionId, post.ChatSessionToken, post.ChatText));
        Assert.Equal(post.ChatSessionToken, agent.Requests.Single(r => r.Command == "get_capture_chat_state").ChatSessionToken);
    }
}
