/*
 * Reads the Windows MachineGuid value from HKLM without write access. It throws
 * InvalidOperationException when the key is missing or the value is not a non-blank string.
 */
using Microsoft.Win32;

namespace ZenroTec.Agent;

/// <summary>
/// Идентификатор машины Windows из реестра (MachineGuid).
/// </summary>
public static class WindowsMachineId
{
    private const string SubKey = "SOFTWARE\\Microsoft\\Cryptography";

    private const string ValueName = "MachineGuid";

    public static string GetMachineGuid()
    {
        using var key = Registry.LocalMachine.OpenSubKey(SubKey, false)
            ?? throw new InvalidOperationException("Не найден раздел реестра HKLM\\SOFTWARE\\Microsoft\\Cryptography.");

        var value = key.GetValue(ValueName) as string;

        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("В реестре нет значения MachineGuid (MachineGuid).");
        }

        // Trimming and lower-casing give the same string for the same machine regardless of
        // surrounding spaces or letter case.
        return value.Trim().ToLowerInvariant();
    }
}
