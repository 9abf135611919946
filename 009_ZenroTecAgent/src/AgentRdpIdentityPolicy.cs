/*
 * Checks whether the user and domain of an actual RDP session satisfy the identity configured for
 * a connection. The resolver builds a policy from a connection profile, a registry item or raw
 * strings. It splits a combined user name with AgentRdpUserNameParser, and it returns the shared
 * unenforced policy when neither user nor domain is set. Matches then checks each configured part
 * on its own. An empty, ".", "local" or "localhost" domain is treated as the machine name. On
 * Windows, user names that differ in text may still match through
 * AgentWindowsAccountNames.AreSameAccount.
 */
using System.Text.Json;
using ZenroTec.ConnectionFile;

namespace ZenroTec.Agent;

public sealed class AgentRdpIdentityPolicy
{
    /// <summary>
    /// Shared policy for connections with no configured identity; because IsEnforced is false,
    /// Matches accepts every session.
    /// </summary>
    public static AgentRdpIdentityPolicy None { get; } = new() {
        IsEnforced = false,
    };

    public bool IsEnforced { get; init; }

    public string? RequiredUserName { get; init; }

    public string? RequiredDomain { get; init; }

    public bool Matches(string actualUserName, string actualDomain, string machineName)
    {
        if (!IsEnforced)
            return true;

        // A null user name becomes empty, and UserNameMatches always rejects an empty name when a
        // user is required.
        var actual = (actualUserName ?? "").Trim();
        // A part is checked only when it is configured, so a policy with only a domain accepts any
        // user name from that domain.
        if (!string.IsNullOrWhiteSpace(RequiredUserName)
            && !UserNameMatches(RequiredUserName, actual, actualDomain, machineName))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(RequiredDomain)
            && !DomainMatches(RequiredDomain, actualDomain, machineName))
        {
            return false;
        }

        return true;
    }

    private static bool UserNameMatches(
        string requiredUser,
        string actualUser,
        string actualDomain,
        string machineName)
    {
        if (actualUser.Length == 0)
            return false;

        // Fast path for identical names that differ only in case, for example required "alice" and
        // actual "ALICE".
        if (requiredUser.Equals(actualUser, StringComparison.OrdinalIgnoreCase))
            return true;

        // For example, user "alice" with domain "." on machine "PC1" gives "alice", while domain
        // "CORP" gives "CORP\alice".
        var actualFull = BuildFullAccountName(actualUser, actualDomain, machineName);
        if (OperatingSystem.IsWindows())
        {
            if (AgentWindowsAccountNames.AreSameAccount(requiredUser, actualFull))
                return true;

            // Retries with the required name qualified by the machine name, so that AreSameAccount
            // also compares it as a machine-local account.
            if (!string.IsNullOrWhiteSpace(machineName)
                && AgentWindowsAccountNames.AreSameAccount(
                    machineName + "\\" + requiredUser,
                    actualFull))
            {
                return true;
            }
        }

        // On other operating systems only the case-insensitive exact match above can succeed.
        return false;
    }

    private static bool DomainMatches(
        string requiredDomain,
        string actualDomain,
        string machineName)
    {
        // Both sides are normalized, so a required "." matches an actual "PC1" on machine "PC1".
        var required = NormalizeDomain(requiredDomain, machineName);
        var actual = NormalizeDomain(actualDomain, machineName);
        return required.Equals(actual, StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildFullAccountName(
        string user,
        string domain,
        string machineName)
    {
        var normalizedDomain = NormalizeDomain(domain, machineName);
        return string.IsNullOrWhiteSpace(normalizedDomain)
            || normalizedDomain.Equals(machineName, StringComparison.OrdinalIgnoreCase)
            ? user
            : normalizedDomain + "\\" + user;
    }

    private static string NormalizeDomain(string domain, string machineName)
    {
        var value = (domain ?? "").Trim();
        // The fallback calls machineName.Trim(), so machineName must not be null whenever the
        // domain is empty or a local alias.
        if (value.Length == 0 || value == ".")
            return machineName.Trim();

        if (value.Equals("local", StringComparison.OrdinalIgnoreCase)
            || value.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return machineName.Trim();
        }

        return value;
    }
}

public static class AgentRdpIdentityPolicyResolver
{
    /// <summary>
    /// Matches profile JSON property names regardless of their case.
    /// </summary>
    private static readonly JsonSerializerOptions ProfileJsonOptions = new() {
        PropertyNameCaseInsensitive = true,
    };

    public static AgentRdpIdentityPolicy Resolve(ConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Resolve(profile.RdpUserName, profile.RdpDomain);
    }

    public static AgentRdpIdentityPolicy Resolve(AgentConnectionRegistryItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // The stored profile is preferred because it carries the domain, while the registry
        // fallback passes only the user name.
        if (!string.IsNullOrWhiteSpace(item.ProfileJson))
        {
            try
            {
                var profile = JsonSerializer.Deserialize<ConnectionProfile>(
                    item.ProfileJson,
                    ProfileJsonOptions);
                if (profile != null)
                    return Resolve(profile);
            }
            catch
            {
                // fall through to registry fields
            }
        }

        // Reached when ProfileJson is empty, fails to deserialize or deserializes to null; a
        // domain can then come only from parsing the user name.
        return Resolve(item.RdpUserName, "");
    }

    public static AgentRdpIdentityPolicy Resolve(string rdpUserName, string rdpDomain)
    {
        var user = (rdpUserName ?? "").Trim();
        var domain = (rdpDomain ?? "").Trim();
        // For example, "CORP\alice" with an empty domain gives user "alice" and domain "CORP". An
        // explicitly given domain always wins over a parsed one.
        if (AgentRdpUserNameParser.TryParse(user, out var parsed))
        {
            if (!string.IsNullOrWhiteSpace(parsed.UserName))
                user = parsed.UserName;
            if (string.IsNullOrWhiteSpace(domain) && parsed.HasDomain)
                domain = parsed.Domain.Trim();
        }

        // When nothing is configured the result is the shared None policy, so no identity is
        // enforced.
        if (user.Length == 0 && domain.Length == 0)
            return AgentRdpIdentityPolicy.None;

        return new AgentRdpIdentityPolicy {
            IsEnforced = true,
            RequiredUserName = user.Length == 0 ? null : user,
            RequiredDomain = domain.Length == 0 ? null : domain,
        };
    }
}
