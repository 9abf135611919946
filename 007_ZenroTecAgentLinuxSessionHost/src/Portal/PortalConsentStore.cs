/*
 * Stores one restore token for this user in an owner-only file under the XDG state directory. Take
 * consumes the token by renaming it away and then deleting it, so a stored token is returned at
 * most once. Save writes a temporary file and renames it into place, or deletes the token when the
 * new value is invalid.
 */
using System.Text;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

// Restore tokens are secrets. Store only opaque portal data here.
internal sealed class PortalConsentStore : IPortalConsentStore
{
    private const UnixFileMode PrivateFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;
    private const UnixFileMode PrivateDirectory = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
    private readonly string _directory;

    internal string TokenPath => Path.Combine(_directory, "remote-desktop.restore-token");

    internal PortalConsentStore(string? stateHome = null)
    {
        // An explicit argument wins; an empty or relative XDG_STATE_HOME falls back to
        // ~/.local/state.
        stateHome ??= Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        if (string.IsNullOrEmpty(stateHome) || !Path.IsPathFullyQualified(stateHome))
            stateHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "state");
        _directory = Path.Combine(stateHome, "zenrotec-agent");
    }

    /// <summary>
    /// Requires non-blank text of at most 4096 characters with no control characters; a
    /// 5000-character token fails.
    /// </summary>
    internal static bool IsValid(string? token) => !string.IsNullOrWhiteSpace(token) && token.Length <= 4096 && !token.Any(char.IsControl);

    private void EnsureDirectory()
    {
        if (!OperatingSystem.IsLinux())
            throw new PlatformNotSupportedException("Portal credentials require Linux file permissions.");
        // A symlink used as the state directory would redirect writes and chmod.
        if (new DirectoryInfo(_directory).LinkTarget is not null)
            throw new IOException("Portal state directory must not be a symbolic link.");
        Directory.CreateDirectory(_directory, PrivateDirectory);
        // Set again because the mode given to CreateDirectory applies only when the directory is
        // new.
        File.SetUnixFileMode(_directory, PrivateDirectory);
    }

    public string? Take()
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        EnsureDirectory();
        var temp = TokenPath + "." + Guid.NewGuid().ToString("N");
        // The rename claims the token, so a second Take finds nothing, and a missing file returns
        // null.
        try { File.Move(TokenPath, temp); }
        catch (FileNotFoundException) { return null; }
        try
        {
            // A symlink, any mode other than owner read and write, or a file over 16 KiB returns
            // null, and the temp file is still deleted.
            if (new FileInfo(temp).LinkTarget is not null || File.GetUnixFileMode(temp) != PrivateFile || new FileInfo(temp).Length > 16 * 1024) return null;
            var token = File.ReadAllText(temp);
            return IsValid(token) ? token : null;
        }
        finally { File.Delete(temp); }
    }

    public void Save(string? token)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        EnsureDirectory();
        if (!IsValid(token))
        {
            // An invalid or null token clears the stored one.
            File.Delete(TokenPath);
            return;
        }
        var temp = TokenPath + "." + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew with owner-only mode means the file never exists with wider permissions.
            // The rename then makes the finished token appear in one step, and the finally deletes
            // the temp file only if the move did not happen.
            using (var stream = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None, UnixCreateMode = PrivateFile
            }))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                writer.Write(token);
            File.Move(temp, TokenPath, overwrite: true);
        }
        finally { File.Delete(temp); }
    }
}
