/*
 * Builds the registry path as ZenroTec\agent-connections.dat under the machine-wide common
 * application data folder, and on every call copies a file of that name from the executable's data
 * folder to that path if nothing is there yet.
 */
using System;
using System.IO;

namespace ZenroTec.Agent;

public static class AgentConnectionRegistryStore
{
    private const string CompanyDirName = "ZenroTec";
    private const string RegistryFileName = "agent-connections.dat";

    public static string GetRegistryPath()
    {
        return GetDefaultWindowsRegistryPath();
    }

    public static string GetDefaultWindowsRegistryPath()
    {
        var common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var path = Path.Combine(Path.Combine(common, CompanyDirName), RegistryFileName);
        EnsureMigratedFromLegacyLocation(path);

        return path;
    }

    /// <summary>
    /// The copy never overwrites, and any error is ignored, so the path is returned even when the
    /// copy fails.
    /// </summary>
    private static void EnsureMigratedFromLegacyLocation(string targetPath)
    {
        try
        {
            if (File.Exists(targetPath))
                return;

            var legacyPath = Path.Combine(AppContext.BaseDirectory, "data", RegistryFileName);
            if (!File.Exists(legacyPath))
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
            File.Copy(legacyPath, targetPath, overwrite: false);
        }
        catch
        {
        }
    }
}
