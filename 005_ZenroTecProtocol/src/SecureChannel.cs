using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;

namespace ZenroTec.Protocol;

/// <summary>
/// Capture ↔ viewer validation over the already-encrypted capture WebSocket.
/// Avoids a second TCP round-trip before SecureChannel handshake.
/// </summary>
public sealed class DirectConnectValidateRequest
{
    /// <summary>
    /// Sent over the capture WebSocket before the SecureChannel handshake, so a viewer is validated
    /// without opening a second TCP connection.
    /// </summary>
    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("proof")]
    public string Proof { get; set; } = "";

    [JsonPropertyName("targetAgentId")]
    public string TargetAgentId { get; set; } = "";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = "";

    [JsonPropertyName("viewerMachineName")]
    public string ViewerMachineName { get; set; } = "";

    [JsonPropertyName("viewerUserName")]
    public string ViewerUserName { get; set; } = "";

    /// <summary>
    /// Grant token obtained through the screen-view authorization flow; left empty when that flow
    /// is not used.
    /// </summary>
    [JsonPropertyName("screenViewGrantToken")]
    public string ScreenViewGrantToken { get; set; } = "";
}

public sealed class AgentConnectionSyncRequest
{
    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("connections")]
    public List<AgentConnectionSyncItem> Connections { get; set; } = [];
}

public sealed class ViewerConnectionRedeemRequest
{
    /// <summary>
    /// Tells the service the viewer supports the screen-view authorization flow; a false value is
    /// also what an older client sends, since the member is absent from its payload.
    /// </summary>
    [JsonPropertyName("supportsScreenViewAuthFlow")]
    public bool SupportsScreenViewAuthFlow { get; set; }

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";

    /// <summary>
    /// Carries the same attempt identifier on each retry of one redemption, so the service can tie
    /// password and PIN steps to one attempt.
    /// </summary>
    [JsonPropertyName("attemptId")]
    public string AttemptId { get; set; } = "";

    [JsonPropertyName("password")]
    public string Password { get; set; } = "";

    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("pinCode")]
    public string PinCode { get; set; } = "";

    [JsonPropertyName("viewerMachineName")]
    public string ViewerMachineName { get; set; } = "";

    [JsonPropertyName("viewerUserName")]
    public string ViewerUserName { get; set; } = "";

    [JsonPropertyName("clientVersion")] public string ClientVersion { get; set; } = "";
    [JsonPropertyName("clientKind")] public string ClientKind { get; set; } = "";
    [JsonPropertyName("clientOs")] public string ClientOs { get; set; } = "";
}

public sealed class ViewerConnectionLookupRequest
{
    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";

    /// <summary>
    /// Lets the viewer poll the status of an access code without redeeming it again.
    /// </summary>
    [JsonPropertyName("statusPollToken")]
    public string StatusPollToken { get; set; } = "";
}

public sealed class ViewerWebrtcIceRequest
{
    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = "";

    [JsonPropertyName("targetAgentId")]
    public string TargetAgentId { get; set; } = "";

    /// <summary>
    /// Same grant token as in the direct-connect validation, so ICE servers are issued only for an
    /// authorized screen view.
    /// </summary>
    [JsonPropertyName("screenViewGrantToken")]
    public string ScreenViewGrantToken { get; set; } = "";

    /// <summary>
    /// Defaults to "capture", so a request that leaves Purpose unset asks for ICE servers for the
    /// capture session.
    /// </summary>
    [JsonPropertyName("purpose")]
    public string Purpose { get; set; } = "capture";

    [JsonPropertyName("connectionToken")]
    public string ConnectionToken { get; set; } = "";
}

/// <summary>Session chat over viewer ↔ capture encrypted <c>/capture</c> WebSocket.</summary>
public sealed class CaptureChatEnvelope
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = ""; // history | message | error

    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("message")]
    public CaptureChatMessage? Message { get; set; }

    /// <summary>
    /// Starts as an empty array, so code that loops over History needs no null check when a message
    /// or error envelope leaves it out.
    /// </summary>
    [JsonPropertyName("history")]
    public CaptureChatMessage[] History { get; set; } = [];

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("messageText")]
    public string MessageText { get; set; } = "";

    [JsonPropertyName("targetRole")]
    public string TargetRole { get; set; } = "";
}

public sealed class CaptureChatPostRequest
{
    /// <summary>
    /// Defaults to "post_message", which is the only type this request carries from viewer to
    /// capture.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "post_message";

    [JsonPropertyName("text")]
    public string Text { get; set; } = "";

    [JsonPropertyName("senderName")]
    public string SenderName { get; set; } = "";

    /// <summary>viewer | helper | owner | all — who can see this message.</summary>
    [JsonPropertyName("targetRole")]
    public string TargetRole { get; set; } = "";

    /// <summary>Viewer activity: active when focused, stopped when idle/minimized, left on leave.</summary>
    [JsonPropertyName("activity")]
    public string Activity { get; set; } = "";
}

/// <summary>Returned by <c>/internal/v1/zenrotec/launchback/viewer-credentials</c> after PIN check.</summary>
public sealed class InternalViewerCredentialsResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("agentOnline")]
    public bool AgentOnline { get; set; }

    [JsonPropertyName("agentBlocked")]
    public bool AgentBlocked { get; set; }

    /// <summary>
    /// Null when the service has no last-online time for the agent.
    /// </summary>
    [JsonPropertyName("lastOnlineUtc")]
    public DateTimeOffset? LastOnlineUtc { get; set; }

    /// <summary>Capability tokens from <c>device_capabilities</c> (e.g. file_transfer).</summary>
    [JsonPropertyName("featureCapabilities")]
    public string[] FeatureCapabilities { get; set; } = Array.Empty<string>();

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>
    /// Set only when the PIN check succeeds; check Ok before using it.
    /// </summary>
    [JsonPropertyName("viewerToken")]
    public string ViewerToken { get; set; } = "";

    [JsonPropertyName("agentMachineName")]
    public string AgentMachineName { get; set; } = "";
}

public sealed class ViewerAuthSendCodeRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";
}

public sealed class ViewerAuthLogoutRequest
{
    /// <summary>Must match <see cref="ViewerAuthState.Token"/> or revoke affects a stale JWT.</summary>
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";
}

public sealed class ViewerLibraryListRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";
}

/// <summary>Returned by <c>/viewer/v1/library/list</c>. PC-initiated rows use <see cref="FolderId"/>; favorites remain saved connection/device entries.</summary>
/// <summary>Item origins: <c>connection</c>, <c>agent_owned</c>, <c>agent_shared</c> (agent-originated), optional <c>folder</c> virtual row.</summary>
public sealed class ViewerLibraryItemDto
{
    /// <summary>
    /// Stable identifier for a library row; the launch and assign-folder requests send it back
    /// unchanged.
    /// </summary>
    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    /// <summary>
    /// Defaults to true, so a payload without isStatusAvailable is treated as having status; only
    /// an explicit false marks the status as unavailable.
    /// </summary>
    [JsonPropertyName("isStatusAvailable")]
    public bool IsStatusAvailable { get; set; } = true;

    [JsonPropertyName("statusHint")]
    public string StatusHint { get; set; } = "";

    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    /// <summary>Registered access-code <c>connections.uuid</c> — not connection row primary key.</summary>
    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = "";

    /// <summary>Saved connection <c>uuid</c> for (Agent ↔ signed-in viewer); empty before first enrollment.</summary>
    [JsonPropertyName("savedConnectionPublicId")]
    public string SavedConnectionPublicId { get; set; } = "";

    [JsonPropertyName("isOnline")]
    public bool IsOnline { get; set; }

    /// <summary>
    /// Null when the device has never been seen online.
    /// </summary>
    [JsonPropertyName("lastOnlineUtc")]
    public DateTimeOffset? LastOnlineUtc { get; set; }

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";

    [JsonPropertyName("isFavorite")]
    public bool IsFavorite { get; set; }

    /// <summary>
    /// Defaults to "rdp", so a row the service serializes without launchMode is read by the viewer
    /// as an RDP launch.
    /// </summary>
    [JsonPropertyName("launchMode")]
    public string LaunchMode { get; set; } = "rdp";

    [JsonPropertyName("sourceLabel")]
    public string SourceLabel { get; set; } = "";

    /// <summary>
    /// Groups rows when the client sorts them; the values are set by the service.
    /// </summary>
    [JsonPropertyName("sortGroup")]
    public string SortGroup { get; set; } = "";

    [JsonPropertyName("folderId")]
    public string FolderId { get; set; } = "";

    /// <summary>
    /// "auto" is the default icon choice; an empty IconColorId is left for the client to interpret.
    /// </summary>
    [JsonPropertyName("iconId")]
    public string IconId { get; set; } = "auto";

    [JsonPropertyName("iconColorId")]
    public string IconColorId { get; set; } = "";

    /// <summary>e.g. <c>agent_folder:&lt;owner_user_uuid&gt;:&lt;folder_uuid&gt;</c> — re-share / member notifications.</summary>
    [JsonPropertyName("sharedRootId")]
    public string SharedRootId { get; set; } = "";

    /// <summary>
    /// Agent-shared folder row: <see langword="true"/> only while the signed-in user is a member of that share.
    /// </summary>
    [JsonPropertyName("isReadOnly")]
    public bool IsReadOnly { get; set; }

    /// <summary>Move to ZenroTec folder when <c>true</c>. Managed Agent-owned rows set <c>false</c> so the client does not call assign.</summary>
    [JsonPropertyName("canMove")]
    public bool CanMove { get; set; }
}

public sealed class ViewerWorkspaceSelectRequest
{
    /// <summary>
    /// Account id of the workspace owner; it must match an OwnerUserId listed in the library
    /// Workspaces.
    /// </summary>
    [JsonPropertyName("ownerUserId")]
    public long OwnerUserId { get; set; }

    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";
}

/// <summary>Library list; plan metadata when status API includes it.</summary>
public sealed class ViewerLibraryListResponse
{
    /// <summary>
    /// When false, ErrorCode and Message explain the failure, and Folders, Items and Workspaces
    /// stay as empty lists.
    /// </summary>
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>Workspace folders (personal + Agent-owned + Agent-shared) — combined ZenroTec folder list for the shared tree.</summary>
    [JsonPropertyName("folders")]
    public List<ViewerLibraryFolderDto> Folders { get; set; } = [];

    [JsonPropertyName("items")]
    public List<ViewerLibraryItemDto> Items { get; set; } = [];

    [JsonPropertyName("planName")]
    public string PlanName { get; set; } = "";

    /// <summary>Plan end time (UTC) used for countdown timers.</summary>
    [JsonPropertyName("planExpiresUtc")]
    public DateTimeOffset? PlanExpiresUtc { get; set; }

    [JsonPropertyName("planExpiresSummary")]
    public string PlanExpiresSummary { get; set; } = "";

    /// <summary>e.g. likely-online link caps and agent online limits.</summary>
    [JsonPropertyName("limitsSummary")]
    public string LimitsSummary { get; set; } = "";

    /// <summary>
    /// ZenroTec workspaces: own account plus each Agent-shared owner (one folder tree per workspace).
    /// </summary>
    [JsonPropertyName("workspaces")]
    public List<ViewerWorkspaceOptionDto> Workspaces { get; set; } = [];

    [JsonPropertyName("activeWorkspaceOwnerUserId")]
    public long ActiveWorkspaceOwnerUserId { get; set; }
}

/// <summary>Viewer prefetches Agent metadata, resolves buddy by machine+user, then connects on <see cref="ConnectionId"/> (access-code registration).</summary>
/// <summary>TCP-direct Agent expects viewer access password over the secure channel even after <c>online</c> metadata (POST <c>/viewer/v1/launch</c> does not carry it).</summary>
public sealed class ViewerLibraryLaunchRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";

    [JsonPropertyName("attemptId")]
    public string AttemptId { get; set; } = "";

    /// <summary>
    /// Needed even after online metadata is returned, because a TCP-direct agent checks the access
    /// password over the secure channel.
    /// </summary>
    [JsonPropertyName("password")]
    public string Password { get; set; } = "";

    [JsonPropertyName("pinCode")]
    public string PinCode { get; set; } = "";

    [JsonPropertyName("viewerMachineName")]
    public string ViewerMachineName { get; set; } = "";

    [JsonPropertyName("viewerUserName")]
    public string ViewerUserName { get; set; } = "";
}

/// <summary>Removes a ZenroTec library folder subtree (subfolders and assigned rows).</summary>
public sealed class ViewerLibraryDeleteFolderRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    /// <summary>
    /// Deleting this folder also removes its subfolders and the rows assigned to them.
    /// </summary>
    [JsonPropertyName("folderId")]
    public string FolderId { get; set; } = "";
}

/// <summary>Moves a registered app library row into a ZenroTec folder.</summary>
public sealed class ViewerLibraryAssignFolderRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";

    /// <summary>
    /// Call this only for rows whose CanMove is true; managed agent-owned rows set it false.
    /// </summary>
    [JsonPropertyName("targetFolderId")]
    public string TargetFolderId { get; set; } = "";
}
