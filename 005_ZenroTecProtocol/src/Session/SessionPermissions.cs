using System.Text;
using System.Text.Json;

namespace ZenroTec.Protocol.Session;

/// <summary>One permission the local user can switch for a remote session.</summary>
public sealed record SessionPermissionDefinition(string Id, SessionPermissionAvailability Availability);

/// <summary>The catalogue of session permission ids, in display order.</summary>
public static class SessionPermissionId
{
    public const string ScreenView = "screen_view";
    public const string MouseControl = "mouse_control";
    public const string KeyboardControl = "keyboard_control";
    public const string Clipboard = "clipboard";
    public const string Sound = "sound";
    public const string CommandExecution = "command_execution";
    public const string Restart = "restart";
    public const string FileTransfer = "file_transfer";

    public static IReadOnlyList<SessionPermissionDefinition> All { get; } =
    [
        new(ScreenView, SessionPermissionAvailability.Implemented),
        new(MouseControl, SessionPermissionAvailability.Implemented),
        new(KeyboardControl, SessionPermissionAvailability.Implemented),
        new(Clipboard, SessionPermissionAvailability.Implemented),
        new(Sound, SessionPermissionAvailability.Implemented),
        new(CommandExecution, SessionPermissionAvailability.Implemented),
        new(Restart, SessionPermissionAvailability.Implemented),
        new(FileTransfer, SessionPermissionAvailability.Implemented),
    ];
}

/// <summary>
/// Where the per-relay-session permission file lives; the capture helper, the session host, the
/// service and the agent core all read or write the same file.
/// </summary>
public static class SessionPermissionsPaths
{
    private const string LinuxRoot = "/run/zenrotec-agent/sessions";

    /// <summary>Throws for an id that is not a session GUID, so it can never leave the sessions folder.</summary>
    public static string BuildSessionDirectory(string relaySessionId)
    {
        if (!Guid.TryParse(relaySessionId, out var id))
            throw new ArgumentException("Relay session id must be a GUID.", nameof(relaySessionId));

        var root = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenroTec", "Sessions")
            : LinuxRoot;
        return Path.Combine(root, id.ToString("N"));
    }

    public static string BuildPermissionsFilePath(string relaySessionId)
        => Path.Combine(BuildSessionDirectory(relaySessionId), "permissions.json");

    /// <summary>
    /// The capture's chat token, written by the Linux daemon for the desktop session's user only
    /// (0600, that user's); it proves the desktop session on the daemon's public socket.
    /// </summary>
    public static string BuildChatTokenFilePath(string relaySessionId)
        => Path.Combine(BuildSessionDirectory(relaySessionId), "chat-token");

    /// <summary>The chat token, or null where there is none or the reader may not read it.</summary>
    public static string? ReadChatToken(string relaySessionId)
    {
        try
        {
            return File.ReadAllText(BuildChatTokenFilePath(relaySessionId)).Trim();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

/// <summary>The permission file's content.</summary>
public sealed class SessionPermissionsSnapshot
{
    public Dictionary<string, bool> Permissions { get; set; } = new(StringComparer.Ordinal);

    public string OperatorName { get; set; } = "";

    public string OperatorMachine { get; set; } = "";

    public DateTimeOffset? SessionStartedUtc { get; set; }

    public DateTimeOffset UpdatedUtc { get; set; }

    public bool SessionEnded { get; set; }

    /// <summary>A new session starts with every permission switched on.</summary>
    public static SessionPermissionsSnapshot CreateInitial()
    {
        var snapshot = new SessionPermissionsSnapshot { UpdatedUtc = DateTimeOffset.UtcNow };
        snapshot.EnsureAllPermissionsPresent();
        return snapshot;
    }

    /// <summary>Unknown ids are off.</summary>
    public bool IsEnabled(string permissionId)
        => Permissions.TryGetValue(permissionId, out var enabled) && enabled;

    public void SetEnabled(string permissionId, bool enabled)
        => Permissions[permissionId] = enabled;

    /// <summary>Ids missing from an older file are added switched on.</summary>
    public void EnsureAllPermissionsPresent()
    {
        foreach (var definition in SessionPermissionId.All)
            Permissions.TryAdd(definition.Id, true);
    }
}

/// <summary>
/// Read-only check of one permission for a relay session, as the local user last set it. With no
/// file yet, or one that cannot be read, the initial state (everything on) applies.
/// </summary>
public static class SessionPermissionGate
{
    public static bool IsEnabled(Guid relaySessionId, string permissionId)
        => IsEnabled(relaySessionId.ToString("N"), permissionId);

    public static bool IsEnabled(string relaySessionId, string permissionId)
    {
        SessionPermissionsSnapshot snapshot;
        try
        {
            var path = SessionPermissionsPaths.BuildPermissionsFilePath(relaySessionId);
            snapshot = File.Exists(path)
                ? JsonSerializer.Deserialize<SessionPermissionsSnapshot>(File.ReadAllText(path, Encoding.UTF8), ProtocolJson.Options)
                  ?? SessionPermissionsSnapshot.CreateInitial()
                : SessionPermissionsSnapshot.CreateInitial();
        }
        catch
        {
            snapshot = SessionPermissionsSnapshot.CreateInitial();
        }

        snapshot.EnsureAllPermissionsPresent();
        return snapshot.IsEnabled(permissionId);
    }
}
