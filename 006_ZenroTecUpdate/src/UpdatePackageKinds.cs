/*
 * Maps package-kind text onto four canonical lowercase values, ignoring case; normalization falls
 * back to a caller-supplied value, and the extension lookup returns null for anything unknown.
 */
namespace ZenroTec.Update;

/// <summary>Значения поля packageKind в манифестах обновления.</summary>
public static class UpdatePackageKinds
{
    public const string Zip = "zip";
    public const string Msi = "msi";
    public const string Deb = "deb";
    public const string Rpm = "rpm";

    /// <summary>
    /// Returns the canonical constant, e.g. "MSI" or "Msi" gives "msi"; null, empty or any other
    /// text returns fallback unchanged, and fallback itself need not be canonical.
    /// </summary>
    public static string NormalizeOrDefault(string? value, string fallback)
    {
        if (string.Equals(value, Msi, StringComparison.OrdinalIgnoreCase))
        {
            return Msi;
        }

        if (string.Equals(value, Deb, StringComparison.OrdinalIgnoreCase))
        {
            return Deb;
        }

        if (string.Equals(value, Rpm, StringComparison.OrdinalIgnoreCase))
        {
            return Rpm;
        }

        if (string.Equals(value, Zip, StringComparison.OrdinalIgnoreCase))
        {
            return Zip;
        }

        return fallback;
    }

    /// <summary>
    /// True only for deb or rpm in any letter case; null gives false.
    /// </summary>
    public static bool IsLinuxPackage(string? value)
        => string.Equals(value, Deb, StringComparison.OrdinalIgnoreCase)
           || string.Equals(value, Rpm, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The returned extension includes its leading dot.
    /// </summary>
    public static string? GetFileExtension(string? value)
    {
        if (string.Equals(value, Msi, StringComparison.OrdinalIgnoreCase))
        {
            return ".msi";
        }

        if (string.Equals(value, Deb, StringComparison.OrdinalIgnoreCase))
        {
            return ".deb";
        }

        if (string.Equals(value, Rpm, StringComparison.OrdinalIgnoreCase))
        {
            return ".rpm";
        }

        if (string.Equals(value, Zip, StringComparison.OrdinalIgnoreCase))
        {
            return ".zip";
        }

        return null;
    }
}
