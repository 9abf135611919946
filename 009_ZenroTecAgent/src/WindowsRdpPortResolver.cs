/*
 * Returns the RDP listener port from the RDP-Tcp settings under HKLM. It falls back to 3389 on
 * non-Windows systems, when the key is absent, when reading throws, or when the value is not a
 * port from 1 to 65535.
 */
using Microsoft.Win32;

namespace ZenroTec.Agent;

/// <summary>
/// Порт RDP из настроек Terminal Server; 3389, если прочитать не удалось.
/// </summary>
internal static class WindowsRdpPortResolver
{
    private const string SubKey = "SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp";

    private const string ValueName = "PortNumber";

    private const int DefaultRdpPort = 3389;

    internal static int GetPortOrDefault()
    {
        if (!OperatingSystem.IsWindows())
        {
            return DefaultRdpPort;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(SubKey, false);

            if (key is null)
            {
                return DefaultRdpPort;
            }

            return TryParsePort(key.GetValue(ValueName), out var port) ? port : DefaultRdpPort;
        }
        catch
        {
            return DefaultRdpPort;
        }
    }

    /// <summary>
    /// Accepts int, long or string values. For example, " 3390 " parses to 3390; 0, 70000 or "abc"
    /// yield false, so the caller uses 3389.
    /// </summary>
    private static bool TryParsePort(object? value, out int port)
    {
        switch (value)
        {
            case int intValue when IsValidPort(intValue):
                port = intValue;
                return true;
            // The range is checked while the value is still a long, before the cast, so a large
            // value cannot wrap into a valid-looking int.
            case long longValue when longValue > 0 && longValue < 65536:
                port = (int)longValue;
                return true;
            case string text when int.TryParse(text.Trim(), out var parsed) && IsValidPort(parsed):
                port = parsed;
                return true;
            default:
                port = 0;
                return false;
        }
    }

    private static bool IsValidPort(int port)
    {
        return port > 0 && port < 65536;
    }
}
