/*
 * Asks Windows through netapi32 whether this machine is joined to a domain and, if so, what its
 * NetBIOS domain name is. A workgroup or unjoined machine, a non-Windows platform or any failed
 * call counts as not joined.
 */
using System.Runtime.InteropServices;

namespace ZenroTec.Agent;

internal static class AgentWindowsDomainInfo
{
    private const int NetErrorSuccess = 0;

    /// <summary>
    /// On success the API allocates the name buffer itself, and it must be released with
    /// NetApiBufferFree.
    /// </summary>
    [DllImport("netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(
        string? serverName,
        out nint domain,
        out NetJoinStatus status);

    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    private enum NetJoinStatus
    {
        NetSetupUnknownStatus = 0,
        NetSetupUnjoined = 1,
        NetSetupWorkgroupName = 2,
        NetSetupDomainName = 3
    }

    internal static bool IsDomainJoined()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        return TryGetDomainNetBiosName(out _);
    }

    internal static bool TryGetDomainNetBiosName(out string domainNetBiosName)
    {
        domainNetBiosName = "";
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        nint buffer = nint.Zero;
        try
        {
            int result = NetGetJoinInformation(null, out buffer, out NetJoinStatus status);
            if (result != NetErrorSuccess || buffer == nint.Zero)
            {
                return false;
            }

            // Workgroup membership also fills the buffer with a name, so only the domain status is
            // accepted.
            if (status != NetJoinStatus.NetSetupDomainName)
            {
                return false;
            }

            domainNetBiosName = Marshal.PtrToStringUni(buffer)?.Trim() ?? "";
            return domainNetBiosName.Length > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            // Runs on every path, so the buffer is released even when the status is not a domain
            // or reading the string throws.
            if (buffer != nint.Zero)
            {
                _ = NetApiBufferFree(buffer);
            }
        }
    }
}
