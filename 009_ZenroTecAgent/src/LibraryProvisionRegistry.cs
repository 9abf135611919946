using Microsoft.Win32;

namespace ZenroTec.Agent;

/// <summary>Pending MSI library streaming connection (provisioned before first Cloud agent service start).</summary>
public static class LibraryProvisionRegistry
{
    /// <summary>
    /// Same key as the Screen View policy pending values; clearing one set never touches the
    /// other's values.
    /// </summary>
    public const string RegistryKeyPath = @"Software\ZenroTec\Agent";
    public const string PendingTokenValueName = "PendingLibraryProvisionToken";
    public const string PendingDisplayNameValueName = "PendingLibraryDisplayName";
    public const string PendingConnectionIdValueName = "PendingLibraryConnectionId";

    /// <summary>
    /// Returns false on non-Windows, a missing key, an absent or blank token, or any registry
    /// error; state is then all empty strings.
    /// </summary>
    public static bool TryReadPending(out LibraryProvisionPendingState state)
    {
        state = new LibraryProvisionPendingState();
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: false);
            if (key is null)
            {
                return false;
            }

            // A non-string registry value (e.g. DWORD) reads as empty and so counts as no pending
            // token.
            var token = (key.GetValue(PendingTokenValueName) as string ?? "").Trim();
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // Display name and connection id may be empty; only the token decides whether a
            // pending exists.
            state = new LibraryProvisionPendingState
            {
                ProvisionToken = token,
                DisplayName = (key.GetValue(PendingDisplayNameValueName) as string ?? "").Trim(),
                ConnectionId = (key.GetValue(PendingConnectionIdValueName) as string ?? "").Trim(),
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Blank ids are ignored so an existing stored id is never overwritten with empty.
    /// </summary>
    public static void SavePendingConnectionId(string connectionId)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        var id = (connectionId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        try
        {
            // CreateSubKey makes the key if the installer never wrote it; failures are swallowed.
            using var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath, writable: true);
            key?.SetValue(PendingConnectionIdValueName, id, RegistryValueKind.String);
        }
        catch
        {
            // Best effort only.
        }
    }

    /// <summary>
    /// Deleting missing values is not an error, so calling this twice or with nothing pending is
    /// harmless.
    /// </summary>
    public static void ClearPending()
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath, writable: true);
            if (key is null)
            {
                return;
            }

            key.DeleteValue(PendingTokenValueName, throwOnMissingValue: false);
            key.DeleteValue(PendingDisplayNameValueName, throwOnMissingValue: false);
            key.DeleteValue(PendingConnectionIdValueName, throwOnMissingValue: false);
        }
        catch
        {
            // Best effort only.
        }
    }
}

public sealed class LibraryProvisionPendingState
{
    public string ProvisionToken { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string ConnectionId { get; init; } = "";
}
