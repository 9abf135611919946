/*
 * Shows modal message dialogs through IDialogService, using ZenroTecMessageDialog unless the test
 * hook is set. Each public method fixes the button set and icon and then calls Show. Show finds a
 * dispatcher from the owner or the application, marshals the call synchronously onto that thread
 * when needed, and then resolves the owner window.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ZenroTec.Wpf.Windows;

namespace ZenroTec.Wpf.Services;

public interface IDialogService
{
    void ShowInformation(object? owner, string message, string caption);
    void ShowWarning(object? owner, string message, string caption);
    void ShowError(object? owner, string message, string caption);
    bool ShowConfirmation(object? owner, string message, string caption);
}

public sealed class WpfDialogService : IDialogService
{
    /// <summary>Test-only override; avoid showing modal MessageBox during unit tests.</summary>
    internal static Func<Window?, string, string, MessageBoxButton, MessageBoxImage, MessageBoxResult>? TestMessageBoxImpl { get; set; }

    public void ShowInformation(object? owner, string message, string caption) =>
        Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.Information);

    public void ShowWarning(object? owner, string message, string caption) =>
        Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);

    public void ShowError(object? owner, string message, string caption) =>
        Show(owner, message, caption, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// Yes/No buttons with a warning icon. Any result other than Yes, including closing the dialog
    /// without pressing a button, counts as false.
    /// </summary>
    public bool ShowConfirmation(object? owner, string message, string caption) =>
        Show(owner, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    private static MessageBoxResult Show(object? owner, string message, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        var dispatcher = ResolveDispatcher(owner);
        // With no dispatcher available (no WPF application and an owner that is not a
        // DependencyObject), the dialog is shown on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the calling thread until the user closes the dialog on the UI thread.
            return dispatcher.Invoke(() => ShowOnUiThread(owner, message, caption, button, image));
        }

        return ShowOnUiThread(owner, message, caption, button, image);
    }

    private static Dispatcher? ResolveDispatcher(object? owner) =>
        (owner as DependencyObject)?.Dispatcher ?? Application.Current?.Dispatcher;

    private static MessageBoxResult ShowOnUiThread(object? owner, string message, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        // Only a Window counts as owner. Any other owner, such as a control inside a window, falls
        // back to the application's main window.
        var window = owner as Window;
        if (TestMessageBoxImpl is not null)
        {
            return TestMessageBoxImpl(window, message, caption, button, image);
        }

        return ZenroTecMessageDialog.Show(window ?? Application.Current?.MainWindow, message, caption, button, image);
    }
}
