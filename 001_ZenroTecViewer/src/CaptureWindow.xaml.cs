using System.Windows;
using System.Windows.Input;
using ZenroTec.Viewer.ViewModels;

namespace ZenroTec.Viewer;

/// <summary>
/// The screen-view window: the remote picture on a stage that passes pointer and keys to
/// <see cref="CaptureViewModel"/>, the session commands, and the chat and file windows of the session.
/// </summary>
public partial class CaptureWindow : Window
{
    private CaptureChatWindow? _chatWindow;
    private FileManagerWindow? _fileWindow;

    public CaptureWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            ViewModel?.BindClipboardWindow(this);
            Stage.Focus();
        };
        Closed += (_, _) =>
        {
            _chatWindow?.Close();
            _fileWindow?.Close();
        };
    }

    private CaptureViewModel? ViewModel => DataContext as CaptureViewModel;

    private void Stage_OnSizeChanged(object sender, SizeChangedEventArgs e) => ViewModel?.UpdateStageSize(e.NewSize);

    private void Stage_OnMouseMove(object sender, MouseEventArgs e) => ViewModel?.HandleMouseMove(e.GetPosition(Stage));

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

    private void Chat_OnClick(object sender, RoutedEventArgs e)
    {
        _chatWindow ??= new CaptureChatWindow { Owner = this, DataContext = DataContext };
        _chatWindow.Closed += (_, _) => _chatWindow = null;
        _chatWindow.Show();
        _chatWindow.Activate();
    }

    private void Files_OnClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        _fileWindow ??= new FileManagerWindow { Owner = this, DataContext = ViewModel.FileManager };
        _fileWindow.Closed += (_, _) => _fileWindow = null;
        _fileWindow.Show();
        _fileWindow.Activate();
    }
}
