/*
 * Presents a modal message box in the application's own style. Show fills the plain properties,
 * then calls ApplyContent to copy them into the named elements and choose the icon and buttons. It
 * then blocks in ShowDialog until a button handler records Result and sets DialogResult, which
 * closes the window. The properties are not bound, so changes made after ApplyContent never reach
 * the screen.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ZenroTec.Wpf.Windows;

/// <summary>Custom dialog replacement for <see cref="MessageBox"/>.</summary>
public partial class ZenroTecMessageDialog : Window
{
    public ZenroTecMessageDialog()
    {
        InitializeComponent();
    }

    public string Caption { get; set; } = "";
    public string Message { get; set; } = "";
    public MessageBoxButton DialogButtons { get; set; }
    public MessageBoxImage DialogImage { get; set; }
    /// <summary>
    /// Starts as MessageBoxResult.None and stays that way if the window closes without a button
    /// handler running.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    public static MessageBoxResult Show(Window? owner, string message, string caption, MessageBoxButton button, MessageBoxImage image)
    {
        var dialog = new ZenroTecMessageDialog
        {
            Owner = owner,
            Message = message,
            Caption = caption,
            DialogButtons = button,
            DialogImage = image
        };
        // ApplyContent must run before ShowDialog, because ShowDialog does not return until the
        // dialog has closed.
        dialog.ApplyContent();
        dialog.ShowDialog();
        return dialog.Result;
    }

    private void ApplyContent()
    {
        Title = Caption;
        CaptionText.Text = Caption;
        MessageText.Text = Message;
        ApplyImage();
        ApplyButtons();
    }

    private void ApplyImage()
    {
        // Error, Warning and Information get a coloured badge from the theme brushes. Any other
        // value, such as Question or None, hides the icon area. FindResource throws if a brush key
        // is missing.
        switch (DialogImage)
        {
            case MessageBoxImage.Error:
                IconHost.Background = (Brush)FindResource("ErrorBadgeBrush");
                IconGlyph.Foreground = (Brush)FindResource("ErrorBadgeForegroundBrush");
                IconGlyph.Text = "\uE783"; // ErrorBadge
                break;
            case MessageBoxImage.Warning:
                IconHost.Background = (Brush)FindResource("WarningBadgeBrush");
                IconGlyph.Foreground = (Brush)FindResource("WarningBadgeForegroundBrush");
                IconGlyph.Text = "\uE7BA"; // Warning
                break;
            case MessageBoxImage.Information:
                IconHost.Background = (Brush)FindResource("SuccessBadgeBrush");
                IconGlyph.Foreground = (Brush)FindResource("SuccessBadgeForegroundBrush");
                IconGlyph.Text = "\uE946"; // Info/Completed
                break;
            default:
                IconHost.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void ApplyButtons()
    {
        switch (DialogButtons)
        {
            // In the OKCancel layout the No button is relabelled and shown, and No_OnClick then reports
            // Cancel instead of No.
            case MessageBoxButton.OKCancel:
                OkButton.Content = "OK";
                NoButton.Content = "Отмена";
                NoButton.Visibility = Visibility.Visible;
                break;
            // Yes and No replace OK, and No becomes the default button, so Enter answers No.
            case MessageBoxButton.YesNo:
                OkButton.Visibility = Visibility.Collapsed;
                YesButton.Visibility = Visibility.Visible;
                NoButton.Visibility = Visibility.Visible;
                OkButton.IsDefault = false;
                NoButton.IsDefault = true;
                break;
            default:
                // Other layouts, including plain OK, keep the OK button and make it the cancel
                // button, so Escape activates it too.
                OkButton.IsCancel = true;
                break;
        }
    }

    private void Ok_OnClick(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.OK;
        // Setting DialogResult on a modal window closes it and ends ShowDialog.
        DialogResult = true;
    }

    private void Yes_OnClick(object sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Yes;
        DialogResult = true;
    }

    private void No_OnClick(object sender, RoutedEventArgs e)
    {
        // The same button serves as Cancel in the OKCancel layout and as No in the YesNo layout.
        Result = DialogButtons == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.No;
        DialogResult = false;
    }

    private void Card_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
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
}
