/*
 * Strips local-machine qualifiers from user names and domains. A prefix before the first backslash
 * or slash, or a whole domain, is dropped when it is ".", "local", "localhost" or the given
 * machine name.
 */
using System;

namespace ZenroTec.ConnectionFile;
public static class RdpIdentityNormalizer
{
    public static string NormalizeLocalUserName(string? value) => NormalizeLocalUserName(value, null);
    public static string NormalizeLocalUserName(string? value, string? machineName)
    {
        var user = (value ?? "").Trim();
        var index = user.IndexOfAny(['\\', '/']);
        // A separator at the start or end leaves no qualifier or no name, so input like "\bob"
        // comes back unchanged apart from trimming.
        if (index <= 0 || index >= user.Length - 1)
        {
            return user;
        }

        var qualifier = user[..index].Trim();
        return IsLocalQualifier(qualifier, machineName) ? user[(index + 1)..].Trim() : user;
    }

    public static string NormalizeLocalDomain(string? value, string? machineName)
        => IsLocalQualifier((value ?? "").Trim(), machineName) ? "" : (value ?? "").Trim();

    private static bool IsLocalQualifier(string value, string? machineName)
        => value == "."
            || value.Equals("local", StringComparison.OrdinalIgnoreCase)
            || value.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(machineName) && value.Equals(machineName.Trim(), StringComparison.OrdinalIgnoreCase);
}
