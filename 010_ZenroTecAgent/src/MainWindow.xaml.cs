/*
 * Code-behind for the main window, which provides its own title-bar behaviour: dragging the
 * header, maximizing by double-click or button, minimizing and closing. On load it hands itself to
 * the MainViewModel found in DataContext and tells it the view is ready. On close it disposes that
 * view model. The icon and logo are loaded from an icon folder beside the executable, and each is
 * skipped silently when missing or unreadable.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenroTec.Agent.ViewModels;

namespace ZenroTec.Agent;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        TrySetWindowIcon("agent_black.ico");
        TrySetAgentLogo();
        Loaded += OnLoaded;
        // The maximize button's glyph, tooltip and automation name follow every state change,
        // including changes made by double-clicking the header.
        StateChanged += (_, _) => UpdateMaximizeRestoreGlyph();
        Closed += OnClosedHandler;
    }

    private void UpdateMaximizeRestoreGlyph()
    {
        if (MaximizeRestoreButton is null)
        {
            return;
        }

        var isMaximized = WindowState == WindowState.Maximized;
        MaximizeRestoreButton.Content = isMaximized ? "\uE923" : "\uE922";
        MaximizeRestoreButton.ToolTip = isMaximized ? "Восстановить" : "Развернуть";
        System.Windows.Automation.AutomationProperties.SetName(
            MaximizeRestoreButton,
            isMaximized ? "Восстановить окно" : "Развернуть окно");
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Without a MainViewModel the window still opens, but nothing is attached or notified.
        if (DataContext is not MainViewModel vm)
        {
            return;
        }

        vm.AttachMainWindow(this);
        vm.OnViewLoaded();
    }

    private void OnClosedHandler(object? sender, EventArgs e)
    {
        (DataContext as MainViewModel)?.Dispose();
    }

    private void Header_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that land on a Button or anything inside one are left to that button, so the
        // header buttons neither start a drag nor toggle the window size.
        if (e.ChangedButton != MouseButton.Left || IsChildOf<Button>(e.OriginalSource as DependencyObject))
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        try
        {
            DragMove();
        }
        catch
        {
            // DragMove throws when the left button is no longer pressed; missing a drag start is acceptable.
        }
    }

    /// <summary>
    /// Walks up from the clicked element. It uses the visual tree for Visual and Visual3D,
    /// ContentOperations for content elements such as text runs, and the logical tree otherwise,
    /// because VisualTreeHelper.GetParent accepts only visual elements.
    /// </summary>
    private static bool IsChildOf<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T)
            {
                return true;
            }

            element = element switch
            {
                System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D =>
                    System.Windows.Media.VisualTreeHelper.GetParent(element),
                ContentElement content => ContentOperations.GetParent(content),
                _ => LogicalTreeHelper.GetParent(element)
            };
        }

        return false;
    }

    private void Maximize_OnClick(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void ToggleMaximize()
    {
        // Toggles only between Maximized and Normal, so from Minimized this goes to Maximized.
        WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Minimize_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void TrySetWindowIcon(string icoFileName)
    {
        try
        {
            var path = System.IO.Path.Combine(AppContext.BaseDirectory, "icon", icoFileName);
            if (!System.IO.File.Exists(path))
            {
                return;
            }

            Icon = BitmapFrame.Create(new Uri(path, UriKind.Absolute));
        }
        catch
        {
            // Window icon should never block app startup.
        }
    }

    private void TrySetAgentLogo()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "icon", "agent_black.png");
            if (!File.Exists(path))
            {
                return;
            }

            AgentLogo.Source = BitmapFrame.Create(new Uri(path, UriKind.Absolute));
        }
        catch
        {
            // Embedded app logo is optional and must not block startup.
        }
    }
}
