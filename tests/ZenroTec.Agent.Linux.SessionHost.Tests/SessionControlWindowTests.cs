using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Linux.SessionHost.Capture;
using ZenroTec.Agent.Linux.SessionHost.Ui;

namespace ZenroTec.Agent.Linux.SessionHost.Tests;

public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = true });
}

public sealed class HeadlessSessionFixture : IDisposable
{
    public HeadlessUnitTestSession Session { get; } = HeadlessUnitTestSession.StartNew(typeof(HeadlessApp));

    public void Dispose() => Session.Dispose();
}

public sealed class SessionControlWindowTests(HeadlessSessionFixture ui) : IClassFixture<HeadlessSessionFixture>, IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("zt-status-").FullName;

    [Fact]
    public Task Permission_switch_turns_a_permission_off_for_the_session_but_not_right_after_remote_input() => ui.Session.Dispatch(async () =>
    {
        var relay = Guid.NewGuid().ToString("N");
        var activity = new RemoteInputActivity();
        var window = Open(relay, "c2", activity, new FakeStatusSocket(Path.Combine(_root, "status.sock")));
        var rows = window.Permissions.Children.OfType<Grid>().ToList();
        Assert.Equal(["Экран", "Мышь", "Клавиатура", "Буфер", "Звук", "Команды", "Рестарт"],
            rows.Select(r => r.Children.OfType<TextBlock>().Single().Text));
        var mouse = rows[1].Children.OfType<Border>().Single();

        Click(window, mouse);
        Assert.False(new LinuxSessionPermissionManager(relay).Snapshot.IsEnabled("mouse_control"));
        Assert.Equal(Color.Parse("#5A6B80"), ((ISolidColorBrush)mouse.Background!).Color);

        // A click arriving with the operator's own input is the operator's, not the user's.
        activity.MarkRemoteInput();
        Click(window, mouse);
        Assert.False(new LinuxSessionPermissionManager(relay).Snapshot.IsEnabled("mouse_control"));
        window.AllowClose = true;
        window.Close();
        await Task.CompletedTask;
    }, CancellationToken.None);

    [Fact]
    public Task Chat_shows_the_operator_and_messages_and_posts_the_users_text() => ui.Session.Dispatch(async () =>
    {
        var relayGuid = Guid.NewGuid();
        using var status = new FakeStatusSocket(Path.Combine(_root, "status.sock"))
        {
            Sessions = [new ActiveAgentSessionDto { SessionId = relayGuid, DesktopSessionId = "c2", RemoteUserName = "ivan", RemoteMachineName = "ws-12", OpenedUtc = DateTimeOffset.UtcNow }],
            Chat = new AgentCaptureChatStateDto
            {
                IsConnected = true,
                Messages = [new AgentCaptureChatMessageDto { Sequence = 1, CreatedUtc = DateTimeOffset.UtcNow, SenderRole = "operator", SenderName = "ivan", Text = "Здравствуйте" }],
            },
        };
        var window = Open(relayGuid.ToString("N"), "c2", new RemoteInputActivity(), status);
        await WaitUntil(() => window.Operator.Text == "Оператор: ivan (ws-12)");
        await WaitUntil(() => Texts(window.Messages).Contains("Здравствуйте"));
        Assert.Equal("Сессии (1)", window.SessionsTab.Header);

        window.Compose.Text = "Добрый день";
        window.Send.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitUntil(() => string.IsNullOrEmpty(window.Compose.Text));
        var post = status.Requests.Single(r => r.Command == "post_capture_chat_message");
        Assert.Equal(("Добрый день", "c2", ChatToken), (post.ChatText, post.DesktopSessionId, post.ChatSessionToken));
        window.AllowClose = true;
        window.Close();
    }, CancellationToken.None);

    /// <summary>The chat token the daemon would have written into the session folder.</summary>
    private const string ChatToken = "9c2e41d7";

    private static SessionControlWindow Open(string relay, string desktop, RemoteInputActivity activity, FakeStatusSocket status)
    {
        var window = new SessionControlWindow(relay, desktop, ChatToken, activity);
        // The panel talks to the daemon's fixed status socket; here it talks to the test's.
        typeof(SessionControlWindow).GetField("_client", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(window, new SessionHostChatClient(desktop, ChatToken, status.Path));
        window.Show();
        return window;
    }

    private static void Click(Window window, Avalonia.Controls.Control target)
    {
        var center = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), window)!.Value;
        window.MouseDown(center, MouseButton.Left);
        window.MouseUp(center, MouseButton.Left);
    }

    private static IEnumerable<string?> Texts(Panel panel) =>
        panel.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    public void Dispose() => Directory.Delete(_root, true);
}

/// <summary>Answers the panel's status-socket requests from fixed state and records them.</summary>
internal sealed class FakeStatusSocket : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly CancellationTokenSource _stop = new();

    public FakeStatusSocket(string path)
    {
        Path = path;
        _listener.Bind(new UnixDomainSocketEndPoint(path));
        _listener.Listen(8);
        _ = AcceptAsync();
    }

    public string Path { get; }
    public List<ActiveAgentSessionDto> Sessions { get; init; } = [];
    public AgentCaptureChatStateDto Chat { get; init; } = new();
    public List<AgentControlRequest> Requests { get; } = [];

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            using var client = await _listener.AcceptAsync(_stop.Token);
            await using var stream = new NetworkStream(client);
            using var reader = new StreamReader(stream);
            var request = JsonSerializer.Deserialize<AgentControlRequest>((await reader.ReadLineAsync())!, Json)!;
            lock (Requests) Requests.Add(request);
            var response = request.Command switch
            {
                "get_status" => new AgentControlResponse { Ok = true, Status = new AgentServiceStatusDto { ActiveSessions = Sessions } },
                "get_capture_chat_state" => new AgentControlResponse { Ok = true, ChatState = Chat },
                _ => new AgentControlResponse { Ok = true },
            };
            await stream.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(response, Json) + "\n"));
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Dispose();
    }
}
