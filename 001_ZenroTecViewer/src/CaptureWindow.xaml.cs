using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

/// <summary>
/// The screen-view window: the remote picture on a stage that passes pointer and keys to
/// <see cref="CaptureViewModel"/> (with the magnifier's zoom transform, the ROI patch and the remote
/// cursor drawn over it), the session commands and hotkeys, the session picker, and the chat, file,
/// process and terminal windows of the session.
/// </summary>
public partial class CaptureWindow : Window
{
    private CaptureChatWindow? _chatWindow;
    private FileManagerWindow? _fileWindow;
    private TaskManagerWindow? _taskWindow;
    private TerminalWindow? _terminalWindow;
    private CaptureViewModel? _subscribedViewModel;

    public CaptureWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => AttachViewModel();
        Loaded += (_, _) =>
        {
            ViewModel?.BindClipboardWindow(this);
            Stage.Focus();
        };
        Activated += (_, _) => ViewModel?.NotifyOperatorActivity("active");
        Deactivated += (_, _) =>
        {
            // Keys held when the window lost focus would otherwise stay pressed on the remote side.
            ViewModel?.ReleaseRemoteKeys("window_deactivated");
            ViewModel?.NotifyOperatorActivity("stopped");
        };
        Closed += (_, _) =>
        {
            AttachViewModel(detach: true);
            _chatWindow?.CloseFromOwner();
            _fileWindow?.Close();
            _taskWindow?.Close();
            _terminalWindow?.Close();
        };
    }

    private CaptureViewModel? ViewModel => DataContext as CaptureViewModel;

    private void AttachViewModel(bool detach = false)
    {
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged -= ViewModelOnPropertyChanged;
        }

        _subscribedViewModel = detach ? null : ViewModel;
        if (_subscribedViewModel is not null)
        {
            _subscribedViewModel.PropertyChanged += ViewModelOnPropertyChanged;
            ApplyMagnifierTransform();
        }
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case CaptureViewModel.MagnifierTransformChanged:
                ApplyMagnifierTransform();
                break;
            case nameof(CaptureViewModel.IsChatOpen):
                ShowOrHideChat();
                break;
        }
    }

    /// <summary>Zoom about the pointer: scale, then the view model's offset keeps the pointed spot in place.</summary>
    private void ApplyMagnifierTransform()
    {
        if (ViewModel is null)
        {
            return;
        }

        MagnifierScaleTransform.ScaleX = MagnifierScaleTransform.ScaleY = ViewModel.MagnifierScale;
        MagnifierTranslateTransform.X = ViewModel.MagnifierOffsetX;
        MagnifierTranslateTransform.Y = ViewModel.MagnifierOffsetY;
    }

    private void ShowOrHideChat()
    {
        if (ViewModel is null)
        {
            return;
        }

        if (!ViewModel.IsChatOpen)
        {
            _chatWindow?.Hide();
            return;
        }

        // The chat window hides instead of closing, so one instance serves the whole session.
        _chatWindow ??= new CaptureChatWindow { Owner = this, DataContext = ViewModel };
        _chatWindow.Show();
        _chatWindow.Activate();
    }

    private void Stage_OnSizeChanged(object sender, SizeChangedEventArgs e) => ViewModel?.UpdateStageSize(e.NewSize);

    private void Stage_OnMouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(Stage);
        ViewModel?.SetMagnifierInitialStagePosition(point);
        ViewModel?.HandleMouseMove(point);
    }

    private void Stage_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        Stage.Focus();
        ViewModel?.HandleMouseButton(e.ChangedButton, true, e.GetPosition(Stage));
    }

    private void Stage_OnMouseUp(object sender, MouseButtonEventArgs e) =>
        ViewModel?.HandleMouseButton(e.ChangedButton, false, e.GetPosition(Stage));

    private void Stage_OnMouseWheel(object sender, MouseWheelEventArgs e) =>
        ViewModel?.HandleMouseWheel(e.GetPosition(Stage), e.Delta);

    private void Stage_OnKeyDown(object sender, KeyEventArgs e) => ForwardKey(e, true);

    private void Stage_OnKeyUp(object sender, KeyEventArgs e) => ForwardKey(e, false);

    private void ForwardKey(KeyEventArgs e, bool isDown)
    {
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var virtualKey = KeyInterop.VirtualKeyFromKey(key);
        if (ViewModel is null || virtualKey <= 0)
        {
            return;
        }

        ViewModel.HandleKey((ushort)virtualKey, isDown);
        e.Handled = true;
    }

    private void Hotkeys_OnClick(object sender, RoutedEventArgs e)
    {
        var menu = HotkeysButton.ContextMenu;
        menu.PlacementTarget = HotkeysButton;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private async void Hotkey_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null
            && sender is MenuItem { Tag: string name }
            && Enum.TryParse<CaptureViewModel.CaptureHotkeyKind>(name, out var hotkey))
        {
            await ViewModel.SendHotkeyAsync(hotkey).ConfigureAwait(true);
            Stage.Focus();
        }
    }

    private async void SessionsListBox_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is not null && SessionsListBox.SelectedItem is CaptureViewModel.CaptureSessionOption option)
        {
            await ViewModel.SelectSessionAsync(option).ConfigureAwait(true);
        }
    }

    private void CancelSession_OnClick(object sender, RoutedEventArgs e) => ViewModel?.CancelSessionSelection();

    private void Files_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        if (_fileWindow is null)
        {
            _fileWindow = new FileManagerWindow { Owner = this, DataContext = ViewModel.FileManager };
            _fileWindow.Closed += (_, _) => _fileWindow = null;
        }

        _fileWindow.Show();
        _fileWindow.Activate();
    }

    private void Tasks_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        if (_taskWindow is null)
        {
            _taskWindow = new TaskManagerWindow { Owner = this, DataContext = ViewModel.TaskManager };
            _taskWindow.Closed += (_, _) => _taskWindow = null;
        }

        _taskWindow.Show();
        _taskWindow.Activate();
    }

    /// <summary>The session's shell in its own window; closing the window closes the shell.</summary>
    private async void Terminal_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        if (_terminalWindow is not null)
        {
            _terminalWindow.Activate();
            return;
        }

        var client = ViewModel.TerminalClient;
        string? error = null;
        try
        {
            // The shell opens on the client's running session; no connection parameters are needed.
            await client.OpenTerminalSessionAsync(null!, CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        _terminalWindow = new TerminalWindow(
            client,
            this,
            error is null ? () => _ = client.CloseTerminalAsync(CancellationToken.None) : null,
            error)
        {
            Title = Title + " - Терминал"
        };
        _terminalWindow.Closed += (_, _) => _terminalWindow = null;
        _terminalWindow.Show();
    }
}
