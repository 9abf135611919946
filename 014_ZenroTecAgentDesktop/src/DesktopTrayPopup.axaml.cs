/*
 * Maps a DesktopTrayState to a solid brush for binding in the tray popup. Conversion is one-way:
 * ConvertBack always throws, so bindings must not write back through it.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ZenroTec.Agent.Desktop;

internal sealed class DesktopTrayStateToBrushConverter : IValueConverter
{
    public static readonly DesktopTrayStateToBrushConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not DesktopTrayState trayState)
        {
            // A null or non-state value, such as before the binding has data, gets a separate
            // neutral brush instead of failing.
            return SolidColorBrush.Parse("#6B7280");
        }

        // Every state other than Disconnected and Connected shares the last brush.
        return trayState switch
        {
            DesktopTrayState.Disconnected => SolidColorBrush.Parse("#A15C00"),
            DesktopTrayState.Connected => SolidColorBrush.Parse("#18794E"),
            _ => SolidColorBrush.Parse("#C0392B")
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
