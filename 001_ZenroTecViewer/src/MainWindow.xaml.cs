/*
 * Main viewer window: its card drags the window, its buttons close or minimize it, and at start it
 * loads an optional icon file from a folder beside the application.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace ZenroTec.Viewer;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        TrySetWindowIcon("viewer.ico");
    }
    
    private void Card_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch
        {
        }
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
            // The icon is looked for in an "icon" subfolder of the application base directory; if
            // the file is absent, or loading it throws, the window keeps its default icon.
            var icoPath = Path.Combine(AppContext.BaseDirectory, "icon", icoFileName);
            if (!File.Exists(icoPath))
            {
                return;
            }

            Icon = BitmapFrame.Create(new Uri(icoPath, UriKind.Absolute));
        }
        catch
        {
        }
    }
}
