/*
 * Turns a connection's icon id and optional color id into a FontAwesome glyph and hex color
 * strings for a tile's background, border and foreground. The IconAccent methods share
 * ResolveColor, which tries the color palette first, then the icon's default tint, then the
 * "laptop-code" tint. The ColorAccent methods use the color id alone and fall back to indigo.
 * Every lookup is an exact, case-sensitive string match against static read-only tables, so no
 * call order matters.
 */
using System.Collections.Generic;
using FontAwesome.WPF;

namespace ZenroTec.Viewer.ViewModels;

public static class ConnectionIconMapper
{
    /// <summary>
    /// Keyed by color id. The same ten keys appear in BorderMap and ForegroundMap; a key missing
    /// from one map makes only that channel fall through to the icon default.
    /// </summary>
    private static readonly Dictionary<string, string> BackgroundMap = new()
    {
        ["blue"] = "#EAF3FF",
        ["indigo"] = "#EEF2FF",
        ["amber"] = "#FFF2E8",
        ["green"] = "#F0FDF4",
        ["gray"] = "#F5F5F5",
        ["purple"] = "#F5F3FF",
        ["red"] = "#FEF2F2",
        ["teal"] = "#F0FDFA",
        ["pink"] = "#FDF2F8",
        ["sky"] = "#F0F9FF",
    };

    private static readonly Dictionary<string, string> BorderMap = new()
    {
        ["blue"] = "#CFE0FF",
        ["indigo"] = "#C7D2FE",
        ["amber"] = "#FFD8BF",
        ["green"] = "#BBF7D0",
        ["gray"] = "#E5E7EB",
        ["purple"] = "#DDD6FE",
        ["red"] = "#FECACA",
        ["teal"] = "#99F6E4",
        ["pink"] = "#FBCFE8",
        ["sky"] = "#BAE6FD",
    };

    private static readonly Dictionary<string, string> ForegroundMap = new()
    {
        ["blue"] = "#2563EB",
        ["indigo"] = "#4F46E5",
        ["amber"] = "#C65D1C",
        ["green"] = "#166834",
        ["gray"] = "#374151",
        ["purple"] = "#6D28D9",
        ["red"] = "#DC2626",
        ["teal"] = "#0F766E",
        ["pink"] = "#DB2777",
        ["sky"] = "#0284C7",
    };

    // IconId fallbacks when no ColorId is set.
    private static readonly Dictionary<string, string> IconDefaultBackground = new()
    {
        ["desktop"] = "#EAF3FF",
        ["laptop"] = "#EEF2FF",
        ["laptop-code"] = "#FFF2E8",
        ["server"] = "#F0FDF4",
        ["tv"] = "#EAF3FF",
        ["terminal"] = "#F5F5F5",
        ["cloud"] = "#F0F4FF",
        ["globe"] = "#F5F3FF",
    };

    /// <summary>
    /// Keyed by the same eight icon ids as IconDefaultBackground, so each icon resolves all three
    /// channels from one consistent tint.
    /// </summary>
    private static readonly Dictionary<string, string> IconDefaultBorder = new()
    {
        ["desktop"] = "#CFE0FF",
        ["laptop"] = "#C7D2FE",
        ["laptop-code"] = "#FFD8BF",
        ["server"] = "#BBF7D0",
        ["tv"] = "#CFE0FF",
        ["terminal"] = "#E5E7EB",
        ["cloud"] = "#C7D2FE",
        ["globe"] = "#DDD6FE",
    };

    private static readonly Dictionary<string, string> IconDefaultForeground = new()
    {
        ["desktop"] = "#2563EB",
        ["laptop"] = "#4F46E5",
        ["laptop-code"] = "#C65D1C",
        ["server"] = "#166834",
        ["tv"] = "#2563EB",
        ["terminal"] = "#374151",
        ["cloud"] = "#4338CA",
        ["globe"] = "#6D28D9",
    };

    /// <summary>
    /// Unknown ids become the Laptop glyph, and "laptop-code" has no glyph of its own, so it also
    /// draws as Laptop.
    /// </summary>
    public static FontAwesomeIcon ToFontAwesomeIcon(string iconId) => iconId switch
    {
        "desktop" => FontAwesomeIcon.Desktop,
        "laptop" => FontAwesomeIcon.Laptop,
        "laptop-code" => FontAwesomeIcon.Laptop,
        "server" => FontAwesomeIcon.Server,
        "tv" => FontAwesomeIcon.Tv,
        "terminal" => FontAwesomeIcon.Terminal,
        "cloud" => FontAwesomeIcon.Cloud,
        "globe" => FontAwesomeIcon.Globe,
        _ => FontAwesomeIcon.Laptop,
    };

    // The three ColorId → tile-color mappings; without an explicit color the
    // IconId's default tint is used (desktop → blue, server → green, etc.).
    public static string IconAccentBackground(string? iconId, string? colorId = null) =>
        ResolveColor(colorId, iconId, BackgroundMap, IconDefaultBackground);

    /// <summary>
    /// Example: ("server", "teal") gives "#99F6E4", while ("server", "Teal") misses the
    /// case-sensitive palette and gives server's "#BBF7D0".
    /// </summary>
    public static string IconAccentBorderBrush(string? iconId, string? colorId = null) =>
        ResolveColor(colorId, iconId, BorderMap, IconDefaultBorder);

    /// <summary>
    /// Example: (null, null) reaches the last fallback in ResolveColor and gives laptop-code's
    /// "#C65D1C".
    /// </summary>
    public static string IconAccentForeground(string? iconId, string? colorId = null) =>
        ResolveColor(colorId, iconId, ForegroundMap, IconDefaultForeground);

    // The color-only tile accent (background/border/foreground). `colorId` alone drives
    // this and never falls back to a per-icon default; an unrecognized `colorId`
    // resolves to the indigo tile.
    public static string ColorAccentBackground(string? colorId) => colorId switch
    {
        "blue" => "#EAF3FF",
        "indigo" => "#EEF2FF",
        "amber" => "#FFF2E8",
        "green" => "#F0FDF4",
        "gray" => "#F5F5F5",
        "purple" => "#F5F3FF",
        "red" => "#FEF2F2",
        "teal" => "#F0FDFA",
        "pink" => "#FDF2F8",
        "sky" => "#F0F9FF",
        _ => "#EEF2FF",
    };

    /// <summary>
    /// These values mirror BorderMap but are stored separately, so a palette change has to be made
    /// in both places.
    /// </summary>
    public static string ColorAccentBorderBrush(string? colorId) => colorId switch
    {
        "blue" => "#CFE0FF",
        "indigo" => "#C7D2FE",
        "amber" => "#FFD8BF",
        "green" => "#BBF7D0",
        "gray" => "#E5E7EB",
        "purple" => "#DDD6FE",
        "red" => "#FECACA",
        "teal" => "#99F6E4",
        "pink" => "#FBCFE8",
        "sky" => "#BAE6FD",
        _ => "#C7D2FE",
    };

    public static string ColorAccentForeground(string? colorId) => colorId switch
    {
        "blue" => "#2563EB",
        "indigo" => "#4F46E5",
        "amber" => "#C65D1C",
        "green" => "#166834",
        "gray" => "#374151",
        "purple" => "#6D28D9",
        "red" => "#DC2626",
        "teal" => "#0F766E",
        "pink" => "#DB2777",
        "sky" => "#0284C7",
        _ => "#4F46E5",
    };

    /// <summary>
    /// The two dictionaries must belong to the same channel (both background, both border or both
    /// foreground), or a tile mixes colors from different channels.
    /// </summary>
    private static string ResolveColor(
        string? colorId,
        string? iconId,
        IReadOnlyDictionary<string, string> colorMap,
        IReadOnlyDictionary<string, string> iconDefaultMap)
    {
        // A null, empty or whitespace colorId skips the palette. A non-blank id that isn't in the
        // palette also falls through, to the icon default rather than to an error.
        if (!string.IsNullOrWhiteSpace(colorId) && colorMap.TryGetValue(colorId, out var c))
            return c;
        // A null or unlisted iconId, such as "printer", skips to the final fallback.
        if (iconId is not null && iconDefaultMap.TryGetValue(iconId, out var fallback))
            return fallback;
        // "laptop-code" is a key in all three icon tables, so this returns that table's entry. The
        // literal is used only if the key is absent.
        return iconDefaultMap.GetValueOrDefault("laptop-code", "#FFF2E8");
    }
}
