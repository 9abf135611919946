using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace ZenroTec.Agent.Desktop;

/// <summary>The credential dialog and the replace-or-keep question, shown over the owner.</summary>
internal sealed class LinuxGnomeRdpCredentialDialogService : ILinuxGnomeRdpCredentialDialogService
{
    public Task<LinuxGnomeRdpCredentialResult> PromptCredentialsAsync(Window owner, string prefilledUserName, CancellationToken cancellationToken = default)
        => LinuxGnomeRdpCredentialDialog.ShowModalAsync(owner, prefilledUserName, cancellationToken);

    public async Task<bool> ConfirmCredentialReplacementAsync(Window owner, string? candidateUser = null, CancellationToken cancellationToken = default)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            return await Dispatcher.UIThread.InvokeAsync(() => ConfirmCredentialReplacementAsync(owner, candidateUser, cancellationToken));
        }

        cancellationToken.ThrowIfCancellationRequested();
        var message = string.IsNullOrWhiteSpace(candidateUser)
            ? "В GNOME Remote Login уже заданы общие реквизиты. Заменить их?"
            : $"В GNOME Remote Login уже заданы общие реквизиты. Заменить их реквизитами пользователя «{candidateUser}»?";
        var replace = false;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10 };
        var dialog = new Window
        {
            Title = "GNOME Remote Login",
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Avalonia.Thickness(20),
                Spacing = 16,
                Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, buttons }
            }
        };
        var keep = new Button { Content = "Оставить текущие" };
        keep.Click += (_, _) => dialog.Close();
        var replaceButton = new Button { Content = "Заменить" };
        replaceButton.Click += (_, _) => { replace = true; dialog.Close(); };
        buttons.Children.Add(keep);
        buttons.Children.Add(replaceButton);

        var closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        dialog.Closed += (_, _) => closed.TrySetResult();
        using var registration = cancellationToken.Register(() => Dispatcher.UIThread.Post(dialog.Close));
        if (owner is { IsVisible: true })
        {
            _ = dialog.ShowDialog(owner);
        }
        else
        {
            dialog.Show();
        }

        await closed.Task.ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        return replace;
    }
}
