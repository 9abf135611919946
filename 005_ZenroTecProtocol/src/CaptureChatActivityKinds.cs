/*
 * Lists the lowercase snake_case activity strings, mostly as opened/closed, enabled/disabled or
 * started/stopped pairs, plus connection and terminal elevation events. They are const strings, so
 * other assemblies copy the values in at compile time, and changing one means rebuilding every
 * sender and reader.
 */
namespace ZenroTec.Protocol;

/// <summary>Session activity kinds reported over the host→viewer capture chat JSON channel.</summary>
public static class CaptureChatActivityKinds
{
    public const string Connected = "connected";
    public const string Disconnected = "disconnected";
    public const string FileManagerOpened = "file_manager_opened";
    public const string FileManagerClosed = "file_manager_closed";
    public const string TerminalOpened = "terminal_opened";
    public const string TerminalClosed = "terminal_closed";
    public const string TerminalElevated = "terminal_elevated";
    public const string TaskManagerOpened = "task_manager_opened";
    public const string TaskManagerClosed = "task_manager_closed";
    public const string InputEnabled = "input_enabled";
    public const string InputDisabled = "input_disabled";
    public const string SoundEnabled = "sound_enabled";
    public const string SoundDisabled = "sound_disabled";
    public const string RecordingStarted = "recording_started";
    public const string RecordingStopped = "recording_stopped";
}
