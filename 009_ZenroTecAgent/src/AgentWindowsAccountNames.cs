/*
 * Compares account names and turns SIDs into readable names on Windows. Two names match when their
 * trimmed text is equal ignoring case, or else when both parse and resolve to the same SID; blank
 * input or any failed parse or lookup counts as no match.
 */
using System.Security.Principal;

namespace ZenroTec.Agent;

internal static class AgentWindowsAccountNames
{
    internal static bool AreSameAccount(string? left, string? right)
    {
        string normalizedLeft = (left ?? "").Trim();
        string normalizedRight = (right ?? "").Trim();
        if (normalizedLeft.Length == 0 || normalizedRight.Length == 0)
        {
            return false;
        }

        if (normalizedLeft.Equals(normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!AgentRdpUserNameParser.TryParse(normalizedLeft, out AgentRdpUserNameParser.ParsedRdpUser parsedLeft)
            || !AgentRdpUserNameParser.TryParse(normalizedRight, out AgentRdpUserNameParser.ParsedRdpUser parsedRight))
        {
            return false;
        }

        // Example: CORP\alice and alice@CORP differ as text, so this SID lookup decides whether
        // they are the same account.
        if (AgentWindowsRdpUserAccess.TryResolveAccountSid(parsedLeft, out SecurityIdentifier? sidLeft)
            != AccountSidResolveStatus.Success
            || sidLeft is null)
        {
            return false;
        }

        if (AgentWindowsRdpUserAccess.TryResolveAccountSid(parsedRight, out SecurityIdentifier? sidRight)
            != AccountSidResolveStatus.Success
            || sidRight is null)
        {
            return false;
        }

        return sidLeft.Equals(sidRight);
    }

    internal static bool TryGetCanonicalName(SecurityIdentifier sid, out string canonicalName)
    {
        canonicalName = "";
        // Translate throws when the SID cannot be mapped, and that is reported as false with an
        // empty name.
        try
        {
            canonicalName = ((NTAccount)sid.Translate(typeof(NTAccount))).Value.Trim();
            return canonicalName.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
