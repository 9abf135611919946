/*
 * Negates a boolean in both directions. A non-boolean value, including null, yields
 * DependencyProperty.UnsetValue, which the binding treats as having no value.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZenroTec.Wpf.Converters;

public sealed class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? !b : DependencyProperty.UnsetValue;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? !b : DependencyProperty.UnsetValue;
}
