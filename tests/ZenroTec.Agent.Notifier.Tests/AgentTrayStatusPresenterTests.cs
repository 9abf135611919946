using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZenroTec.Agent.Notifier;

namespace ZenroTec.Agent.Notifier.Tests;

public class AgentTrayStatusPresenterTests
{
    private static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Unreachable_service_is_reported_as_disconnected()
    {
        var view = AgentTrayStatusPresenter.Build(null, Now);

        Assert.Equal(AgentTrayState.Disconnected, view.State);
        Assert.Equal("ZenroTec Agent" + Environment.NewLine + "Статус: служба недоступна", view.NotifyText);
        Assert.Null(view.Approval);
    }

    [Fact]
    public void Connected_status_shows_grouped_code_and_live_pin_only_when_available()
    {
        var status = new AgentServiceStatusDto
        {
            IsRunning = true,
            IsConnected = true,
            StatusTitle = "Подключено",
            ScreenAccessCode = "123456789",
            IsScreenAccessCodeAvailable = true,
            IsScreenViewPinAvailable = true,
            CurrentScreenViewPin = "4711",
            CurrentScreenViewPinExpiresUtc = Now.AddSeconds(20)
        };

        var view = AgentTrayStatusPresenter.Build(status, Now);
        Assert.Equal(AgentTrayState.Connected, view.State);
        Assert.Equal(
            string.Join(Environment.NewLine, "ZenroTec Agent", "Статус: Подключено", "Код: 123 456 789", "PIN: 4711"),
            view.NotifyText);

        status.IsScreenAccessCodeAvailable = false;
        status.CurrentScreenViewPinExpiresUtc = Now.AddSeconds(-1);
        status.IsConnected = false;
        status.StatusTitle = "";
        view = AgentTrayStatusPresenter.Build(status, Now);
        Assert.Equal(AgentTrayState.Connecting, view.State);
        Assert.Equal("ZenroTec Agent" + Environment.NewLine + "Статус: подключение…", view.NotifyText);
    }

    [Fact]
    public void Popup_gets_the_oldest_live_request_once_and_hides_when_none_is_left()
    {
        var status = new AgentServiceStatusDto
        {
            PendingScreenViewApprovals =
            [
                new() { AttemptId = "expired", CreatedUtc = Now.AddMinutes(-9), ExpiresUtc = Now.AddSeconds(-1) },
                new() { AttemptId = " ", CreatedUtc = Now.AddMinutes(-8), ExpiresUtc = Now.AddMinutes(5) },
                new() { AttemptId = "newer", CreatedUtc = Now.AddMinutes(-1), ExpiresUtc = Now.AddMinutes(5) },
                new() { AttemptId = "older", CreatedUtc = Now.AddMinutes(-2), ExpiresUtc = Now.AddMinutes(5) }
            ]
        };

        var selected = AgentTrayStatusPresenter.SelectApproval(status, Now);
        Assert.Equal("older", selected?.AttemptId);

        Assert.Equal(ApprovalPopupAction.Show, AgentTrayStatusPresenter.DecideApprovalPopup(selected, "", popupVisible: false));
        // Polling the same request again keeps the popup where the user dragged it (or closed it).
        Assert.Equal(ApprovalPopupAction.None, AgentTrayStatusPresenter.DecideApprovalPopup(selected, "older", popupVisible: false));
        Assert.Equal(ApprovalPopupAction.Show, AgentTrayStatusPresenter.DecideApprovalPopup(selected, "other", popupVisible: true));
        Assert.Equal(ApprovalPopupAction.Hide, AgentTrayStatusPresenter.DecideApprovalPopup(null, "older", popupVisible: true));
        Assert.Equal(ApprovalPopupAction.None, AgentTrayStatusPresenter.DecideApprovalPopup(null, "", popupVisible: false));
    }
}

public class NotifierNotifyTextFormatterTests
{
    [Fact]
    public void Tooltip_never_exceeds_63_characters()
    {
        var longLine = new string('x', 80);
        Assert.Equal(new string('x', 62) + "…", NotifierNotifyTextFormatter.FitNotifyText(longLine));

        // Whole lines are dropped from the bottom once the total would pass the limit.
        var text = NotifierNotifyTextFormatter.BuildNotifyText(new string('s', 30), "1234567", "123456");
        Assert.True(text.Length <= 63, text);
        Assert.Equal(string.Join(Environment.NewLine, "ZenroTec Agent", "Статус: " + new string('s', 30)), text);

        Assert.Equal("ZenroTec Agent" + Environment.NewLine + "Статус: неизвестно", NotifierNotifyTextFormatter.BuildNotifyText("  ", ""));
    }
}

public class NotifierControlClientTests
{
    [Fact]
    public async Task On_linux_the_popups_request_comes_from_the_private_status_and_the_answer_goes_back_on_control_sock()
    {
        // The daemon's control.sock (root only): the private status carries the pending approval.
        var folder = Directory.CreateTempSubdirectory("zt-notifier-").FullName;
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(Path.Combine(folder, "control.sock")));
        listener.Listen(2);
        var commands = new List<string>();
        var daemon = Task.Run(async () =>
        {
            foreach (var reply in new[]
            {
                """{"ok":true,"status":{"pendingScreenViewApprovals":[{"attemptId":"a1","viewerMachineName":"VIEWER-PC2","viewerUserName":"bob","expiresUtc":"2099-01-01T00:00:00Z"}]}}""",
                """{"ok":true,"message":"approved"}"""
            })
            {
                using var client = await listener.AcceptAsync();
                await using var stream = new NetworkStream(client);
                using var reader = new StreamReader(stream);
                commands.Add(JsonDocument.Parse((await reader.ReadLineAsync())!).RootElement.GetProperty("command").GetString()!);
                await stream.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
            }
        });
        var control = new NotifierControlClient(folder);

        var status = control.GetStatus(out var error);
        Assert.Equal("VIEWER-PC2", AgentTrayStatusPresenter.Build(status?.Status, DateTimeOffset.UtcNow).Approval?.ViewerMachineName);
        Assert.True(control.Send(new NotifierControlRequest { Command = "approve_screen_view", AttemptId = "a1" }, out error)?.Ok, error);
        await daemon;
        Assert.Equal(["get_private_status", "approve_screen_view"], commands);
        Directory.Delete(folder, recursive: true);
    }
}
