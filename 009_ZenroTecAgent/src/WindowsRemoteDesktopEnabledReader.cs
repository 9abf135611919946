/*
 * Reports whether Remote Desktop accepts connections by reading the fDenyTSConnections flag. A 0
 * maps to true and a 1 to false; any other value, a missing key, a read error or a non-Windows
 * system gives null.
 */
using Microsoft.Win32;

namespace ZenroTec.Agent;

/// <summary>
/// Разрешены ли входящие подключения удалённого рабочего стола (fDenyTSConnections); null — неизвестно.
/// </summary>
internal static class WindowsRemoteDesktopEnabledReader
{
    private const string SubKey = "SYSTEM\\CurrentControlSet\\Control\\Terminal Server";

    private const string ValueName = "fDenyTSConnections";

    internal static bool? TryGetRemoteDesktopAcceptConnectionsEnabled()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SubKey, false);

            if (key is null)
            {
                return null;
            }

            return MapDenyFlag(key.GetValue(ValueName));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The deny flag is inverted into "enabled". For example, the string "1" parses to 1 and yields
    /// false, while the int 2, a negative long or a non-numeric string all yield null.
    /// </summary>
    private static bool? MapDenyFlag(object? value)
    {
        int? flag = value switch
        {
            int intValue => intValue,
            long longValue when longValue >= 0 && longValue <= int.MaxValue => (int)longValue,
            string text when int.TryParse(text.Trim(), out var parsed) => parsed,
            _ => null,
        };

        return flag switch
        {
            0 => true,
            1 => false,
            _ => null,
        };
    }
}
