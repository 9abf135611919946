using System.Security.Cryptography;
using System.Text;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.FileHelper;

/// <summary>
/// The file-manager commands that answer at once (roots, quick access, listing, text editor,
/// create, rename, delete), with the viewer's error codes (FileManagerViewModel.RemoteErrorMessages).
/// </summary>
internal sealed class FileCommandService
{
    /// <summary>The built-in editor's limit, as the viewer tells the user (1 MB).</summary>
    internal const long MaxTextFileBytes = 1024 * 1024;

    public RemoteFileCommandResultPayload Execute(RemoteFileCommandPayload command)
    {
        return (command.Command?.Trim().ToLowerInvariant()) switch
        {
            RemoteFileCommandNames.ListRoots => ListRoots(),
            RemoteFileCommandNames.ListQuickAccess => ListQuickAccess(),
            RemoteFileCommandNames.ListDirectory => ListDirectory(FilePaths.Normalize(command.Path)),
            RemoteFileCommandNames.ReadTextFile => ReadText(FilePaths.Normalize(command.Path)),
            RemoteFileCommandNames.WriteTextFile => WriteText(FilePaths.Normalize(command.Path), command),
            RemoteFileCommandNames.CreateDirectory => CreateDirectory(FilePaths.Normalize(command.Path)),
            RemoteFileCommandNames.RenamePath => Rename(FilePaths.Normalize(command.Path), FilePaths.Normalize(command.TargetPath)),
            RemoteFileCommandNames.DeletePath => Delete(FilePaths.Normalize(command.Path), command.Recursive),
            _ => Fail("unknown_file_command")
        };
    }

    private static RemoteFileCommandResultPayload ListRoots()
    {
        var roots = DriveInfo.GetDrives()
            .Where(drive => !OperatingSystem.IsLinux() || drive.Name == "/")
            .Select(drive =>
            {
                var ready = drive.IsReady;
                var label = ready && OperatingSystem.IsWindows() && !string.IsNullOrWhiteSpace(drive.VolumeLabel) ? $"{drive.VolumeLabel} ({drive.Name.TrimEnd('\\')})" : drive.Name;
                return new RemoteFileEntryPayload
                {
                    Name = drive.Name,
                    FullPath = drive.Name,
                    ParentPath = "",
                    IsDirectory = true,
                    IsDrive = true,
                    IsReady = ready,
                    Size = ready ? drive.TotalSize : 0,
                    DisplayText = label
                };
            })
            .ToArray();
        return new RemoteFileCommandResultPayload { Ok = true, Entries = roots, Message = roots.Length == 0 ? "Локальные диски не найдены." : "" };
    }

    private static RemoteFileCommandResultPayload ListQuickAccess()
    {
        var folders = new[]
            {
                Environment.SpecialFolder.UserProfile,
                Environment.SpecialFolder.Desktop,
                Environment.SpecialFolder.MyDocuments,
                Environment.SpecialFolder.MyPictures
            }
            .Select(Environment.GetFolderPath)
            .Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"))
            .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
            .Distinct(FilePaths.Comparer)
            .Select(path => Entry(new DirectoryInfo(path)))
            .ToArray();
        return new RemoteFileCommandResultPayload { Ok = true, Entries = folders };
    }

    private static RemoteFileCommandResultPayload ListDirectory(string path)
    {
        var directory = new DirectoryInfo(path);
        if (!directory.Exists)
            return Fail(File.Exists(path) ? "invalid_path" : "directory_not_found");
        var entries = directory.EnumerateFileSystemInfos()
            .OrderByDescending(info => info is DirectoryInfo)
            .ThenBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
            .Select(Entry)
            .ToArray();
        return new RemoteFileCommandResultPayload
        {
            Ok = true,
            CurrentPath = directory.FullName,
            ParentPath = directory.Parent?.FullName ?? directory.FullName,
            Entries = entries
        };
    }

    private static RemoteFileCommandResultPayload ReadText(string path)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
            return Fail("file_not_found");
        if (file.Length > MaxTextFileBytes)
            return Fail("text_file_too_large");
        var bytes = File.ReadAllBytes(path);
        var bom = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble);
        return new RemoteFileCommandResultPayload
        {
            Ok = true,
            CurrentPath = file.FullName,
            ParentPath = file.DirectoryName ?? "",
            FileName = file.Name,
            FileSize = file.Length,
            TextContent = Encoding.UTF8.GetString(bom ? bytes[3..] : bytes),
            TextEncoding = bom ? "utf-8-bom" : "utf-8",
            RevisionToken = RevisionToken(bytes)
        };
    }

    private static RemoteFileCommandResultPayload WriteText(string path, RemoteFileCommandPayload command)
    {
        var file = new FileInfo(path);
        if (file.Exists && !string.IsNullOrWhiteSpace(command.ExpectedRevisionToken)
            && !string.Equals(RevisionToken(File.ReadAllBytes(path)), command.ExpectedRevisionToken, StringComparison.Ordinal))
        {
            return Fail("revision_conflict");
        }

        var text = Encoding.UTF8.GetBytes(command.TextContent ?? "");
        if (text.Length > MaxTextFileBytes)
            return Fail("text_file_too_large");
        var bom = string.Equals(command.TextEncoding, "utf-8-bom", StringComparison.OrdinalIgnoreCase);
        var bytes = bom ? [.. Encoding.UTF8.Preamble, .. text] : text;
        File.WriteAllBytes(path, bytes);
        file.Refresh();
        return new RemoteFileCommandResultPayload
        {
            Ok = true,
            CurrentPath = file.FullName,
            FileName = file.Name,
            FileSize = file.Length,
            TextEncoding = bom ? "utf-8-bom" : "utf-8",
            RevisionToken = RevisionToken(bytes)
        };
    }

    private static RemoteFileCommandResultPayload CreateDirectory(string path)
    {
        if (Directory.Exists(path) || File.Exists(path))
            return Fail("target_already_exists");
        Directory.CreateDirectory(path);
        return new RemoteFileCommandResultPayload { Ok = true, CurrentPath = path };
    }

    private static RemoteFileCommandResultPayload Rename(string path, string target)
    {
        if (Directory.Exists(target) || File.Exists(target))
            return Fail("target_already_exists");
        if (Directory.Exists(path))
            Directory.Move(path, target);
        else if (File.Exists(path))
            File.Move(path, target);
        else
            return Fail("path_not_found");
        return new RemoteFileCommandResultPayload { Ok = true, CurrentPath = target };
    }

    private static RemoteFileCommandResultPayload Delete(string path, bool recursive)
    {
        if (Directory.Exists(path))
        {
            if (!recursive && Directory.EnumerateFileSystemEntries(path).Any())
                return Fail("recursive_delete_required");
            Directory.Delete(path, recursive);
        }
        else if (File.Exists(path))
        {
            File.Delete(path);
        }
        else
        {
            return Fail("path_not_found");
        }

        return new RemoteFileCommandResultPayload { Ok = true, CurrentPath = path };
    }

    private static RemoteFileEntryPayload Entry(FileSystemInfo info) => new()
    {
        Name = info.Name,
        FullPath = info.FullName,
        ParentPath = Path.GetDirectoryName(info.FullName.TrimEnd(Path.DirectorySeparatorChar)) ?? "",
        IsDirectory = info is DirectoryInfo,
        IsReady = true,
        Size = info is FileInfo file ? file.Length : 0,
        LastWriteUtc = info.LastWriteTimeUtc,
        DisplayText = info.Name
    };

    /// <summary>The content's hash: a save is refused when the file no longer has the content the editor opened.</summary>
    private static string RevisionToken(byte[] content) => Convert.ToHexString(SHA256.HashData(content));

    internal static RemoteFileCommandResultPayload Fail(string code) => new() { Ok = false, Message = code };
}

/// <summary>Paths as the viewer sends them.</summary>
internal static class FilePaths
{
    public static StringComparer Comparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// A Windows viewer joins remote paths with its own separator ("/home/u\\a.txt"), so a Linux
    /// agent takes backslashes as separators. Relative paths are refused.
    /// </summary>
    public static string Normalize(string? path)
    {
        var value = (path ?? "").Trim();
        if (!OperatingSystem.IsWindows())
            value = value.Replace('\\', '/');
        if (value.Length == 0)
            throw new FileCommandException("invalid_path");
        if (!Path.IsPathFullyQualified(value))
            throw new FileCommandException("absolute_path_required");
        return Path.GetFullPath(value);
    }
}

/// <summary>A command refused with one of the viewer's error codes.</summary>
internal sealed class FileCommandException(string code) : Exception(code);

internal static class FileErrors
{
    public static bool TryMap(Exception ex, out string code)
    {
        code = ex switch
        {
            FileCommandException => ex.Message,
            UnauthorizedAccessException => "path_access_denied",
            DirectoryNotFoundException => "path_not_found",
            FileNotFoundException => "file_not_found",
            PathTooLongException => "invalid_path",
            ArgumentException => "invalid_path",
            IOException => ex.Message,
            _ => ""
        };
        return code.Length > 0;
    }
}
