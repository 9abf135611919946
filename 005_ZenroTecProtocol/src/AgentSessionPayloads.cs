using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

/// <summary>
/// <see cref="MessageType.FileManagerCommand"/> body: one command of the viewer's file manager
/// (<see cref="RemoteFileCommandNames"/>). The answer is a
/// <see cref="MessageType.FileManagerCommandResult"/> carrying the same <see cref="RequestId"/>.
/// </summary>
public sealed class RemoteFileCommandPayload
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    /// <summary>rename_path: the new full path; start_upload: the file to write.</summary>
    [JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = "";

    [JsonPropertyName("recursive")]
    public bool Recursive { get; set; }

    [JsonPropertyName("textContent")]
    public string? TextContent { get; set; }

    [JsonPropertyName("textEncoding")]
    public string TextEncoding { get; set; } = "";

    /// <summary>write_text_file: the token read_text_file gave; another one means the file changed meanwhile.</summary>
    [JsonPropertyName("expectedRevisionToken")]
    public string ExpectedRevisionToken { get; set; } = "";

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; set; }

    /// <summary>Bytes the viewer already holds (download) or the agent already acknowledged (upload).</summary>
    [JsonPropertyName("resumeOffset")]
    public long ResumeOffset { get; set; }

    /// <summary>cancel_transfer: the transfer to stop.</summary>
    [JsonPropertyName("transferId")]
    public string TransferId { get; set; } = "";
}

/// <summary>
/// <see cref="MessageType.FileManagerCommandResult"/> body. <see cref="Message"/> carries the error
/// code (e.g. <c>directory_not_found</c>) when <see cref="Ok"/> is false.
/// </summary>
public sealed class RemoteFileCommandResultPayload
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("currentPath")]
    public string CurrentPath { get; set; } = "";

    [JsonPropertyName("parentPath")]
    public string ParentPath { get; set; } = "";

    [JsonPropertyName("entries")]
    public RemoteFileEntryPayload[] Entries { get; set; } = [];

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("textContent")]
    public string? TextContent { get; set; }

    [JsonPropertyName("textEncoding")]
    public string TextEncoding { get; set; } = "";

    [JsonPropertyName("revisionToken")]
    public string RevisionToken { get; set; } = "";

    /// <summary>start_download / start_upload: the id every chunk and ack of the transfer carries.</summary>
    [JsonPropertyName("transferId")]
    public string TransferId { get; set; } = "";
}

/// <summary>
/// <see cref="MessageType.TaskManagerCommand"/> body (<see cref="RemoteTaskCommandNames"/>); answered by
/// <see cref="MessageType.TaskManagerCommandResult"/> with the same <see cref="RequestId"/>.
/// </summary>
public sealed class RemoteTaskCommandPayload
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("processId")]
    public int ProcessId { get; set; }

    [JsonPropertyName("killTree")]
    public bool KillTree { get; set; }
}

public sealed class RemoteTaskCommandResultPayload
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("processes")]
    public RemoteProcessEntryPayload[] Processes { get; set; } = [];

    [JsonPropertyName("stats")]
    public RemoteSystemStatsPayload? Stats { get; set; }
}

/// <summary><see cref="MessageType.TerminalResize"/> body: the viewer's character grid.</summary>
public sealed class TerminalResizePayload
{
    [JsonPropertyName("columns")]
    public int Columns { get; set; }

    [JsonPropertyName("rows")]
    public int Rows { get; set; }
}

/// <summary>
/// <see cref="MessageType.TerminalClose"/> body from the agent: why the shell channel ended
/// (<c>exited</c>, or an error code such as <c>permission_denied:command_execution</c>).
/// </summary>
public sealed class TerminalClosePayload
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    [JsonPropertyName("exitCode")]
    public int? ExitCode { get; set; }
}

/// <summary>Queries a capture session's viewer sends as <see cref="MessageType.AgentQuery"/> (<see cref="AgentQueryPayload.Query"/>).</summary>
public static class CaptureSessionQueries
{
    /// <summary>The machine's user sessions and displays; answered with the session list.</summary>
    public const string ListSessions = "list_windows_sessions";

    /// <summary>Capture another display of the running capture (the payload's display fields).</summary>
    public const string SwitchDisplay = "switch_display";
}
