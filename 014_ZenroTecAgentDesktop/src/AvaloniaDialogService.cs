using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ZenroTec.Agent.Ui;

namespace ZenroTec.Agent.Desktop;

/// <summary>
/// Message boxes and prompts for the desktop app. Every call is synchronous for its caller: the
/// dialog runs in a nested dispatcher frame until it closes. It is modal over the owner while the
/// owner is a visible window, otherwise a plain window.
/// </summary>
internal sealed class AvaloniaDialogService : IAgentDialogService
{
    public void ShowError(object? owner, string message, string title) => ShowMessage(owner, message, title, "#FFC0392B");

    public void ShowWarning(object? owner, string message, string title) => ShowMessage(owner, message, title, "#FFA15C00");

    public void ShowInformation(object? owner, string message, string title) => ShowMessage(owner, message, title, null);

    public bool ShowConfirmation(object? owner, string message, string title)
    {
        var accepted = false;
        var dialog = CreateDialog(title, message, null, out var buttons);
        AddButton(buttons, "Нет", "secondary", dialog, () => { });
        AddButton(buttons, "Да", "primary", dialog, () => accepted = true);
        RunModal(owner, dialog);
        return accepted;
    }

    public string? ShowTextPrompt(object? owner, string message, string title, string label)
        => ShowPrompt(owner, message, title, label, passwordChar: default);

    public string? ShowPasswordPrompt(object? owner, string message, string title)
        => ShowPrompt(owner, message, title, "Пароль", passwordChar: '●');

    public void CopyToClipboard(object? owner, string text)
    {
        var topLevel = (owner as Visual is { } visual ? TopLevel.GetTopLevel(visual) : null) ?? GetMainWindow();
        topLevel?.Clipboard?.SetTextAsync(text);
    }

    private static void ShowMessage(object? owner, string message, string title, string? accent)
    {
        var dialog = CreateDialog(title, message, accent, out var buttons);
        AddButton(buttons, "OK", "primary", dialog, () => { });
        RunModal(owner, dialog);
    }

    private static string? ShowPrompt(object? owner, string message, string title, string label, char passwordChar)
    {
        string? result = null;
        var dialog = CreateDialog(title, message, null, out var buttons);
        var input = new TextBox { PlaceholderText = label, PasswordChar = passwordChar, MinWidth = 320 };
        ((StackPanel)dialog.Content!).Children.Insert(1, input);
        AddButton(buttons, "Отмена", "secondary", dialog, () => { });
        AddButton(buttons, "OK", "primary", dialog, () => result = input.Text ?? "");
        input.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                result = input.Text ?? "";
                dialog.Close();
            }
        };
        dialog.Opened += (_, _) => input.Focus();
        RunModal(owner, dialog);
        // The typed text is not left in the closed window.
        input.Text = "";
        return result;
    }

    private static Window CreateDialog(string title, string message, string? accent, out StackPanel buttons)
    {
        buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 420 };
        if (accent is not null)
        {
            text.Foreground = SolidColorBrush.Parse(accent);
        }

        return new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Margin = new Thickness(20), Spacing = 16, Children = { text, buttons } }
        };
    }

    private static void AddButton(StackPanel buttons, string text, string cssClass, Window dialog, Action onClick)
    {
        var button = new Button { Content = text, MinWidth = 90 };
        button.Classes.Add(cssClass);
        button.Click += (_, _) =>
        {
            onClick();
            dialog.Close();
        };
        buttons.Children.Add(button);
    }

    private static void RunModal(object? owner, Window dialog)
    {
        var frame = new DispatcherFrame();
        dialog.Closed += (_, _) => frame.Continue = false;
        if (owner is Window { IsVisible: true } ownerWindow)
        {
            _ = dialog.ShowDialog(ownerWindow);
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dialog.Show();
        }

        Dispatcher.UIThread.PushFrame(frame);
    }

    private static Window? GetMainWindow()
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
}
