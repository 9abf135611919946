/*
 * Reads and writes an install result as indented JSON, by default at data/update-result.json under
 * the application directory; reads never throw, and writes create the parent folder first.
 */
using System.Text.Json;

namespace ZenroTec.Update;

/// <summary>Семантика совпадает с моделью Viewer: только файл рядом с корнем приложения.</summary>
public static class UpdateResultStore
{
    public static string GetDefaultResultPath(string applicationDirectory)
        => Path.Combine(applicationDirectory, "data", "update-result.json");

    /// <summary>
    /// A missing file, an unreadable file, bad JSON and the literal JSON null all give null, so
    /// callers cannot tell these cases apart.
    /// </summary>
    public static UpdateInstallResult? TryRead(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var text = File.ReadAllText(path);
            return JsonSerializer.Deserialize<UpdateInstallResult>(text);
        }
        catch
        {
            return null;
        }
    }

    public static void Write(string path, UpdateInstallResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(path, json);
    }
}
