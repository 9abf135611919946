/*
 * Splits an account name into user and domain parts, trying a backslash first, then a forward
 * slash, then the last @, and otherwise treating the whole text as a bare user name. Domain
 * markers meaning this machine are dropped, and the record can answer whether the account is local
 * to a given machine.
 */
namespace ZenroTec.Agent;

internal static class AgentRdpUserNameParser
{
    internal static bool TryParse(string raw, out ParsedRdpUser parsed)
    {
        parsed = new ParsedRdpUser("", null, "");
        string text = (raw ?? "").Trim();
        if (text.Length == 0)
        {
            return false;
        }

        // Splitting uses the first separator and needs text on both sides. CORP\alice gives user
        // alice and domain CORP, while \alice has no left side and ends up as a bare user name.
        if (TrySplitAccount(text, '\\', out string left, out string right)
            || TrySplitAccount(text, '/', out left, out right))
        {
            parsed = new ParsedRdpUser(
                right.Trim(),
                SanitizeDomain(left.Trim()),
                text);
            return parsed.UserName.Length > 0;
        }

        // Uses the last @, so a@b@corp gives user a@b and domain corp.
        int atIndex = text.LastIndexOf('@');
        if (atIndex > 0 && atIndex < text.Length - 1)
        {
            string userName = text[..atIndex].Trim();
            string domain = text[(atIndex + 1)..].Trim();
            parsed = new ParsedRdpUser(userName, SanitizeDomain(domain), text);
            return parsed.UserName.Length > 0;
        }

        parsed = new ParsedRdpUser(text, null, text);
        return true;
    }

    private static bool TrySplitAccount(
        string text,
        char separator,
        out string left,
        out string right)
    {
        left = "";
        right = "";
        int index = text.IndexOf(separator);
        if (index <= 0 || index >= text.Length - 1)
        {
            return false;
        }

        left = text[..index];
        right = text[(index + 1)..];
        return true;
    }

    private static string? SanitizeDomain(string domain)
    {
        if (domain.Length == 0)
        {
            return null;
        }

        // ".", "local" and "localhost" become null, so .\bob parses as a local bob with no domain.
        if (domain.Equals(".", StringComparison.Ordinal)
            || domain.Equals("local", StringComparison.OrdinalIgnoreCase)
            || domain.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return domain;
    }

    private static bool DomainEqualsMachine(string domain, string machineName)
    {
        if (string.IsNullOrWhiteSpace(machineName))
        {
            return false;
        }

        return domain.Equals(machineName, StringComparison.OrdinalIgnoreCase);
    }

    internal sealed record ParsedRdpUser(string UserName, string? Domain, string DisplayName)
    {
        public bool HasDomain => !string.IsNullOrWhiteSpace(Domain);

        /// <summary>
        /// True for accounts with no domain or whose domain matches machineName ignoring case; with
        /// a blank machineName, only accounts without a domain count.
        /// </summary>
        public bool IsLocalAccountForMachine(string machineName) =>
            !HasDomain || DomainEqualsMachine(Domain!, machineName);

        public string AccountLookupName =>
            HasDomain ? Domain + "\\" + UserName : UserName;
    }
}
