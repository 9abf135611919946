/*
 * Defines the tone used to show a session status, plus two one-way converters that turn a tone
 * into the badge background and foreground brushes. Both converters look up the brush by resource
 * key in the application's resources. They map Neutral and any non-tone value to the subtle style,
 * and fall back to a fixed brush when the key is missing.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace ZenroTec.Wpf.Ui;

public enum SessionStatusTone
{
    Ok,
    Warning,
    Critical,
    Neutral,
    Connecting
}

public sealed class SessionStatusToneToBadgeBackgroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-tone value, such as one seen before the data context is set, gets the
        // subtle background instead of an error.
        if (value is not SessionStatusTone tone)
        {
            return GetBrush("SubtleBadgeBrush");
        }

        return tone switch
        {
            SessionStatusTone.Ok => GetBrush("SuccessBadgeBrush"),
            SessionStatusTone.Warning => GetBrush("WarningBadgeBrush"),
            SessionStatusTone.Critical => GetBrush("ErrorBadgeBrush"),
            SessionStatusTone.Connecting => GetBrush("ConnectingBadgeBrush"),
            _ => GetBrush("SubtleBadgeBrush")
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// Requires Application.Current to be set. TryFindResource returns null for a missing key, and
    /// as Brush turns a non-brush into null, so either case renders transparent.
    /// </summary>
    private static Brush GetBrush(string key) =>
        Application.Current.TryFindResource(key) as Brush ?? Brushes.Transparent;
}

public sealed class SessionStatusToneToBadgeForegroundConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not SessionStatusTone tone)
        {
            return GetBrush("SubtleBadgeForegroundBrush");
        }

        return tone switch
        {
            SessionStatusTone.Ok => GetBrush("SuccessBadgeForegroundBrush"),
            SessionStatusTone.Warning => GetBrush("WarningBadgeForegroundBrush"),
            SessionStatusTone.Critical => GetBrush("ErrorBadgeForegroundBrush"),
            SessionStatusTone.Connecting => GetBrush("ConnectingBadgeForegroundBrush"),
            _ => GetBrush("SubtleBadgeForegroundBrush")
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();

    /// <summary>
    /// A missing foreground falls back to black, unlike the transparent fallback for the
    /// background.
    /// </summary>
    private static Brush GetBrush(string key) =>
        Application.Current.TryFindResource(key) as Brush ?? Brushes.Black;
}
