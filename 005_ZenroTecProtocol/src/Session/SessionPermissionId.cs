namespace ZenroTec.Protocol.Session;

/// <summary>
/// The session permission catalogue shared by the helpers that show and enforce the switches.
/// </summary>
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

    /// <summary>
    /// Listed in the order the control panels show them. Nothing restarts the remote machine yet,
    /// so that entry is only planned.
    /// </summary>
    public static IReadOnlyList<SessionPermissionDefinition> All { get; } =
    [
        new(ScreenView, SessionPermissionAvailability.Implemented),
        new(MouseControl, SessionPermissionAvailability.Implemented),
        new(KeyboardControl, SessionPermissionAvailability.Implemented),
        new(Clipboard, SessionPermissionAvailability.Implemented),
        new(Sound, SessionPermissionAvailability.Implemented),
        new(CommandExecution, SessionPermissionAvailability.Implemented),
        new(Restart, SessionPermissionAvailability.Planned),
        new(FileTransfer, SessionPermissionAvailability.Implemented),
    ];
}
