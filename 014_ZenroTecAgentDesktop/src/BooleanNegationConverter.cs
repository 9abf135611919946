using System.Globalization;
using Avalonia.Data.Converters;

namespace ZenroTec.Agent.Desktop;

/// <summary>true ↔ false; anything that is not a bool reads as false and so gives true.</summary>
public sealed class BooleanNegationConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not true;
}
