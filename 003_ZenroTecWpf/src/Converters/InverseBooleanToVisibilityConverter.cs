/*
 * Maps true to Collapsed, and anything else (false, null or a non-boolean) to Visible.
 * Back-conversion gives true for Hidden or Collapsed and false otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZenroTec.Wpf.Converters;

public sealed class InverseBooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is Visibility v && v != Visibility.Visible;
}
