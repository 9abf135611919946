using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZenroTec.Agent;

public sealed class LinuxPlatformServices : IAgentPlatformServices, IAgentPathLayout
{
    public static readonly LinuxPlatformServices Instance = new();

    public LinuxPlatformServices()
    {
    }

    public string GetAgentId()
    {
        if (!File.Exists("/etc/machine-id"))
        {
            throw new InvalidOperationException("Linux machine-id file is missing: /etc/machine-id");
        }

        // Trimmed and lower-cased, so a trailing newline or upper-case hex doesn't change the id.
        // A missing or blank file throws instead of returning a fallback.
        var value = File.ReadAllText("/etc/machine-id").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("Linux machine-id file is empty: /etc/machine-id");
        }

        return value;
    }

    public string GetRdpHost(AgentOptions options)
    {
        return string.IsNullOrWhiteSpace(options.RdpHost)
            ? "127.0.0.1"
            : options.RdpHost.Trim();
    }

    public int GetRdpPort(AgentOptions options)
    {
        // Values of 0 or below and 65536 or above fall back to 3389. For example, 0 becomes 3389
        // and 3390 stays 3390.
        return options.RdpPort is <= 0 or >= 65536
            ? 3389
            : options.RdpPort;
    }

    public bool? GetRemoteDesktopEnabled(AgentOptions options)
    {
        return GetPassiveRdpListenerStatus(
            GetRdpHost(options),
            GetRdpPort(options),
            () => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners());
    }

    /// <summary>
    /// Returns true or false only for a loopback target. It returns null when the answer can't be
    /// judged: a bad port, a non-loopback or unparsable host, an IPv6 wildcard that hides IPv4
    /// binding, or a failed listener lookup.
    /// </summary>
    internal static bool? GetPassiveRdpListenerStatus(
        string host,
        int port,
        Func<IPEndPoint[]> getListeners)
    {
        if (port is <= 0 or > 65535)
        {
            return null;
        }

        var isLocalhost = string.Equals(host?.Trim(), "localhost", StringComparison.OrdinalIgnoreCase);
        IPAddress? targetAddress = null;
        if (!isLocalhost
            && (!IPAddress.TryParse(host?.Trim(), out targetAddress)
                || ((targetAddress.AddressFamily != AddressFamily.InterNetwork || !IPAddress.IsLoopback(targetAddress))
                    && !targetAddress.Equals(IPAddress.IPv6Loopback))))
        {
            return null;
        }

        try
        {
            var listeners = getListeners()
                .Where(endpoint => endpoint.Port == port)
                .ToArray();
            if (isLocalhost)
            {
                // For localhost, either loopback family counts, including a wildcard listener of
                // that family.
                return listeners.Any(endpoint => MatchesListener(endpoint.Address, IPAddress.Loopback))
                    || listeners.Any(endpoint => MatchesListener(endpoint.Address, IPAddress.IPv6Loopback));
            }

            if (targetAddress!.AddressFamily == AddressFamily.InterNetwork
                && listeners.Any(endpoint => MatchesListener(endpoint.Address, targetAddress)))
            {
                return true;
            }

            // An IPv4 target with only an IPv6 wildcard listener on the port is ambiguous, since
            // such a socket may or may not accept IPv4. Null is returned here rather than false.
            if (targetAddress.AddressFamily == AddressFamily.InterNetwork
                && listeners.Any(endpoint => endpoint.Address.Equals(IPAddress.IPv6Any)))
            {
                return null;
            }

            // Reached for ::1, where it can match. For IPv4 with no match and no IPv6 wildcard, it
            // yields false.
            return listeners.Any(endpoint => MatchesListener(endpoint.Address, targetAddress));
        }
        catch
        {
            return null;
        }
    }

    private static bool MatchesListener(IPAddress listener, IPAddress target)
    {
        return listener.Equals(target)
            || (listener.AddressFamily == target.AddressFamily
                && (listener.Equals(IPAddress.Any) || listener.Equals(IPAddress.IPv6Any)));
    }

    public long? GetTotalPhysicalMemoryBytes()
    {
        try
        {
            if (File.Exists("/proc/meminfo"))
            {
                foreach (var line in File.ReadLines("/proc/meminfo"))
                {
                    if (!line.StartsWith("MemTotal:", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // MemTotal is given in kB, so "MemTotal: 16318480 kB" splits to parts[1] =
                    // 16318480 and gives 16710123520 bytes.
                    var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && long.TryParse(parts[1], out var kb))
                    {
                        return kb * 1024L;
                    }
                }
            }
        }
        catch
        {
        }

        try
        {
            // Fallback when there is no parsable MemTotal line or the file can't be read. This
            // reports memory available to the GC, not necessarily installed RAM.
            return GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        }
        catch
        {
            return null;
        }
    }

    public string GetOptionsPath()
    {
        return LinuxPathLayout.GetOptionsPath();
    }

    public string GetConnectionRegistryPath()
    {
        return LinuxPathLayout.GetConnectionRegistryPath();
    }

    public string GetStateRoot()
    {
        return LinuxPathLayout.StateRoot;
    }

    public string GetViewerTokenPath()
    {
        return LinuxPathLayout.GetViewerTokenPath();
    }
}
