/*
 * Builds the name of a session's file-helper endpoint from its relay session id and maps that name
 * to a socket file under a fixed directory. GrantUnixSocketToUser validates the name through the
 * same mapping and requires the socket to exist already. It then hands the socket to one user with
 * libc chown and restricts its mode to owner read and write.
 */
using System.Runtime.InteropServices;

namespace ZenroTec.Agent.FileHelper;

/// <summary>Deterministic per-session file-helper pipe names.</summary>
public static class FileHelperPipeNames
{
    [DllImport("libc", EntryPoint = "chown", SetLastError = true)]
    private static extern int Chown(string path, uint owner, uint group);

    public static string Build(string relaySessionId)
        => @"ZenroTec.Agent.FileHelper." + relaySessionId.Trim();

    public static string BuildUnixSocketPath(string pipeName)
    {
        // Only ASCII letters, digits, dot, dash and underscore are accepted, so a name cannot add
        // directory separators.
        if (string.IsNullOrWhiteSpace(pipeName)
            || pipeName.Length > 256
            || pipeName.Any(static character => !char.IsAsciiLetterOrDigit(character)
                && character != '.'
                && character != '-'
                && character != '_'))
        {
            throw new ArgumentException("Invalid file-helper pipe name.", nameof(pipeName));
        }

        const string socketDirectory = "/run/zenrotec-agent/file-helpers";
        string path = Path.Combine(socketDirectory, pipeName + ".sock");
        // This limit is stricter than the 256-character check. The directory, separator and
        // ".sock" take 38 characters, leaving 69 for the name. For example, the 26-character
        // prefix plus a 32-character id gives a 96-character path, which passes.
        if (path.Length > 107)
        {
            throw new ArgumentException("File-helper socket path is too long.", nameof(pipeName));
        }

        return path;
    }

    public static void GrantUnixSocketToUser(string pipeName, int userId)
    {
        // Nothing happens off Linux, or for user 0 or negative ids.
        if (!OperatingSystem.IsLinux() || userId <= 0)
        {
            return;
        }

        string endpoint = BuildUnixSocketPath(pipeName);
        // The socket is found by listing its directory. Any error while listing counts as absent
        // and raises the not-found error.
        if (!UnixSocketExists(endpoint))
        {
            throw new FileNotFoundException("File-helper socket was not created.", endpoint);
        }

        // The user id is used for both owner and group, and a nonzero return from chown means
        // failure.
        if (Chown(endpoint, (uint)userId, (uint)userId) != 0)
        {
            throw new IOException($"Unable to assign the file-helper socket to user {userId}.");
        }
        File.SetUnixFileMode(endpoint, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private static bool UnixSocketExists(string path)
    {
        try
        {
            string? directory = Path.GetDirectoryName(path);
            // Enumerated entries carry the directory prefix as given, so they match the combined
            // path exactly under ordinal comparison.
            return !string.IsNullOrWhiteSpace(directory)
                && Directory.EnumerateFileSystemEntries(directory).Any(entry =>
                    string.Equals(entry, path, StringComparison.Ordinal));
        }
        catch
        {
            return false;
        }
    }
}
