namespace ZenroTec.Protocol;

/// <summary>
/// Ordinary saved connection used for the account cloud split-session route.
/// </summary>
public static class AccountCloudConnection
{
    public const string WellKnownConnectionId = "zenrotec-account-cloud";
    public const string SyncSource = "account_bind";

    /// <summary>
    /// Null becomes empty and surrounding whitespace is ignored; the match is case-insensitive, so
    /// "ZenroTec-Account-Cloud " counts.
    /// </summary>
    public static bool IsWellKnown(string connectionId) =>
        string.Equals((connectionId ?? "").Trim(), WellKnownConnectionId, StringComparison.OrdinalIgnoreCase);
}
