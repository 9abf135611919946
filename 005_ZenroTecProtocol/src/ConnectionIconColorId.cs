/*
 * Fixed tag sets for connection colours and icons, with validity checks and icon resolution.
 * Resolve returns any explicit icon other than auto unchanged; otherwise it picks an icon from the
 * launch mode. IsValid checks a tag against its constant set.
 */
namespace ZenroTec.Protocol;

/// <summary>
/// Palette tags from the Connection dialog.
/// </summary>
public static class ConnectionIconColorId
{
    public const string Blue = "blue";
    public const string Indigo = "indigo";
    public const string Amber = "amber";
    public const string Green = "green";
    public const string Gray = "gray";
    public const string Purple = "purple";
    public const string Red = "red";
    public const string Teal = "teal";
    public const string Pink = "pink";
    public const string Sky = "sky";

    /// <summary>
    /// Constant patterns compare ordinally and are case-sensitive, so "Blue" or null is rejected.
    /// </summary>
    public static bool IsValid(string colorId) =>
        colorId is Blue or Gray or Teal or Pink or Indigo or Purple or Amber or Green or Red or Sky;
}

/// <summary>
/// Supported connection icon tags.
/// <see cref="Auto"/> means “derive from launch mode at export/render time”.
/// </summary>
public static class ConnectionIconId
{
    // Any auto icon resolves mode at use-time:
    // capture -> desktop, terminal_standalone -> terminal, otherwise laptop-code.
    public const string Desktop = "desktop";
    public const string Laptop = "laptop";
    public const string LaptopCode = "laptop-code";
    public const string Server = "server";
    public const string Tv = "tv";
    public const string Terminal = "terminal";
    public const string Cloud = "cloud";
    public const string Globe = "globe";
    public const string Auto = "auto";
    /// <summary>
    /// Default has the same value as Auto, so a default icon is always resolved from the launch
    /// mode.
    /// </summary>
    public const string Default = "auto";

    public static string Resolve(string iconId, string launchMode)
    {
        if (!string.IsNullOrWhiteSpace(iconId) &&
            !string.Equals(iconId, Auto, StringComparison.OrdinalIgnoreCase))
        {
            // A non-auto icon is returned as given, without an IsValid check; for example
            // ("server", "capture") gives "server".
            return iconId;
        }

        // Launch-mode comparisons ignore case, and null or unknown modes fall through to
        // LaptopCode; for example (null, "Terminal_Standalone") gives "terminal".
        if (string.Equals(launchMode, "capture", StringComparison.OrdinalIgnoreCase))
        {
            return Desktop;
        }

        if (string.Equals(launchMode, "terminal_standalone", StringComparison.OrdinalIgnoreCase))
        {
            return Terminal;
        }

        return LaptopCode;
    }

    public static bool IsValid(string iconId) =>
        iconId is Desktop
            or Laptop
            or Server
            or LaptopCode
            or Tv
            or Terminal
            or Cloud
            or Globe
            or Auto;
}
