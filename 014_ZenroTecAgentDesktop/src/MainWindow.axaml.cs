/*
 * The agent's main window with a custom title bar. Header dragging, double-click and the caption
 * buttons drive WindowState, and every state change refreshes the maximize/restore icons. On first
 * open it either hides itself or shows the settings dialog. Settings and connection-file requests
 * either go through LinuxPrivilegeHelper (on Linux without root) or open child windows whose
 * references are kept in fields, so repeated requests focus the existing window. Account binding
 * and unbinding prompt the user and then hand off to the view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ZenroTec.Agent.Control;

namespace ZenroTec.Agent.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Serves as both the DataContext and the ViewModel property, so bindings and callers share one
    /// instance.
    /// </summary>
    private readonly DesktopMainViewModel _viewModel;
    private readonly LinuxPrivilegeHelper _privilegeHelper = new();
    private readonly DesktopStartupVisibility _startupVisibility;
    private readonly IAgentControlClient _controlClient;
    /// <summary>
    /// Set while the window is open and cleared by its Closed handler, so a click either focuses
    /// this instance or creates a new one.
    /// </summary>
    private CreateConnectionFileWindow? _createConnectionFileWindow;
    /// <summary>
    /// Non-null only while ShowDialog is awaited, both by the first-open path and by OpenSettings.
    /// </summary>
    private AgentSettingsWindow? _settingsWindow;
    /// <summary>
    /// Opened can fire again after Hide and Show, so this keeps the startup settings dialog to one
    /// attempt.
    /// </summary>
    private bool _firstOpen = true;
    private readonly DesktopSettingsRequestGate _settingsRequestGate = new();

    /// <summary>
    /// Delegates to the internal constructor with a fresh view model and a visible start.
    /// </summary>
    public MainWindow()
        : this(new DesktopMainViewModel(), startHidden: false)
    {
    }

    internal MainWindow(DesktopMainViewModel viewModel, bool startHidden)
    {
        InitializeComponent();
        _startupVisibility = new DesktopStartupVisibility(startHidden);
        _viewModel = viewModel;
        _controlClient = new AgentControlClient();
        DataContext = _viewModel;
        Opened += MainWindowOnOpened;
        Closed += MainWindowOnClosed;
        // Keeps the caption icons in step with WindowState whether the change comes from this
        // class or from the window manager.
        PropertyChanged += MainWindowOnPropertyChanged;
    }

    private void MainWindowOnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty)
        {
            UpdateMaximizeRestoreState();
        }
    }

    private void UpdateMaximizeRestoreState()
    {
        // For example, after a double-click on the header while Normal, isMaximized is true: the
        // restore icon shows and the maximize icon hides.
        var isMaximized = WindowState == WindowState.Maximized;

        // Each named control is null-checked separately, so a missing element skips only its own
        // update.
        if (MaximizeRestoreButton is not null)
        {
            ToolTip.SetTip(MaximizeRestoreButton, isMaximized ? "Восстановить" : "Развернуть");
        }

        if (MaximizeIcon is not null)
        {
            MaximizeIcon.IsVisible = !isMaximized;
        }

        if (RestoreIcon is not null)
        {
            RestoreIcon.IsVisible = isMaximized;
        }
    }

    internal DesktopMainViewModel ViewModel => _viewModel;

    private void MainWindowOnOpened(object? sender, System.EventArgs e)
    {
        // The view model is notified on every open, before the first-open check.
        _viewModel.OnOpened();

        if (!_firstOpen)
        {
            return;
        }

        _firstOpen = false;

        // Run on the UI queue with Background priority so pending input and
        // activation events are processed before the window content reacts.
        Dispatcher.UIThread.Post(async () =>
        {
            // On a hidden start the first open hides the window and never shows settings. Because
            // _firstOpen is already false, later opens will not retry.
            if (!_startupVisibility.ShouldShow)
            {
                _startupVisibility.HideIfPending(Hide);
                return;
            }

            try
            {
                // Without root on Linux, no in-process dialog is shown. Only a Failed result is
                // reported, and every other result returns quietly.
                if (OperatingSystem.IsLinux() && !LinuxPrivilegeHelper.IsRunningAsRoot())
                {
                    var (result, errorMessage) =
                        await _privilegeHelper.OpenAdminWindowAsync(
                            false,
                            default).ConfigureAwait(true);
                    if (result == LinuxPrivilegeRequestResult.Failed)
                    {
                        new AvaloniaDialogService().ShowError(this, errorMessage ?? "Не удалось открыть окно агента с правами администратора.", "ZenroTec Agent");
                    }

                    return;
                }

                var settings = new AgentSettingsWindow
                {
                    ShowInTaskbar = false
                };
                // Assigned before ShowDialog so that OpenSettings during the dialog activates it
                // instead of opening a second one.
                _settingsWindow = settings;
                try
                {
                    await settings.ShowDialog(this).ConfigureAwait(true);
                }
                finally
                {
                    // Cleared in finally so a throwing dialog does not leave a stale reference
                    // that OpenSettings would try to activate.
                    _settingsWindow = null;
                }
            }
            catch (System.Exception ex)
            {
                // Any failure in the posted callback is shown as an error box.
                new AvaloniaDialogService().ShowError(this, ex.Message, "ZenroTec Agent");
            }
        }, DispatcherPriority.Background);
    }

    private void OpenSettings_OnClick(object? sender, RoutedEventArgs e)
    {
        OpenSettings();
    }

    /// <summary>
    /// Because this is async void, callers cannot await it, so every exception is caught inside.
    /// </summary>
    internal async void OpenSettings()
    {
        // An already open dialog is restored if minimized and then activated, without touching the
        // gate.
        if (_settingsWindow is not null)
        {
            if (_settingsWindow.WindowState == WindowState.Minimized)
            {
                _settingsWindow.WindowState = WindowState.Normal;
            }

            _settingsWindow.Activate();
            return;
        }

        // Re-entrancy guard against rapid repeated Settings clicks.
        if (!_settingsRequestGate.TryEnter())
        {
            return;
        }

        try
        {
            if (OperatingSystem.IsLinux() && !LinuxPrivilegeHelper.IsRunningAsRoot())
            {
                var (result, errorMessage) =
                    await _privilegeHelper.OpenAdminWindowAsync(
                        false,
                        default).ConfigureAwait(true);
                if (result == LinuxPrivilegeRequestResult.Failed)
                {
                    new AvaloniaDialogService().ShowError(this, errorMessage ?? "Не удалось открыть настройки.", "ZenroTec Agent");
                }

                return;
            }

            var settings = new AgentSettingsWindow
            {
                ShowInTaskbar = false
            };
            _settingsWindow = settings;
            try
            {
                await settings.ShowDialog(this).ConfigureAwait(true);
            }
            finally
            {
                _settingsWindow = null;
            }
        }
        catch (System.Exception ex)
        {
            new AvaloniaDialogService().ShowError(this, ex.Message, "ZenroTec Agent");
        }
        finally
        {
            // Exit runs in finally so a failed or elevated attempt never blocks later Settings
            // clicks.
            _settingsRequestGate.Exit();
        }
    }

    private async void CreateConnectionFile_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (OperatingSystem.IsLinux() && !LinuxPrivilegeHelper.IsRunningAsRoot())
            {
                var (result, errorMessage) =
                    await _privilegeHelper.OpenAdminWindowAsync().ConfigureAwait(true);
                if (result == LinuxPrivilegeRequestResult.Failed)
                {
                    new AvaloniaDialogService().ShowError(this, errorMessage ?? "Не удалось открыть окно агента.", "ZenroTec Agent");
                }

                return;
            }

            // Focus the existing window instead of opening a duplicate.
            if (_createConnectionFileWindow is not null)
            {
                if (_createConnectionFileWindow.WindowState == WindowState.Minimized)
                {
                    _createConnectionFileWindow.WindowState = WindowState.Normal;
                }

                // Show, Activate and a brief Topmost toggle bring the window to the front without
                // leaving it pinned above others.
                _createConnectionFileWindow.Show();
                _createConnectionFileWindow.Activate();
                _createConnectionFileWindow.Topmost = true;
                _createConnectionFileWindow.Topmost = false;
                return;
            }

            // GetViewerTokenSnapshot is passed uncalled, as a delegate.
            var createWindow = new CreateConnectionFileWindow(_viewModel.GetViewerTokenSnapshot, "", _controlClient)
            {
                ShowInTaskbar = false
            };
            _createConnectionFileWindow = createWindow;

            // The reference check means a Closed event from an older instance cannot clear a newer
            // window's field.
            createWindow.Closed += (_, _) =>
            {
                if (ReferenceEquals(_createConnectionFileWindow, createWindow))
                {
                    _createConnectionFileWindow = null;
                }
            };

            // The window is shown owned and non-modal, unlike settings, so the main window stays
            // usable.
            createWindow.Show(this);
            await System.Threading.Tasks.Task.CompletedTask;
        }
        catch (System.Exception ex)
        {
            new AvaloniaDialogService().ShowError(this, ex.Message, "ZenroTec Agent");
        }
    }

    private async void BindAccount_OnClick(object? sender, RoutedEventArgs e)
    {
        // On Linux this runs only when the process user name is exactly "root", compared
        // ordinally; otherwise it returns with no message.
        if (OperatingSystem.IsLinux() && !string.Equals(System.Environment.UserName, "root", System.StringComparison.Ordinal))
        {
            return;
        }

        var dialog = new AvaloniaDialogService();
        var bindCode = dialog.ShowTextPrompt(
            this,
            "Введите код привязки из Web Portal.",
            "ZenroTec Agent",
            "Код привязки");
        // A cancelled or blank prompt ends here without calling the view model.
        if (string.IsNullOrWhiteSpace(bindCode))
        {
            return;
        }

        await _viewModel.BindAccountAsync(bindCode);
    }

    private async void UnbindAccount_OnClick(object? sender, RoutedEventArgs e)
    {
        if (OperatingSystem.IsLinux() && !string.Equals(System.Environment.UserName, "root", System.StringComparison.Ordinal))
        {
            return;
        }

        var dialog = new AvaloniaDialogService();
        // Declining the confirmation leaves the binding untouched.
        if (!dialog.ShowConfirmation(this, "Отвязать это устройство от аккаунта?", "ZenroTec Agent"))
        {
            return;
        }

        await _viewModel.UnbindAccountAsync();
    }

    internal void ShowFromTray()
    {
        // Show is requested first so the startup-visibility gate does not hide the window again.
        _startupVisibility.RequestShow();

        if (!IsVisible)
        {
            Show();
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private void Close_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Header_OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Presses on a Button or anything inside one are left to that button, so caption buttons
        // never start a drag.
        if (e.Source is Visual source &&
            (source is Button || source.FindAncestorOfType<Button>() is not null))
        {
            return;
        }

        // On the second click of a double-click, the window toggles maximize instead of dragging.
        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        BeginMoveDrag(e);
    }

    private void Minimize_OnClick(object? sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void Maximize_OnClick(object? sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void ToggleMaximize()
    {
        // Any state other than Maximized, including Minimized, goes to Maximized.
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    /// <summary>
    /// Goes through the same Closed handler as the caption close button.
    /// </summary>
    internal void CloseForExit()
    {
        Close();
    }

    private void MainWindowOnClosed(object? sender, System.EventArgs e)
    {
        // Reset the cold-start gate so the next tray-driven show request
        // isn't suppressed.
        _startupVisibility.RequestShow();

        // Best-effort: close any child windows that may still be open when the main
        // window is gone, so we don't orphan unparented top-level windows.
        try
        {
            // Closing the settings dialog ends its ShowDialog await, whose finally clears
            // _settingsWindow, so only the connection-file field is reset below.
            _createConnectionFileWindow?.Close();
            _settingsWindow?.Close();
        }
        catch
        {
            // ignore — we're already shutting down
        }

        _createConnectionFileWindow = null;
    }
}
