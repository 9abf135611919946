using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

/// <summary><see cref="MessageType.Error"/> body and the error shape the control/portal API answers with.</summary>
public sealed class ErrorPayload
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary><see cref="MessageType.SessionNotice"/> body (e.g. <c>session_time_warning</c>).</summary>
public sealed class SessionNoticePayload
{
    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("remainingMinutes")]
    public int RemainingMinutes { get; set; }
}

/// <summary>An agent address a viewer may dial for a LAN lane or a direct session.</summary>
public sealed class DirectEndpointCandidate
{
    [JsonPropertyName("host")]
    public string Host { get; set; } = "";

    [JsonPropertyName("port")]
    public int Port { get; set; }
}

/// <summary>Answer of the control API's <c>/api/direct/preflight</c>.</summary>
public sealed class DirectConnectAdmissionResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>One file-transfer chunk; carried binary by <see cref="FileTransferChunkCodec"/>.</summary>
public sealed class RemoteFileTransferChunkPayload
{
    public string TransferId { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string Direction { get; set; } = "";
    public string FileName { get; set; } = "";
    public long Offset { get; set; }
    public long TotalBytes { get; set; }
    public bool IsFinal { get; set; }
    public bool Ok { get; set; } = true;
    public string Message { get; set; } = "";
    public string Purpose { get; set; } = "";
    public byte[]? Data { get; set; }
}

/// <summary>One monitor of the agent's desktop in virtual-screen coordinates.</summary>
public sealed class CaptureDisplayDescriptor
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("left")]
    public int Left { get; set; }

    [JsonPropertyName("top")]
    public int Top { get; set; }

    [JsonPropertyName("width")]
    public int Width { get; set; }

    [JsonPropertyName("height")]
    public int Height { get; set; }
}

public sealed class ViewerWorkspaceOptionDto
{
    [JsonPropertyName("ownerUserId")]
    public long OwnerUserId { get; set; }

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("isSelected")]
    public bool IsSelected { get; set; }
}

public sealed class ViewerLibraryFolderDto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("parentId")]
    public string? ParentId { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("sharedRootId")]
    public string SharedRootId { get; set; } = "";

    [JsonPropertyName("depth")]
    public int Depth { get; set; }

    [JsonPropertyName("isVirtual")]
    public bool IsVirtual { get; set; }

    [JsonPropertyName("isReadOnly")]
    public bool IsReadOnly { get; set; }
}

public sealed class TerminalShellDescriptor
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";
}

/// <summary>One registered connection as the agent reports it to connection sync.</summary>
public sealed class AgentConnectionSyncItem
{
    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    /// <summary>ISO 8601 round-trip ("O") text.</summary>
    [JsonPropertyName("createdUtc")]
    public string CreatedUtc { get; set; } = "";

    [JsonPropertyName("profileJson")]
    public string? ProfileJson { get; set; }
}

public sealed class CaptureChatMessage
{
    [JsonPropertyName("sequence")]
    public long Sequence { get; set; }

    [JsonPropertyName("senderName")]
    public string SenderName { get; set; } = "";

    [JsonPropertyName("senderRole")]
    public string SenderRole { get; set; } = "";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("createdUtc")]
    public DateTimeOffset CreatedUtc { get; set; }
}
