/*
 * Sets up the Avalonia desktop app: it builds one view model and main window, and keeps the tray
 * icon, tooltip and first three menu headers in step with the view model's tray properties. Every
 * tray click, menu choice and single-instance activation to show the window or its settings goes
 * through RequestVisibleWindow. On Linux without root, that method asks the privilege helper to
 * open an admin window instead of showing the local one. Exit runs confirmation, a service stop, a
 * shutdown request to the other launch mode's instance, and then ShutdownWithoutPrompt. The shared
 * _isShuttingDown flag, once set, turns later show and exit requests into no-ops.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace ZenroTec.Agent.Desktop;

public partial class App : Application
{
    private readonly LinuxPrivilegeHelper _privilegeHelper = new();
    private readonly AvaloniaDialogService _dialogs = new();
    private MainWindow? _mainWindow;
    private DesktopMainViewModel? _viewModel;
    /// <summary>
    /// Filled in Initialize; a tray state with no entry here leaves the current icon unchanged.
    /// </summary>
    private IReadOnlyDictionary<DesktopTrayState, WindowIcon>? _trayIcons;
    /// <summary>
    /// Set only in ShutdownWithoutPrompt and never reset, so shutdown happens at most once.
    /// </summary>
    private bool _isShuttingDown;
    /// <summary>
    /// Re-entrancy guard: while one admin-window request is being awaited, further show requests
    /// are dropped rather than queued.
    /// </summary>
    private bool _openingAdminWindow;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        // Loaded once after the XAML so UpdateTray can swap icons by state without reopening
        // assets.
        _trayIcons = new Dictionary<DesktopTrayState, WindowIcon>
        {
            [DesktopTrayState.Error] = LoadTrayIcon("agent_black.png"),
            [DesktopTrayState.Connected] = LoadTrayIcon("agent_green.png"),
            [DesktopTrayState.Disconnected] = LoadTrayIcon("agent_ylow.png")
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            _viewModel = new DesktopMainViewModel();
            var startHidden = Program.ShouldStartHidden(Program.LaunchMode, Program.OpenSettingsRequested);
            _mainWindow = CreateMainWindow(startHidden);
            // The password prompt uses the main window as owner only while it is visible;
            // otherwise the dialog has no owner.
            LinuxPrivilegeHelper.PasswordPrompt = message =>
                _dialogs.ShowPasswordPrompt(_mainWindow?.IsVisible == true ? _mainWindow : null, message, "ZenroTec Agent");
            _viewModel.PropertyChanged += ViewModelOnPropertyChanged;

            desktop.MainWindow = _mainWindow;
            // The callbacks let another launch show this window, shut this process down without a
            // prompt, or open settings.
            LinuxDesktopSingleInstanceActivation.StartListener(
                () => RequestVisibleWindow(false),
                ShutdownWithoutPrompt,
                OpenSettings);
            // The open request waits for the window's Opened event so it acts on a window that
            // already exists.
            if (Program.OpenMainRequested)
            {
                _mainWindow.Opened += MainWindowOnceOpened;
            }

            // Tray icons are visible and get their first refresh only in Tray launch mode; later
            // property changes still call UpdateTray in any mode.
            SetTrayVisibility(Program.LaunchMode == LinuxDesktopLaunchMode.Tray);
            if (Program.LaunchMode == LinuxDesktopLaunchMode.Tray)
            {
                UpdateTray();
            }

            // Clears the static prompt hook so it no longer captures this app, and unsubscribes
            // before disposing the view model.
            desktop.Exit += (_, _) =>
            {
                LinuxDesktopSingleInstanceActivation.StopListener();
                LinuxPrivilegeHelper.PasswordPrompt = null;
                if (_viewModel is not null)
                {
                    _viewModel.PropertyChanged -= ViewModelOnPropertyChanged;
                    _viewModel.Dispose();
                }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private MainWindow CreateMainWindow(bool startHidden)
    {
        // Must run after _viewModel is assigned; otherwise it throws.
        var window = new MainWindow(_viewModel ?? throw new InvalidOperationException("ViewModel is not initialized."), startHidden);
        window.Closed += MainWindowOnClosed;
        return window;
    }

    /// <summary>
    /// Clearing the field makes ActivateMainWindow build a fresh window on the next show request.
    /// </summary>
    private void MainWindowOnClosed(object? sender, EventArgs e)
    {
        if (sender is MainWindow window)
        {
            window.Closed -= MainWindowOnClosed;
        }

        _mainWindow = null;
    }

    private void ViewModelOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only tray-related properties trigger a refresh; other changes are ignored here.
        if (e.PropertyName is nameof(DesktopMainViewModel.TrayState)
            or nameof(DesktopMainViewModel.TrayMenuText)
            or nameof(DesktopMainViewModel.TrayToolTipText)
            or nameof(DesktopMainViewModel.TrayAccountMenuText)
            or nameof(DesktopMainViewModel.TrayScreenViewMenuText))
        {
            UpdateTray();
        }
    }

    private void UpdateTray()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Only the first registered tray icon is updated.
        var trayIcon = TrayIcon.GetIcons(this)?.FirstOrDefault();
        if (trayIcon is not null)
        {
            trayIcon.ToolTipText = _viewModel.TrayToolTipText;
            if (_trayIcons is not null && _trayIcons.TryGetValue(_viewModel.TrayState, out var icon))
            {
                trayIcon.Icon = icon;
            }
        }

        // Headers are set by position among NativeMenuItem entries only, because OfType skips
        // other item types; with fewer than three such items no header is changed.
        var menuItems = trayIcon?.Menu?.Items
            .OfType<NativeMenuItem>()
            .ToArray();
        if (menuItems is { Length: >= 3 })
        {
            menuItems[0].Header = _viewModel.TrayMenuText;
            menuItems[1].Header = _viewModel.TrayAccountMenuText;
            menuItems[2].Header = _viewModel.TrayScreenViewMenuText;
        }
    }

    private void SetTrayVisibility(bool isVisible)
    {
        // A null icon collection is replaced by an empty one, so the loop simply does nothing.
        foreach (var trayIcon in TrayIcon.GetIcons(this) ?? new TrayIcons())
        {
            trayIcon.IsVisible = isVisible;
        }
    }

    private static WindowIcon LoadTrayIcon(string fileName) =>
        new(Avalonia.Platform.AssetLoader.Open(new Uri($"avares://ZenroTec.Agent.Desktop/Assets/{fileName}"), null));

    private void ActivateMainWindow()
    {
        if (_isShuttingDown)
        {
            return;
        }

        // A closed window is rebuilt without the hidden flag and made the desktop main window
        // again.
        if (_mainWindow is null)
        {
            if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            {
                return;
            }

            _mainWindow = CreateMainWindow(false);
            desktop.MainWindow = _mainWindow;
        }

        _mainWindow.ShowFromTray();
    }

    private void TrayIcon_OnClicked(object? sender, EventArgs e) => RequestVisibleWindow(false);

    private void TrayOpen_OnClick(object? sender, EventArgs e) => RequestVisibleWindow(false);

    private void MainWindowOnceOpened(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            window.Opened -= MainWindowOnceOpened;
        }

        // Posted at Background priority so it runs after the Opened handling;
        // OpenSettingsRequested decides whether settings open too.
        Dispatcher.UIThread.Post(
            () => RequestVisibleWindow(Program.OpenSettingsRequested),
            DispatcherPriority.Background);
    }

    private void OpenSettings() => RequestVisibleWindow(openSettings: true);

    private async void RequestVisibleWindow(bool openSettings)
    {
        if (_isShuttingDown)
        {
            return;
        }

        // A non-root Linux process never shows its own window; it delegates to the privilege
        // helper, and errors appear in dialogs without an owner.
        if (OperatingSystem.IsLinux() && !LinuxPrivilegeHelper.IsRunningAsRoot())
        {
            if (_openingAdminWindow)
            {
                return;
            }

            _openingAdminWindow = true;
            try
            {
                // ConfigureAwait(true) resumes on the UI thread, so the guard flag and the dialogs
                // are touched there.
                var (opened, error) = await _privilegeHelper.OpenAdminWindowAsync(openSettings).ConfigureAwait(true);
                if (opened == LinuxPrivilegeRequestResult.Failed)
                {
                    _dialogs.ShowError(null, error ?? "Не удалось открыть окно агента.", "ZenroTec Agent");
                }
            }
            catch (Exception ex)
            {
                _dialogs.ShowError(null, ex.Message, "ZenroTec Agent");
            }
            finally
            {
                _openingAdminWindow = false;
            }

            return;
        }

        // For root or non-Linux, the local window is shown first and then settings, so
        // OpenSettings always has a window.
        ActivateMainWindow();
        if (openSettings)
        {
            _mainWindow?.OpenSettings();
        }
    }

    private void TraySettings_OnClick(object? sender, EventArgs e) => OpenSettings();

    internal Task RequestExitAsync(Window? owner) => RequestExitCoreAsync(owner, promptForConfirmation: true, stopService: true);

    /// <summary>
    /// Order matters: confirm, stop the service, notify the other instance, shut down; a refusal,
    /// cancel or failure at any step returns with the app still running.
    /// </summary>
    private async Task RequestExitCoreAsync(Window? owner, bool promptForConfirmation, bool stopService)
    {
        if (_isShuttingDown)
        {
            return;
        }

        if (promptForConfirmation)
        {
            var confirmed = _dialogs.ShowConfirmation(
                owner ?? (_mainWindow?.IsVisible == true ? _mainWindow : null),
                "Закрыть ZenroTec Agent? Служба будет остановлена, а окно агента завершит работу в этом сеансе.",
                "ZenroTec Agent");
            if (!confirmed)
            {
                return;
            }
        }

        if (stopService)
        {
            // Cancelled returns silently; Failed shows the error and also aborts the exit.
            var (stopped, stopError) = await _privilegeHelper
                .RequestServiceActionAsync("stop")
                .ConfigureAwait(true);
            if (stopped == LinuxPrivilegeRequestResult.Cancelled)
            {
                return;
            }

            if (stopped == LinuxPrivilegeRequestResult.Failed)
            {
                _dialogs.ShowError(
                    owner ?? _mainWindow,
                    stopError ?? "Не удалось остановить службу ZenroTec Agent.",
                    "ZenroTec Agent");
                return;
            }
        }

        // Asks the opposite mode to quit: an AdminWindow process targets "tray" and every other
        // mode targets "admin".
        if (Program.LaunchMode == LinuxDesktopLaunchMode.AdminWindow)
        {
            LinuxDesktopSingleInstanceActivation.TryRequestShutdown("tray");
        }
        else
        {
            LinuxDesktopSingleInstanceActivation.TryRequestShutdown("admin");
        }

        ShutdownWithoutPrompt();
    }

    /// <summary>
    /// async void because it is an event handler; exceptions from the exit path are not observed by
    /// the caller.
    /// </summary>
    private async void TrayExit_OnClick(object? sender, EventArgs e) =>
        await RequestExitAsync(_mainWindow).ConfigureAwait(true);

    private void ShutdownWithoutPrompt()
    {
        if (_isShuttingDown)
        {
            return;
        }

        // Set before closing the window so any show or exit request that arrives during close is
        // ignored.
        _isShuttingDown = true;
        _mainWindow?.CloseForExit();
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
    }
}
