/*
 * Answers Windows account questions for RDP access using netapi32 and .NET identity translation:
 * which local users exist, what SID a typed account name maps to, whether an account is disabled,
 * and whether a SID belongs to the local Remote Desktop Users or Administrators group. Group
 * membership for both groups is loaded together into one shared cache behind a single lock, and it
 * is reloaded at most once per TTL when a reader finds it expired. Name lookups report not-found
 * separately from other failures, so callers can reject unknown accounts without rejecting on
 * transient errors. On non-Windows systems the enumerations return empty lists and the Try methods
 * return false.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ZenroTec.Agent;

internal static class AgentWindowsRdpUserAccess
{
    /// <summary>
    /// A change to group membership can take up to this long to show in IsUserAllowedRemoteDesktop
    /// and EnumerateRdpEligibleAccounts.
    /// </summary>
    private static readonly TimeSpan GroupMembersCacheTtl = TimeSpan.FromSeconds(30);

    // Well-known SIDs avoid repeated NTAccount→SID translation for group membership.
    private static readonly SecurityIdentifier RemoteDesktopUsersSid = new("S-1-5-32-555");
    private static readonly SecurityIdentifier AdministratorsSid = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// Guards both cache fields below. A refresh swaps in a new dictionary and never changes arrays
    /// already handed out, so callers can keep iterating a returned array.
    /// </summary>
    private static readonly object GroupMembersCacheLock = new();
    /// <summary>
    /// Keyed by the bare group name from TryGetLocalGroupName, without its domain prefix, and
    /// compared case-insensitively.
    /// </summary>
    private static Dictionary<string, LocalGroupMemberEntry[]> _groupMembersCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MinValue makes the first read trigger a load.
    /// </summary>
    private static DateTime _groupMembersCacheExpiresUtc = DateTime.MinValue;

    private const int NetErrorSuccess = 0;
    /// <summary>
    /// NetUserEnum returns this while more pages remain, and it keeps the paging loop going.
    /// </summary>
    private const int NetErrorMoreData = 234;
    private const int NetErrorUserNotFound = 2221;
    private const int FilterNormalAccount = 2;
    private const int UserInfoLevel0 = 0;
    private const int UserInfoLevel1 = 1;
    private const int LocalGroupMembersInfoLevel2 = 2;
    /// <summary>
    /// Bit tested in USER_INFO_1.Flags by TryIsUserDisabled.
    /// </summary>
    private const uint UfAccountDisable = 0x0002;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USER_INFO_0
    {
        public nint Name;
    }

    /// <summary>
    /// Field order and widths must match the native layout: only Flags is read, but its offset
    /// depends on every field before it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct USER_INFO_1
    {
        public nint Name;
        public nint Password;
        public uint PasswordAge;
        public uint Priv;
        public nint HomeDir;
        public nint Comment;
        public uint Flags;
        public nint ScriptPath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LOCALGROUP_MEMBERS_INFO_2
    {
        public nint Sid;
        public int SidUsage;
        public nint DomainAndName;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(
        string? serverName,
        int level,
        int filter,
        out nint bufPtr,
        int prefMaxLen,
        out int entriesRead,
        out int totalEntries,
        ref int resumeHandle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(
        string? serverName,
        string userName,
        int level,
        out nint bufPtr);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(
        string? serverName,
        string groupName,
        int level,
        out nint bufPtr,
        int prefMaxLen,
        out int entriesRead,
        out int totalEntries,
        nint reserved);

    /// <summary>
    /// Each buffer from the three calls above is released here inside a finally block, after its
    /// strings and SIDs have been copied into managed objects.
    /// </summary>
    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    /// <summary>User accounts may appear in the RDP catalog (not groups or well-known system SIDs).</summary>
    internal static bool IsEligibleRdpCatalogMember(SidNameUse sidUsage) =>
        sidUsage == SidNameUse.User;

    /// <summary>
    /// Pages through NetUserEnum, carrying resumeHandle between calls. An error status other than
    /// more-data ends the loop early and returns the names gathered so far. Names are trimmed,
    /// blanks are dropped, names that differ only in case are merged, and the result is sorted.
    /// </summary>
    internal static IReadOnlyList<string> EnumerateLocalUserNames()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var resumeHandle = 0;
        int status;
        do
        {
            // The -1 preferred length asks the API to allocate however much it needs for each
            // page.
            status = NetUserEnum(
                null,
                UserInfoLevel0,
                FilterNormalAccount,
                out var buf,
                -1,
                out var entriesRead,
                out _,
                ref resumeHandle);
            if (status != NetErrorSuccess && status != NetErrorMoreData)
            {
                break;
            }

            if (buf != IntPtr.Zero)
            {
                try
                {
                    var itemSize = Marshal.SizeOf<USER_INFO_0>();
                    for (var i = 0; i < entriesRead; i++)
                    {
                        // Entries lie back to back at a stride of itemSize, so entry 2 starts at
                        // buf + 2 × itemSize.
                        var entry = Marshal.PtrToStructure<USER_INFO_0>(IntPtr.Add(buf, i * itemSize));
                        var name = Marshal.PtrToStringUni(entry.Name)?.Trim();
                        if (!string.IsNullOrWhiteSpace(name))
                        {
                            names.Add(name);
                        }
                    }
                }
                finally
                {
                    NetApiBufferFree(buf);
                }
            }
        }
        while (status == NetErrorMoreData);

        return names.OrderBy(static x => x, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// Blank input and any translation error both return false with a null sid. Unlike
    /// TryResolveAccountSid, it does not separate not-found from other failures.
    /// </summary>
    internal static bool TryResolveLocalUserSid(string userName, out SecurityIdentifier? sid)
    {
        sid = null;
        var trimmed = (userName ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return false;
        }
        try
        {
            sid = (SecurityIdentifier)new NTAccount(trimmed).Translate(typeof(SecurityIdentifier));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a Windows account name (same forms as the RDP username box) to a SID.
    /// Returns <see cref="AccountSidResolveStatus.NotFound"/> when the account does not exist,
    /// distinct from transient lookup failures that should not reject connections.
    /// </summary>
    internal static AccountSidResolveStatus TryResolveAccountSid(
        AgentRdpUserNameParser.ParsedRdpUser parsed,
        out SecurityIdentifier? sid)
    {
        sid = null;
        try
        {
            // With a domain, the account is resolved as that domain plus the user. Without one,
            // the bare name goes through the system's default lookup.
            var account = parsed.HasDomain
                ? new NTAccount(parsed.Domain, parsed.UserName)
                : new NTAccount(parsed.UserName);
            sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));
            return AccountSidResolveStatus.Success;
        }
        catch (IdentityNotMappedException)
        {
            return AccountSidResolveStatus.NotFound;
        }
        catch
        {
            return AccountSidResolveStatus.Failed;
        }
    }

    /// <summary>
    /// Returns true only when the flags were actually read. A false result means the state is
    /// unknown, and disabled stays false, so callers must check the return value before trusting
    /// disabled.
    /// </summary>
    internal static bool TryIsUserDisabled(string accountLookupName, out bool disabled)
    {
        disabled = false;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var status = NetUserGetInfo(null, accountLookupName, UserInfoLevel1, out var buf);
        // A missing user gives the same false result as any other error.
        if (status == NetErrorUserNotFound)
        {
            return false;
        }

        if (status != NetErrorSuccess || buf == IntPtr.Zero)
        {
            return false;
        }

        try
        {
            var info = Marshal.PtrToStructure<USER_INFO_1>(buf);
            // For example, Flags 0x0203 masked with 0x0002 gives nonzero, so disabled; 0x0201
            // gives zero, so enabled.
            disabled = (info.Flags & UfAccountDisable) != 0;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            NetApiBufferFree(buf);
        }
    }

    /// <summary>
    /// Lists only the user-type members of Remote Desktop Users; Administrators is not included.
    /// Entries are deduplicated by SID and sorted by name.
    /// </summary>
    internal static IReadOnlyList<RdpEligibleAccount> EnumerateRdpEligibleAccounts()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<RdpEligibleAccount>();
        }

        var byName = new Dictionary<string, RdpEligibleAccount>(StringComparer.OrdinalIgnoreCase);
        foreach (var member in GetLocalGroupMembers(RemoteDesktopUsersSid))
        {
            if (!IsEligibleRdpCatalogMember(member.SidUsage))
            {
                continue;
            }
            // Keyed by SID string, so if the same SID appears twice, the later entry's name wins.
            byName[member.Sid.Value] = new RdpEligibleAccount(member.AccountName, member.Sid);
        }

        return byName.Values
            .OrderBy(static x => x.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Compares the SID only against each group's listed members, so an account that belongs
    /// through a nested group is not matched. Both checks read the same cache, so at most one
    /// reload happens.
    /// </summary>
    internal static bool IsUserAllowedRemoteDesktop(SecurityIdentifier userSid)
    {
        return IsSidMemberOfLocalGroup(userSid, RemoteDesktopUsersSid)
            || IsSidMemberOfLocalGroup(userSid, AdministratorsSid);
    }

    internal static bool TryIsAccountDisabled(AgentRdpUserNameParser.ParsedRdpUser parsed, out bool disabled)
    {
        disabled = false;
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // The account lookup is local only, so accounts qualified with another domain cannot be checked here.
        if (parsed.HasDomain && !parsed.IsLocalAccountForMachine(Environment.MachineName))
        {
            return false;
        }

        // Only the bare user name is passed on; the domain part is dropped.
        return TryIsUserDisabled(parsed.UserName, out disabled);
    }

    /// <summary>
    /// Empties the cache and resets the expiry so the next read reloads it.
    /// </summary>
    internal static void ClearGroupMembersCacheForTests()
    {
        lock (GroupMembersCacheLock)
        {
            _groupMembersCache = new Dictionary<string, LocalGroupMemberEntry[]>(StringComparer.OrdinalIgnoreCase);
            _groupMembersCacheExpiresUtc = DateTime.MinValue;
        }
    }

    private static IReadOnlyList<LocalGroupMemberEntry> GetLocalGroupMembers(SecurityIdentifier groupSid)
    {
        // If the group SID cannot be turned into a name, the result is empty, and membership
        // checks for that group return false.
        if (!TryGetLocalGroupName(groupSid, out var groupName))
        {
            return Array.Empty<LocalGroupMemberEntry>();
        }

        // The refresh and the read take the lock separately; another thread may refresh in
        // between, which only swaps in a newer dictionary.
        EnsureGroupMembersCacheFresh();

        lock (GroupMembersCacheLock)
        {
            return _groupMembersCache.TryGetValue(groupName, out var members)
                ? members
                : Array.Empty<LocalGroupMemberEntry>();
        }
    }

    private static void EnsureGroupMembersCacheFresh()
    {
        lock (GroupMembersCacheLock)
        {
            // Data loaded at time T is reused by every read until T + 30 s.
            if (DateTime.UtcNow < _groupMembersCacheExpiresUtc)
            {
                return;
            }

            // A group whose name cannot be resolved is left out and reads as empty until the next
            // reload.
            _groupMembersCache = new Dictionary<string, LocalGroupMemberEntry[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var groupSid in new[] { RemoteDesktopUsersSid, AdministratorsSid })
            {
                if (!TryGetLocalGroupName(groupSid, out var groupName))
                {
                    continue;
                }

                // The netapi calls run under the lock, so concurrent readers wait for the reload
                // to finish.
                _groupMembersCache[groupName] = LoadLocalGroupMembers(groupName);
            }

            // The expiry is set after loading, so time spent loading does not shorten the TTL.
            _groupMembersCacheExpiresUtc = DateTime.UtcNow.Add(GroupMembersCacheTtl);
        }
    }

    /// <summary>
    /// Makes one call with no resume handle. Any status other than success, including more-data,
    /// yields an empty array.
    /// </summary>
    private static LocalGroupMemberEntry[] LoadLocalGroupMembers(string groupName)
    {
        var status = NetLocalGroupGetMembers(
            null,
            groupName,
            LocalGroupMembersInfoLevel2,
            out var buf,
            -1,
            out var entriesRead,
            out _,
            IntPtr.Zero);
        if (status != NetErrorSuccess || buf == IntPtr.Zero)
        {
            return Array.Empty<LocalGroupMemberEntry>();
        }

        try
        {
            var members = new List<LocalGroupMemberEntry>(entriesRead);
            var itemSize = Marshal.SizeOf<LOCALGROUP_MEMBERS_INFO_2>();
            for (var i = 0; i < entriesRead; i++)
            {
                var entry = Marshal.PtrToStructure<LOCALGROUP_MEMBERS_INFO_2>(IntPtr.Add(buf, i * itemSize));
                if (entry.Sid == IntPtr.Zero)
                {
                    continue;
                }

                // The SID is built from the native pointer while the buffer is still allocated.
                var memberSid = new SecurityIdentifier(entry.Sid);
                // Values outside the enum map to Unknown, so they are never counted as User.
                var sidUsage = Enum.IsDefined(typeof(SidNameUse), entry.SidUsage)
                    ? (SidNameUse)entry.SidUsage
                    : SidNameUse.Unknown;
                var displayName = Marshal.PtrToStringUni(entry.DomainAndName)?.Trim() ?? "";
                // When the native name is empty, the canonical name lookup is tried as a fallback.
                if (displayName.Length == 0
                    && !AgentWindowsAccountNames.TryGetCanonicalName(memberSid, out displayName))
                {
                    // Orphaned SID (e.g. deleted domain account) — skip.
                    continue;
                }
                // Covers a fallback that succeeds but still returns an empty name.
                if (displayName.Length == 0)
                {
                    continue;
                }

                members.Add(new LocalGroupMemberEntry(memberSid, displayName, sidUsage));
            }

            return members.ToArray();
        }
        finally
        {
            NetApiBufferFree(buf);
        }
    }

    private static bool IsSidMemberOfLocalGroup(SecurityIdentifier userSid, SecurityIdentifier groupSid)
    {
        foreach (var member in GetLocalGroupMembers(groupSid))
        {
            if (member.Sid.Equals(userSid))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Strips the domain prefix from the translated name; for example, "BUILTIN\Administrators"
    /// becomes "Administrators". Any translation error returns false.
    /// </summary>
    private static bool TryGetLocalGroupName(SecurityIdentifier groupSid, out string groupName)
    {
        groupName = "";
        try
        {
            var ntAccount = (NTAccount)groupSid.Translate(typeof(NTAccount));
            var accountName = ntAccount.Value;
            var slashIndex = accountName.IndexOf('\\');
            groupName = slashIndex >= 0 ? accountName[(slashIndex + 1)..] : accountName;
            return groupName.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Numbering follows native SID_NAME_USE, because LoadLocalGroupMembers casts the raw integer
    /// directly to this enum.
    /// </summary>
    internal enum SidNameUse
    {
        User = 1,
        Group = 2,
        Domain = 3,
        Alias = 4,
        WellKnownGroup = 5,
        DeletedAccount = 6,
        Invalid = 7,
        Unknown = 8,
        Computer = 9
    }

    internal sealed record LocalGroupMemberEntry(SecurityIdentifier Sid, string AccountName, SidNameUse SidUsage);

    internal sealed record RdpEligibleAccount(string AccountName, SecurityIdentifier Sid);
}
