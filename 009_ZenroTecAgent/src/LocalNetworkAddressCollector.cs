/*
 * Gathers this machine's IPv4 unicast addresses from network interfaces that are up and are
 * neither loopback nor tunnel, and returns them deduplicated and sorted as strings. With a logger,
 * it records the interface list and the result, and warns when nothing was found or enumeration
 * failed. Any exception yields an empty array instead of propagating.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent;

internal static class LocalNetworkAddressCollector
{
    public static string[] CollectLanAddresses(ILogger? logger = null)
    {
        try
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                              nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToArray();
            var addresses = nics
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(ua => ua.Address)
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                .Select(ip => ip.ToString())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(ip => ip, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The interface names only feed the log message below.
            var interfaceNames = nics
                .Select(nic => $"{nic.Name}({nic.NetworkInterfaceType})")
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (logger is not null)
            {
                logger.LogInformation(
                    "LAN address collection finished: interfaces={InterfaceCount}, ipv4Addresses={AddressCount}, interfacesList=[{Interfaces}], addresses=[{Addresses}]",
                    interfaceNames.Length,
                    addresses.Length,
                    string.Join(", ", interfaceNames),
                    string.Join(", ", addresses));
            }

            if (addresses.Length == 0 && logger is not null)
            {
                logger.LogWarning("LAN address collection produced no IPv4 addresses. Filters: OperationalStatus=Up, exclude Loopback/Tunnel, IPv4 only.");
            }
            return addresses;
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                logger.LogWarning(ex, "LAN address collection failed. Returning empty address list.");
            }
            // A caller sees the same empty array for a failure as for a machine with no addresses;
            // only the warning log tells them apart.
            return [];
        }
    }
}
