using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace ZenroTec.Agent.Desktop.Tests;

[Collection("avalonia")]
public class SettingsAndCredentialDialogTests(HeadlessSession headless)
{
    private const string Status = """
        {"ok":true,"message":"ok","status":{"statusTitle":"Подключено","isRunning":true,"reconnectMinMs":2000,"reconnectMaxMs":30000,
         "screenViewSecurityPolicy":{"requiredFlags":1,"approvalTimeoutSeconds":90,"allowedPortalUsersRaw":""}}}
        """;

    [Fact]
    public Task Settings_refuse_bad_input_with_a_warning_and_save_a_valid_policy_through_the_service() => headless.Run(async () =>
    {
        var agent = new FakeAgent()
            .Reply("get_status", Status)
            .Reply("save_public_settings", """{"ok":true,"message":"saved"}""")
            .Reply("refresh_screen_view_security", """{"ok":true,"message":"ok"}""");
        var window = new AgentSettingsWindow(agent);
        window.Show();
        await WaitUntil(() => window.SaveButton.IsEnabled);

        // Loaded: the password-only policy selects mode 1 and its editor.
        Assert.Equal(1, window.AuthorizationModeComboBox.SelectedIndex);
        Assert.Equal("90", window.ApprovalTimeoutTextBox.Text);
        Assert.True(window.PasswordPanel.IsVisible);

        window.ApprovalTimeoutTextBox.Text = "0";
        Assert.Equal("Timeout подтверждения должен быть положительным числом.", ClickAndReadDialog(window, window.SaveButton));
        window.ApprovalTimeoutTextBox.Text = "60";

        window.AuthorizationModeComboBox.SelectedIndex = 5;
        window.PasswordCheckBox.IsChecked = false;
        Assert.Equal("Для комбинированного режима выберите хотя бы один фактор.", ClickAndReadDialog(window, window.SaveButton));

        window.PortalUserCheckBox.IsChecked = true;
        window.AllowedPortalUsersTextBox.Text = "  \n ";
        Assert.Equal("Для режима со списком пользователей укажите хотя бы один email.", ClickAndReadDialog(window, window.SaveButton));
        Assert.DoesNotContain(agent.Requests, r => r.Command == "save_public_settings");

        window.AllowedPortalUsersTextBox.Text = "Boss@Example.com\r\nboss@example.com\nops@example.com";
        window.PasswordCheckBox.IsChecked = true;
        window.PasswordTextBox.Text = "s3cret";
        window.SaveButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await WaitUntil(() => !window.IsVisible);

        var save = Assert.Single(agent.Requests, r => r.Command == "save_public_settings").PublicSettings!;
        Assert.Equal(5, save.RequiredFlags);
        Assert.Equal("s3cret", save.NewPassword);
        Assert.Equal("boss@example.com" + Environment.NewLine + "ops@example.com", save.AllowedPortalUsersRaw);
        Assert.Equal((60, 2000, 30000), (save.ApprovalTimeoutSeconds, save.ReconnectMinMs, save.ReconnectMaxMs));
        Assert.Equal("refresh_screen_view_security", agent.Requests[^1].Command);
    });

    [Theory]
    [InlineData("", "pw", "pw", true, "Укажите имя пользователя в системе.")]
    [InlineData("al\tice", "pw", "pw", true, "Имя пользователя содержит недопустимые управляющие символы.")]
    [InlineData("alice", "p", "p", true, "Пароль должен содержать не менее 2 символов.")]
    [InlineData("alice", "pw\n", "pw\n", true, "Пароль содержит недопустимые управляющие символы.")]
    [InlineData("alice", "secret", "Secret", true, "Пароли не совпадают. Повторите ввод подтверждения.")]
    [InlineData("alice", "secret", "secret", false, "Необходимо подтвердить настройку системного шлюза с указанными учетными данными.")]
    public Task Credential_dialog_refuses_each_bad_field_with_its_message(string user, string password, string confirm, bool consent, string expected) => headless.Run(() =>
    {
        var dialog = new LinuxGnomeRdpCredentialDialog();
        dialog.UserNameTextBox.Text = user;
        dialog.PasswordTextBox.Text = password;
        dialog.ConfirmPasswordTextBox.Text = confirm;
        dialog.ConsentCheckBox.IsChecked = consent;

        dialog.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.True(dialog.ValidationMessageTextBlock.IsVisible);
        Assert.Equal(expected, dialog.ValidationMessageTextBlock.Text);
        Assert.Equal(password, dialog.PasswordTextBox.Text);
        return Task.CompletedTask;
    });

    [Fact]
    public Task Credential_dialog_returns_the_trimmed_user_and_password_bytes_and_clears_its_fields() => headless.Run(async () =>
    {
        var owner = new Window();
        owner.Show();
        var shown = LinuxGnomeRdpCredentialDialog.ShowModalAsync(owner, "  alice ");
        var dialog = owner.OwnedWindows.OfType<LinuxGnomeRdpCredentialDialog>().Single();
        Assert.Equal("  alice ", dialog.UserNameTextBox.Text);
        dialog.PasswordTextBox.Text = "пароль 1";
        dialog.ConfirmPasswordTextBox.Text = "пароль 1";
        dialog.ConsentCheckBox.IsChecked = true;

        dialog.SubmitButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        using var result = await shown;

        Assert.Equal(LinuxGnomeRdpCredentialResultStatus.Confirmed, result.Status);
        Assert.Equal("alice", result.Secret!.UserName);
        Assert.Equal("пароль 1"u8.ToArray(), result.Secret.GetPasswordBytesCopy());
        Assert.Equal("", dialog.PasswordTextBox.Text);
    });

    /// <summary>Clicks a button whose handler opens a synchronous dialog; returns the dialog's message and closes it.</summary>
    private static string? ClickAndReadDialog(Window owner, Button button)
    {
        string? message = null;
        Dispatcher.UIThread.Post(() =>
        {
            var dialog = owner.OwnedWindows.Last();
            message = ((StackPanel)dialog.Content!).Children.OfType<TextBlock>().First().Text;
            dialog.Close();
        }, DispatcherPriority.Background);
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return message;
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(10);
        Assert.True(condition());
    }
}
