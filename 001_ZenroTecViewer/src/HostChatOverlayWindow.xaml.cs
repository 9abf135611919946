/*
 * Shows a small chat overlay that sits in the bottom-right corner of the screen's work area and
 * can be collapsed to just its header. When the user closes it, the window is only hidden and the
 * view model is told; only CloseFromOwner really closes it. The window reacts to the view model's
 * IsExpanded changes and scroll-to-end requests, resizing its rows and moving back to the corner
 * after each resize. Enter sends the message through the view model's command.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

public partial class HostChatOverlayWindow : Window
{
    private const double ExpandedHeight = 280;
    private const double CollapsedHeight = 62;

    private HostChatViewModel? _subscribedViewModel;
    private bool _allowClose;

    public HostChatOverlayWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            ChatInputTextBox.Focus();
            RepositionBottomRight();
            ApplyExpandedState();
        };
        DataContextChanged += (_, _) => AttachViewModel();
    }

    private HostChatViewModel? ViewModel => DataContext as HostChatViewModel;

    /// <summary>
    /// A user close is cancelled and turned into Hide, so the window and its state can be shown
    /// again; _allowClose is set only by CloseFromOwner.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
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

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
    }

    private void AttachViewModel()
    {
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.ChatScrollToEndRequested -= OnChatScrollToEndRequested;
            _subscribedViewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        _subscribedViewModel = ViewModel;
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.ChatScrollToEndRequested += OnChatScrollToEndRequested;
            _subscribedViewModel.PropertyChanged += ViewModelOnPropertyChanged;
            ApplyExpandedState();
        }
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(HostChatViewModel.IsExpanded))
        {
            // Invoke runs the layout change on the window's thread, whatever thread raises
            // PropertyChanged.
            Dispatcher.Invoke(ApplyExpandedState);
        }
    }

    private void OnChatScrollToEndRequested()
    {
        // BeginInvoke queues the scroll behind pending work, so an item just added to the bound
        // collection is already in Items when the list scrolls.
        Dispatcher.BeginInvoke(() =>
        {
            if (MessagesList.Items.Count > 0)
            {
                MessagesList.ScrollIntoView(MessagesList.Items[^1]!);
            }
        });
    }

    private void ChatInput_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shift+Enter is not handled here and goes on to the text box; plain Enter sends only when
        // the command can run, otherwise the key also goes on.
        if (e.Key != Key.Enter || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            return;
        }

        if (ViewModel?.SendChatMessageCommand.CanExecute(null) == true)
        {
            ViewModel.SendChatMessageCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void Header_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        try
        {
            DragMove();
        }
        catch
        {
        }
    }

    private void Toggle_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        ViewModel.IsExpanded = !ViewModel.IsExpanded;
        ApplyExpandedState();
    }

    private void RepositionBottomRight()
    {
        var area = SystemParameters.WorkArea;
        // The window keeps a 24-pixel gap from the right and bottom edges of the work area, which
        // leaves out the taskbar.
        Left = area.Right - Width - 24;
        Top = area.Bottom - Height - 24;
    }

    private void ApplyExpandedState()
    {
        // With no view model, the window defaults to expanded.
        var isExpanded = ViewModel?.IsExpanded ?? true;
        MessagesRow.Height = isExpanded ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        ComposeRow.Height = isExpanded ? new GridLength(58) : new GridLength(0);
        Height = isExpanded ? ExpandedHeight : CollapsedHeight;
        ToggleButton.Content = isExpanded ? "−" : "+";
        // Runs after Height changes because Top depends on it; with a work-area bottom of 1040,
        // Top is 736 when expanded (280 high) and 954 when collapsed (62 high), so the bottom edge
        // stays in place.
        RepositionBottomRight();
    }
}
