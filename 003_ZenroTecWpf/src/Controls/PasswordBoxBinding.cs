/*
 * Lets a binding read and write PasswordBox.Password through the attached BoundPassword property.
 * A new bound value is copied into the box. Each PasswordChanged from typing copies the box's text
 * back into the property, and the default two-way binding pushes it to the source.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZenroTec.Wpf.Controls;

/// <summary>Two-way binding helper for <see cref="PasswordBox"/> (WPF does not do this directly).</summary>
public static class PasswordBoxBinding
{
    public static readonly DependencyProperty BoundPasswordProperty =
        DependencyProperty.RegisterAttached(
            "BoundPassword",
            typeof(string),
            typeof(PasswordBoxBinding),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBoundPasswordChanged));

    public static string GetBoundPassword(DependencyObject d) =>
        (string)(d.GetValue(BoundPasswordProperty) ?? string.Empty);

    public static void SetBoundPassword(DependencyObject d, string value) =>
        d.SetValue(BoundPasswordProperty, value);

    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box)
        {
            return;
        }

        // Detaching first keeps at most one handler on the box and stops the Password assignment
        // below from echoing back into the property. The handler is reattached afterwards.
        box.PasswordChanged -= OnPasswordChanged;
        var newPassword = e.NewValue as string ?? string.Empty;
        if (box.Password != newPassword)
        {
            box.Password = newPassword;
        }

        box.PasswordChanged += OnPasswordChanged;
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox box)
        {
            SetBoundPassword(box, box.Password);
        }
    }
}
