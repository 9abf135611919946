/*
 * Builds the sorted list of accounts offered as Remote Desktop targets: on Windows from the
 * RDP-eligible account enumeration, on Linux from /etc/passwd, and an empty list on other
 * platforms. Both paths merge candidates into a case-insensitive dictionary so each account
 * appears once. The current user gets rank 1 and everyone else rank 2, and the list is sorted by
 * rank, then name. The Windows path also turns SIDs into canonical names for display and labels
 * accounts from a foreign domain differently from local ones.
 */
using System.Security.Principal;

namespace ZenroTec.Agent;

/// <summary>
/// One entry shown to the user. AccountName is the name to use, DisplayText adds a description
/// after a dash, and SortRank is 1 for the current user and 2 otherwise.
/// </summary>
public sealed class AgentRdpUserCandidate
{
    public string AccountName { get; init; } = "";

    public string DisplayText { get; init; } = "";

    public int SortRank { get; init; }
}

internal static class AgentRdpUserCatalog
{
    internal static IReadOnlyList<AgentRdpUserCandidate> GetCandidates()
    {
        if (OperatingSystem.IsWindows())
        {
            return GetWindowsCandidates();
        }

        if (OperatingSystem.IsLinux())
        {
            return GetLinuxCandidates();
        }

        return [];
    }

    private static IReadOnlyList<AgentRdpUserCandidate> GetWindowsCandidates()
    {
        string currentUserName = GetCurrentInteractiveAccountName();
        string machineName = Environment.MachineName.Trim();
        bool domainJoined = AgentWindowsDomainInfo.IsDomainJoined();
        // Keyed by SID string, so one account listed under different name forms collapses to a
        // single entry; a later duplicate overwrites the earlier one.
        var merged = new Dictionary<string, AgentRdpUserCandidate>(StringComparer.OrdinalIgnoreCase);

        foreach (AgentWindowsRdpUserAccess.RdpEligibleAccount account
            in AgentWindowsRdpUserAccess.EnumerateRdpEligibleAccounts())
        {
            // && binds tighter than ||, so an account is skipped when its name does not parse, or
            // when its disabled state could be read and is true. Accounts whose state cannot be
            // read are kept.
            if (!AgentRdpUserNameParser.TryParse(account.AccountName, out AgentRdpUserNameParser.ParsedRdpUser parsedAccount)
                || AgentWindowsRdpUserAccess.TryIsAccountDisabled(parsedAccount, out bool disabled)
                && disabled)
            {
                continue;
            }

            int rank = 2;
            // The domain label also needs the machine to be domain-joined; for example, CORP\alice
            // on a workgroup machine is still shown as plain RDP access.
            string detail = domainJoined && parsedAccount.HasDomain
                && !parsedAccount.IsLocalAccountForMachine(machineName)
                ? "доменный доступ к RDP"
                : "доступ к RDP";
            // The current-user label ignores domainJoined, so a foreign-domain current user is
            // labelled as domain even when the machine is not reported as joined.
            if (AgentWindowsAccountNames.AreSameAccount(account.AccountName, currentUserName))
            {
                rank = 1;
                detail = parsedAccount.HasDomain
                    && !parsedAccount.IsLocalAccountForMachine(machineName)
                    ? "текущий доменный пользователь"
                    : "текущий пользователь";
            }

            string display = AgentWindowsAccountNames.TryGetCanonicalName(account.Sid, out string canonical)
                ? canonical
                : account.AccountName;
            merged[account.Sid.Value] = new AgentRdpUserCandidate
            {
                AccountName = display,
                DisplayText = display + " — " + detail,
                SortRank = rank
            };
        }

        // Adds the current user if the enumeration did not list them, but only when the name
        // parses, its SID resolves, the SID is not already present and the RDP permission check
        // for that SID passes.
        if (!string.IsNullOrWhiteSpace(currentUserName)
            && AgentRdpUserNameParser.TryParse(currentUserName, out AgentRdpUserNameParser.ParsedRdpUser parsedCurrent)
            && AgentWindowsRdpUserAccess.TryResolveAccountSid(parsedCurrent, out SecurityIdentifier? currentSid)
            == AccountSidResolveStatus.Success
            && currentSid is not null
            && !merged.ContainsKey(currentSid.Value)
            && AgentWindowsRdpUserAccess.IsUserAllowedRemoteDesktop(currentSid))
        {
            string display = AgentWindowsAccountNames.TryGetCanonicalName(currentSid, out string canonical)
                ? canonical
                : currentUserName;
            string detail = parsedCurrent.HasDomain
                && !parsedCurrent.IsLocalAccountForMachine(machineName)
                ? "текущий доменный пользователь"
                : "текущий пользователь";
            merged[currentSid.Value] = new AgentRdpUserCandidate
            {
                AccountName = display,
                DisplayText = display + " — " + detail,
                SortRank = 1
            };
        }

        // Example: b (rank 1), C (rank 2) and a (rank 2) come out as b, a, C, because the name
        // tie-break ignores case.
        return merged.Values
            .OrderBy(x => x.SortRank)
            .ThenBy(x => x.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string GetCurrentInteractiveAccountName()
    {
        try
        {
            var identity = WindowsIdentity.GetCurrent();
            if (identity.User is { } sid
                && AgentWindowsAccountNames.TryGetCanonicalName(sid, out string canonical))
            {
                return canonical;
            }

            return identity.Name.Trim();
        }
        catch
        {
            return FormatLocalAccountName(Environment.MachineName.Trim(), Environment.UserName.Trim());
        }
    }

    private static IReadOnlyList<AgentRdpUserCandidate> GetLinuxCandidates()
    {
        string currentUserName = Environment.UserName.Trim();
        var merged = new Dictionary<string, AgentRdpUserCandidate>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists("/etc/passwd"))
            {
                return [];
            }

            // Each passwd line is name:password:uid:gid:info:home:shell, so fields[6] is the login
            // shell, and lines with fewer than seven fields are skipped.
            foreach (string line in File.ReadLines("/etc/passwd"))
            {
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                string[] fields = line.Split(':');
                if (fields.Length < 7)
                {
                    continue;
                }

                string userName = fields[0].Trim();
                if (userName.Length == 0
                    || IsLinuxSystemAccount(userName)
                    || IsLinuxLoginDisabled(fields[6].Trim()))
                {
                    continue;
                }

                // The current-user match is case-sensitive while the dictionary key is not, so for
                // names differing only in case the later line wins.
                int rank = userName.Equals(currentUserName, StringComparison.Ordinal) ? 1 : 2;
                string detail = rank == 1 ? "текущий пользователь" : "локальная учётная запись";
                merged[userName] = new AgentRdpUserCandidate
                {
                    AccountName = userName,
                    DisplayText = userName + " — " + detail,
                    SortRank = rank
                };
            }
        }
        catch
        {
            // Any read error discards the entries collected so far and returns an empty list
            // rather than a partial one.
            return [];
        }

        return merged.Values
            .OrderBy(x => x.SortRank)
            .ThenBy(x => x.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string FormatLocalAccountName(string machineName, string userName) =>
        string.IsNullOrWhiteSpace(machineName) ? userName : machineName + "\\" + userName;

    /// <summary>
    /// root, nobody and names starting with an underscore are never offered.
    /// </summary>
    private static bool IsLinuxSystemAccount(string userName) =>
        userName.Equals("root", StringComparison.Ordinal)
        || userName.Equals("nobody", StringComparison.Ordinal)
        || userName.StartsWith("_", StringComparison.Ordinal);

    /// <summary>
    /// An empty shell field or one of these four paths marks an account that cannot log in; any
    /// other shell is accepted.
    /// </summary>
    private static bool IsLinuxLoginDisabled(string shell) =>
        shell.Length == 0
        || shell.Equals("/usr/sbin/nologin", StringComparison.Ordinal)
        || shell.Equals("/sbin/nologin", StringComparison.Ordinal)
        || shell.Equals("/bin/false", StringComparison.Ordinal)
        || shell.Equals("/usr/bin/false", StringComparison.Ordinal);
}
