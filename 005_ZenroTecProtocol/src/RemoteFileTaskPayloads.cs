using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

/// <summary>
/// Viewer → agent file-manager command (<see cref="MessageType.FileManagerCommand"/>); the command
/// is one of <see cref="RemoteFileCommandNames"/>, the other fields are its arguments.
/// </summary>
public sealed class RemoteFileCommandPayload
{
    /// <summary>Pairs the answer with the command; set by the sender.</summary>
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "";

    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("targetPath")]
    public string TargetPath { get; set; } = "";

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    [JsonPropertyName("overwrite")]
    public bool Overwrite { get; set; }

    [JsonPropertyName("resumeOffset")]
    public long ResumeOffset { get; set; }

    [JsonPropertyName("recursive")]
    public bool Recursive { get; set; }

    [JsonPropertyName("textContent")]
    public string? TextContent { get; set; }

    [JsonPropertyName("textEncoding")]
    public string? TextEncoding { get; set; }

    /// <summary>A write fails when the file changed since it was read with this token.</summary>
    [JsonPropertyName("expectedRevisionToken")]
    public string? ExpectedRevisionToken { get; set; }

    /// <summary>cancel_transfer: the transfer to stop.</summary>
    [JsonPropertyName("transferId")]
    public string TransferId { get; set; } = "";
}

/// <summary>Agent → viewer answer (<see cref="MessageType.FileManagerCommandResult"/>).</summary>
public sealed class RemoteFileCommandResultPayload
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("currentPath")]
    public string? CurrentPath { get; set; }

    [JsonPropertyName("parentPath")]
    public string? ParentPath { get; set; }

    [JsonPropertyName("entries")]
    public RemoteFileEntryPayload[] Entries { get; set; } = [];

    /// <summary>Set by start_upload / start_download: the transfer the chunks belong to.</summary>
    [JsonPropertyName("transferId")]
    public string TransferId { get; set; } = "";

    [JsonPropertyName("fileName")]
    public string FileName { get; set; } = "";

    [JsonPropertyName("fileSize")]
    public long FileSize { get; set; }

    /// <summary>Where an upload resumes (bytes the agent already has).</summary>
    [JsonPropertyName("offset")]
    public long Offset { get; set; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; set; }

    [JsonPropertyName("textContent")]
    public string? TextContent { get; set; }

    [JsonPropertyName("textEncoding")]
    public string? TextEncoding { get; set; }

    [JsonPropertyName("revisionToken")]
    public string? RevisionToken { get; set; }
}

/// <summary>Viewer → agent task-manager command (<see cref="MessageType.TaskManagerCommand"/>), one of <see cref="RemoteTaskCommandNames"/>.</summary>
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

/// <summary>Agent → viewer answer (<see cref="MessageType.TaskManagerCommandResult"/>).</summary>
public sealed class RemoteTaskCommandResultPayload
{
    [JsonPropertyName("requestId")]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("processes")]
    public RemoteProcessEntryPayload[]? Processes { get; set; }

    [JsonPropertyName("stats")]
    public RemoteSystemStatsPayload? Stats { get; set; }
}

/// <summary>
/// Agent → viewer answer to the <c>list_capture_targets</c> agent query (<see cref="MessageType.AgentQueryResponse"/>):
/// the displays, the Windows sessions and (Linux) desktop sessions a screen view can show. The
/// desktop sessions are the agent's own descriptors, kept as JSON here.
/// </summary>
public sealed class CaptureTargetsPayload
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("layout")]
    public CaptureDisplayLayoutPayload? Layout { get; set; }

    [JsonPropertyName("sessions")]
    public WindowsSessionDescriptor[] Sessions { get; set; } = [];

    [JsonPropertyName("desktopSessions")]
    public System.Text.Json.JsonElement[] DesktopSessions { get; set; } = [];
}
