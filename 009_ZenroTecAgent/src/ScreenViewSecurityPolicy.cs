/*
 * Holds the settings that decide which factors a ScreenView session must pass, with RequiredFlags
 * and Factors as two views of one integer, and keeps allowed portal users as newline-separated
 * text that both list methods normalize alike.
 */
namespace ZenroTec.Agent;

using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;

/// <summary>
/// Configurable multi-factor gate for ScreenView sessions.
/// </summary>
public sealed class ScreenViewSecurityPolicy
{
    public int RequiredFlags { get; set; }

    public int PasswordIterations { get; set; }

    /// <summary>Backward-compatible name; equals <see cref="RequiredFlags"/>.</summary>
    public ScreenViewSecurityFactors Factors
    {
        get => (ScreenViewSecurityFactors)RequiredFlags;
        set => RequiredFlags = (int)value;
    }
    public int ApprovalTimeoutSeconds { get; set; } = 60;
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public string AllowedPortalUsersRaw { get; set; } = "";
    public string PinSecret { get; set; } = "";
    public int PinDigits { get; set; } = ScreenViewPinCode.DefaultDigits;
    public int PinPeriodSeconds { get; set; } = ScreenViewPinCode.DefaultPeriodSeconds;

    /// <summary>
    /// Any nonzero RequiredFlags counts as protected, since Factors is only the cast value.
    /// </summary>
    public bool IsProtected => Factors != ScreenViewSecurityFactors.None;

    public string[] GetAllowedPortalUsers()
    {
        // Splitting on '\n' after dropping '\r' handles both line-ending styles; entries are
        // trimmed, lowercased and deduplicated, so 'Ann' and ' ann ' give one entry.
        return AllowedPortalUsersRaw
            .Replace("\r", "", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Trim().ToLowerInvariant())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    public void SetAllowedPortalUsers(IEnumerable<string> emails)
    {
        var normalized = (emails ?? Array.Empty<string>())
            .Select(x => (x ?? "").Trim().ToLowerInvariant())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // A null or all-blank input stores an empty string, which GetAllowedPortalUsers reads back
        // as an empty array.
        AllowedPortalUsersRaw = normalized.Length == 0 ? "" : string.Join(Environment.NewLine, normalized);
    }
}
