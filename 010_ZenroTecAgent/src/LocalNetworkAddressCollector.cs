/*
 * Lists the machine's IPv4 addresses as strings, taking them only from interfaces that are up and
 * are neither loopback nor tunnel. The result is de-duplicated and sorted case-insensitively. When
 * a logger is given, a summary of the interfaces and addresses is logged.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent;

/// <summary>
/// Collects local IPv4 addresses.
/// Best-effort: failures return an empty array and surface diagnostics in logs.
/// </summary>
internal static class LocalNetworkAddressCollector
{
    public static string[] CollectLanAddresses(ILogger? logger = null)
    {
        try
        {
            var nics = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic =>
                    nic.OperationalStatus == OperationalStatus.Up &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                    nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
                .ToArray();

            var allAddresses = nics.SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Select(ua => ua.Address)
                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                .Select(ip => ip.ToString())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var nicSummary = nics
                .Select(nic => $"{nic.Name}({nic.NetworkInterfaceType})")
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            logger?.LogInformation(
                "LAN address collection finished: interfaces={InterfaceCount}, ipv4Addresses={AddressCount}, interfacesList=[{Interfaces}], addresses=[{Addresses}]",
                nicSummary.Length,
                allAddresses.Length,
                string.Join(", ", nicSummary),
                string.Join(", ", allAddresses));

            // An empty result here comes from the filters rather than from an exception, and the
            // warning names those filters to help diagnosis.
            if (allAddresses.Length == 0)
            {
                logger?.LogWarning(
                    "LAN address collection produced no IPv4 addresses. Filters: OperationalStatus=Up, exclude Loopback/Tunnel, IPv4 only.");
            }

            return allAddresses;
        }
        catch (Exception ex)
        {
            // Any exception, such as one thrown while enumerating interfaces, yields an empty
            // array instead of propagating to the caller.
            logger?.LogWarning(
                ex,
                "LAN address collection failed. Returning empty address list.");
            return [];
        }
    }
}
