/*
 * Maps the running process and the host distribution to the runtime identifiers, architecture
 * tokens and package format used to pick a Linux update package. Runtime detection tries the
 * runtime identifier string first and falls back to the process architecture; only x64 and arm64
 * are recognized. The package format comes from the os-release ID and ID_LIKE matched against two
 * fixed id lists, then from release marker files, then from which package manager binary exists. A
 * resolved runtime feeds RuntimeToArchToken or PackageArchitecture, which spell the architecture
 * the way package names do.
 */
using System.Runtime.InteropServices;

namespace ZenroTec.Update;

/// <summary>
/// Архитектура продуктов для обновлений шлюза: <c>linux-x64</c> / <c>linux-arm64</c>.
/// </summary>
public static class LinuxPackagePlatform
{
    public const string RuntimeX64 = "linux-x64";

    public const string RuntimeArm64 = "linux-arm64";

    public const string ArchAmd64 = "amd64";

    public const string ArchArm64 = "arm64";

    public static string? ResolveRuntime()
    {
        // The runtime identifier may carry a distribution or libc qualifier rather than a
        // canonical value, so it goes through NormalizeRuntime.
        var rid = RuntimeInformation.RuntimeIdentifier;
        if (!string.IsNullOrWhiteSpace(rid))
        {
            var normalized = NormalizeRuntime(rid);
            if (normalized is not null)
            {
                return normalized;
            }
        }

        // Architectures other than X64 and Arm64 give null.
        return RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => RuntimeX64,
            Architecture.Arm64 => RuntimeArm64,
            _ => null
        };
    }

    public static string? NormalizeRuntime(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Matching is case-insensitive after trimming; the two canonical names come back
        // unchanged.
        var normalized = value.Trim().ToLowerInvariant();
        if (normalized is RuntimeX64 or RuntimeArm64)
        {
            return normalized;
        }

        // Arm tokens are tested before x64 tokens. Example: "linux-musl-arm64" gives linux-arm64,
        // "some.22.04-x64" gives linux-x64 and "linux-x86" gives null.
        if (normalized.Contains(ArchArm64, StringComparison.Ordinal) ||
            normalized.Contains("aarch64", StringComparison.Ordinal))
        {
            return RuntimeArm64;
        }

        if (normalized.Contains("x64", StringComparison.Ordinal) ||
            normalized.Contains(ArchAmd64, StringComparison.Ordinal))
        {
            return RuntimeX64;
        }

        return null;
    }

    /// <summary>Токен архитектуры в имени пакета (<c>amd64</c> / <c>arm64</c>).</summary>
    public static string RuntimeToArchToken(string runtime)
    {
        // Any runtime other than linux-arm64, including an unrecognized one, maps to amd64.
        return string.Equals(runtime, RuntimeArm64, StringComparison.OrdinalIgnoreCase)
            ? ArchArm64
            : ArchAmd64;
    }

    /// <summary>Токен архитектуры из имени артефакта (<c>amd64</c> / <c>arm64</c>).</summary>
    public static string? ArchTokenToRuntime(string? arch)
    {
        // Both deb-style and rpm-style spellings are accepted; for example " X86_64 " gives
        // linux-x64, while null or an unknown token gives null.
        return arch?.Trim().ToLowerInvariant() switch
        {
            ArchAmd64 or "x86_64" or "x64" => RuntimeX64,
            ArchArm64 or "aarch64" => RuntimeArm64,
            _ => null
        };
    }

    public static string PackageArchitecture(string format, string runtime)
    {
        var isArm64 = string.Equals(runtime, RuntimeArm64, StringComparison.OrdinalIgnoreCase);
        // Example: rpm with linux-arm64 gives aarch64 and deb with linux-x64 gives amd64; any
        // format other than rpm uses the deb spelling.
        if (string.Equals(format, "rpm", StringComparison.OrdinalIgnoreCase))
        {
            return isArm64 ? "aarch64" : "x86_64";
        }

        return isArm64 ? ArchArm64 : ArchAmd64;
    }

    public static string? ResolvePackageFormat()
    {
        var package = DetectDistributionFamily();
        // DetectDistributionFamily returns only rpm, deb or null, so this switch passes those
        // through unchanged.
        return package switch
        {
            "rpm" => "rpm",
            "deb" => "deb",
            _ => null
        };
    }

    public static string? DetectDistributionFamily(string osReleasePath = "/etc/os-release")
    {
        // osReleasePath is the only configurable input; the marker-file and binary checks below
        // always use fixed absolute paths.
        var (id, idLike) = ReadOsRelease(osReleasePath);
        var fromRelease = FamilyFromIds(id, idLike);
        if (fromRelease is not null)
        {
            return fromRelease;
        }

        // Release marker files are consulted before package manager binaries, so a system carrying
        // both kinds of tools is classified by its release files.
        if (File.Exists("/etc/redhat-release") ||
            File.Exists("/etc/fedora-release") ||
            File.Exists("/etc/system-release"))
        {
            return "rpm";
        }

        if (File.Exists("/etc/debian_version"))
        {
            return "deb";
        }

        if (File.Exists("/usr/bin/dnf") || File.Exists("/usr/bin/yum"))
        {
            return "rpm";
        }

        if (File.Exists("/usr/bin/apt-get"))
        {
            return "deb";
        }

        return null;
    }

    private static readonly string[] RpmDistroIds =
    [
        "fedora", "rhel", "centos", "rocky", "almalinux", "ol", "oracle",
        "opensuse", "opensuse-leap", "opensuse-tumbleweed", "sles", "sle-micro",
        "amzn", "mageia", "virtuozzo"
    ];

    private static readonly string[] DebianDistroIds =
    [
        "ubuntu", "debian", "linuxmint", "pop", "elementary", "zorin", "kali",
        "raspbian", "neon", "astra"
    ];

    private static string? FamilyFromIds(string? id, string? idLike)
    {
        // ID is checked before the ID_LIKE entries, which are taken in order, so the
        // distribution's own id wins. Example: an ID from neither list with ID_LIKE "x y", where y
        // is in the rpm list, gives rpm.
        foreach (var candidate in EnumerateIds(idLike).Prepend(NormalizeId(id)))
        {
            if (string.IsNullOrEmpty(candidate))
            {
                continue;
            }

            // Ids must match a list entry exactly after lowercasing; partial names do not match.
            if (RpmDistroIds.Contains(candidate, StringComparer.Ordinal))
            {
                return "rpm";
            }

            if (DebianDistroIds.Contains(candidate, StringComparer.Ordinal))
            {
                return "deb";
            }
        }

        return null;
    }

    private static IEnumerable<string> EnumerateIds(string? idLike)
    {
        if (string.IsNullOrWhiteSpace(idLike))
        {
            return [];
        }

        // ID_LIKE is a space-separated list; each entry is trimmed, unquoted and lowercased.
        return idLike
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(NormalizeId);
    }

    private static string NormalizeId(string? value)
    {
        // Null becomes an empty string, which FamilyFromIds skips.
        return value?.Trim().Trim('"', '\'').ToLowerInvariant() ?? "";
    }

    private static (string? Id, string? IdLike) ReadOsRelease(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return (null, null);
            }

            string? id = null;
            string? like = null;
            using var reader = File.OpenText(path);
            // A key that appears again overwrites its earlier value.
            while (reader.ReadLine() is { } line)
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#')
                {
                    continue;
                }

                var separator = trimmed.IndexOf('=');
                // Lines without '=' or starting with it are skipped.
                if (separator <= 0)
                {
                    continue;
                }

                var key = trimmed[..separator].Trim();
                // Surrounding single or double quotes are stripped from the value.
                var value = trimmed[(separator + 1)..].Trim().Trim('"', '\'');
                // Keys compare case-sensitively, and the whole text before '=' is compared, so
                // ID_LIKE never matches ID.
                if (string.Equals(key, "ID", StringComparison.Ordinal))
                {
                    id = value;
                }
                else if (string.Equals(key, "ID_LIKE", StringComparison.Ordinal))
                {
                    like = value;
                }
            }

            return (id, like);
        }
        catch
        {
            // On read errors both ids are null, so the caller falls through to the file-based
            // checks.
            return (null, null);
        }
    }
}
