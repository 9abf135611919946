/*
 * Builds the endpoint names for one relay session, a capture name and a separate input name, each
 * with the trimmed session id appended to a fixed prefix. It turns a name into a Unix socket path
 * under a fixed run directory, and on Linux passes both of a session's names, with a user id, to
 * LinuxCaptureEndpoint.Grant.
 */
namespace ZenroTec.Agent.Capture;

public static class CapturePipeNames
{
    public static string Build(string relaySessionId) => "ZenroTec.Agent.Capture." + relaySessionId.Trim();

    public static string BuildInput(string relaySessionId) => "ZenroTec.Agent.Capture.Input." + relaySessionId.Trim();

    public static string BuildUnixSocketPath(string pipeName)
    {
        // Only ASCII letters, digits, '.', '-' and '_' are accepted, so the name cannot add path
        // separators and each character is one byte.
        if (string.IsNullOrWhiteSpace(pipeName) ||
            pipeName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '.' and not '-' and not '_'))
        {
            throw new ArgumentException("Invalid capture pipe name.", nameof(pipeName));
        }

        var path = "/run/zenrotec-agent/capture/" + pipeName + ".sock";
        // A Linux socket path holds at most 108 bytes including the terminating null, and the
        // ASCII-only check makes characters equal bytes.
        if (path.Length > 107)
        {
            throw new ArgumentException("Capture socket path is too long.", nameof(pipeName));
        }

        return path;
    }

    public static void GrantUnixSocketsToUser(string relaySessionId, int userId)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException();
        }

        if (userId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(userId));
        }

        // Both names come from the same session id, so they differ only by prefix.
        LinuxCaptureEndpoint.Grant(Build(relaySessionId), userId);
        LinuxCaptureEndpoint.Grant(BuildInput(relaySessionId), userId);
    }
}
