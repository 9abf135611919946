using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

/// <summary>Answer of the control API's <c>/api/direct/validate</c> (viewer token check for the direct port).</summary>
public sealed class DirectConnectValidateResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>The portal's access code for one synced connection.</summary>
public sealed class AgentConnectionCodeInfo
{
    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = "";

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";
}

/// <summary>Answer of <c>/api/agent-connections/sync</c>.</summary>
public sealed class AgentConnectionSyncResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("syncedCount")]
    public int SyncedCount { get; set; }

    [JsonPropertyName("connectionCodes")]
    public List<AgentConnectionCodeInfo> ConnectionCodes { get; set; } = [];
}

/// <summary>Answer of <c>POST /api/agent-screen-view-security/{agentId}</c>.</summary>
public sealed class AgentScreenViewPolicySyncResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>Answer of <c>GET /api/agent-screen-view-security/{agentId}/pending-approvals</c>.</summary>
public sealed class AgentScreenViewPendingApprovalsResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("items")]
    public List<PendingScreenViewApprovalDto> Items { get; set; } = [];
}

/// <summary>Answer of the approve/reject routes of a pending screen-view attempt.</summary>
public sealed class AgentScreenViewApprovalDecisionResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>Answer of <c>POST /api/agent-screen-view-security/{agentId}/validate-grant</c>.</summary>
public sealed class AgentScreenViewGrantValidationResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}

/// <summary>Answer of <c>/api/agent-screen-codes/{agentId}[/rotate]</c>: the device's screen-view access code.</summary>
public sealed class AgentScreenAccessCodeResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";
}

/// <summary>
/// <see cref="MessageType.FileTransferAck"/> body: the receiver's answer to one file-transfer chunk
/// (also the agent's refusal when file transfer is switched off for the session).
/// </summary>
public sealed class RemoteFileTransferAckPayload
{
    public string TransferId { get; set; } = "";
    public string RequestId { get; set; } = "";
    public string Direction { get; set; } = "";
    public long Offset { get; set; }
    public bool Ok { get; set; } = true;
    public string? Message { get; set; }
}
