/*
 * Reads, updates and clears a pending library-provision record kept as string values under one
 * HKLM key. Outside Windows, every operation does nothing. Registry exceptions are swallowed, so
 * callers see a false result or no effect instead of an error. TryReadPending reports a pending
 * state only when a non-blank token exists, and the display name and connection id may still come
 * back empty.
 */
using Microsoft.Win32;

namespace ZenroTec.Agent;

/// <summary>
/// MSI custom action writes HKLM values; the elevated agent reads them.
/// </summary>
public static class LibraryProvisionRegistry
{
    public const string RegistryKeyPath = @"Software\ZenroTec\Agent";
    public const string PendingTokenValueName = "PendingLibraryProvisionToken";
    public const string PendingDisplayNameValueName = "PendingLibraryDisplayName";
    public const string PendingConnectionIdValueName = "PendingLibraryConnectionId";

    public static bool TryReadPending(out LibraryProvisionPendingState state)
    {
        // The state is assigned up front so that every false return still hands back an instance
        // whose fields are all empty.
        state = new LibraryProvisionPendingState();
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var rk = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: false);
            if (rk is null)
            {
                return false;
            }

            // A missing value and a value that is not a string both read as empty, so a token made
            // only of whitespace counts as nothing pending.
            var token = (rk.GetValue(PendingTokenValueName) as string ?? "").Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            state = new LibraryProvisionPendingState
            {
                ProvisionToken = token,
                DisplayName = (rk.GetValue(PendingDisplayNameValueName) as string ?? "").Trim(),
                ConnectionId = (rk.GetValue(PendingConnectionIdValueName) as string ?? "").Trim()
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void SavePendingConnectionId(string connectionId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var normalized = (connectionId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return;
        }

        try
        {
            // CreateSubKey creates the key if it is absent, so a connection id can be saved even
            // when no token has been written yet.
            using var rk = Registry.LocalMachine.CreateSubKey(RegistryKeyPath, writable: true);
            rk?.SetValue(PendingConnectionIdValueName, normalized, RegistryValueKind.String);
        }
        catch
        {
            // Best effort — HKLM may not be writable.
        }
    }

    public static void ClearPending()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var rk = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: true);
            if (rk is null)
            {
                return;
            }

            // Passing throwOnMissingValue false lets a partly written record be cleared without an
            // exception.
            rk.DeleteValue(PendingTokenValueName, throwOnMissingValue: false);
            rk.DeleteValue(PendingDisplayNameValueName, throwOnMissingValue: false);
            rk.DeleteValue(PendingConnectionIdValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Best effort.
        }
    }
}

public sealed class LibraryProvisionPendingState
{
    public string ProvisionToken { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string ConnectionId { get; init; } = "";
}
