/*
 * Shows a chat window whose close requests from the user only hide it and notify the view model;
 * only CloseFromOwner lets it really close. Its view model is re-subscribed whenever DataContext
 * changes, so scroll-to-end requests reach the message list. Enter sends a message through the
 * view model's command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

public partial class CaptureChatWindow : Window
{
    private ICaptureChatWindowViewModel? _subscribedViewModel;
    /// <summary>
    /// Stays false until CloseFromOwner, so OnClosing turns every other close into a hide.
    /// </summary>
    private bool _allowClose;

    public CaptureChatWindow()
    {
        InitializeComponent();

        Loaded += (_, _) => ChatInputTextBox.Focus();
        DataContextChanged += (_, _) => AttachViewModel();
    }

    private ICaptureChatWindowViewModel? ViewModel => DataContext as ICaptureChatWindowViewModel;

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            Hide();
            ViewModel?.ChatWindowClosedByUser();
            return;
        }

        base.OnClosing(e);
    }

    public void CloseFromOwner()
    {
        _allowClose = true;
        Close();
    }

    /// <summary>
    /// Unhooks the previous view model before hooking the new one, so a replaced DataContext
    /// neither keeps receiving scroll requests nor triggers the handler twice.
    /// </summary>
    private void AttachViewModel()
    {
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.ChatScrollToEndRequested -= ViewModel_OnChatScrollToEndRequested;
        }

        _subscribedViewModel = ViewModel;
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.ChatScrollToEndRequested += ViewModel_OnChatScrollToEndRequested;
        }
    }

    private void ViewModel_OnChatScrollToEndRequested()
    {
        // Queues the scroll on the window's dispatcher, so it runs on the UI thread after work
        // already queued; the Count check avoids indexing an empty list.
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (ChatMessagesListBox.Items.Count > 0)
            {
                ChatMessagesListBox.ScrollIntoView(ChatMessagesListBox.Items[^1]);
            }
        });
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        Hide();
        ViewModel?.ChatWindowClosedByUser();
    }

    private void Header_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        try
        {
            // Any exception from DragMove is ignored, so a failed drag leaves the window where it
            // is.
            DragMove();
        }
        catch
        {
        }
    }

    private void ChatInput_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is left to the text box rather than sending.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            return;
        }

        if (ViewModel?.SendChatMessageCommand.CanExecute(null) == true)
        {
            ViewModel.SendChatMessageCommand.Execute(null);
            // Marked handled only after a send; if the command cannot run, Enter still reaches the
            // text box.
            e.Handled = true;
        }
    }
}
