/*
 * Derives a version string for an assembly. It prefers the informational version with any build
 * metadata after '+' removed, then the file version, then the assembly version, and gives "1.0.0"
 * when none is set.
 */
using System.Reflection;

namespace ZenroTec.Update;

public static class ApplicationVersionProvider
{
    public static string GetCurrentVersion<TMarker>()
    {
        return GetCurrentVersion(typeof(TMarker).Assembly);
    }

    public static string GetCurrentVersion(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);

        var informationalVersion = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // Example: "2.4.1+a1b2c3" becomes "2.4.1"; a value without '+' is returned unchanged.
            var plusIndex = informationalVersion.IndexOf('+');
            return plusIndex >= 0
                ? informationalVersion[..plusIndex]
                : informationalVersion;
        }

        var fileVersion = assembly
            .GetCustomAttribute<AssemblyFileVersionAttribute>()
            ?.Version;
        if (!string.IsNullOrWhiteSpace(fileVersion))
        {
            return fileVersion;
        }

        return FormatAssemblyVersion(assembly.GetName().Version);
    }

    internal static string FormatAssemblyVersion(Version? version)
    {
        return version?.ToString() ?? "1.0.0";
    }
}
