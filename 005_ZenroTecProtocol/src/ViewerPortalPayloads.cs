using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

/// <summary>
/// Portal answers and requests the viewer (001) exchanges over HTTP: connect by code, sign-in by
/// e-mail code and the cloud library. Every answer carries ok / errorCode / message; the other
/// fields are set only on success unless their comment says otherwise.
/// </summary>
public sealed class ViewerConnectionRedeemResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>One of <see cref="ScreenViewAuthStates"/>; also set on a failed answer.</summary>
    [JsonPropertyName("authState")]
    public string AuthState { get; set; } = "";

    /// <summary>Sent back on every follow-up of the same redeem (password, PIN, approval polling).</summary>
    [JsonPropertyName("attemptId")]
    public string AttemptId { get; set; } = "";

    [JsonPropertyName("pollingAfterMs")]
    public int PollingAfterMs { get; set; }

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";

    [JsonPropertyName("launchMode")]
    public string LaunchMode { get; set; } = "";

    /// <summary>The 004 ConnectionProfile as JSON.</summary>
    [JsonPropertyName("profileJson")]
    public string ProfileJson { get; set; } = "";

    [JsonPropertyName("screenViewGrantToken")]
    public string ScreenViewGrantToken { get; set; } = "";

    [JsonPropertyName("chat")]
    public CaptureChatBootstrap? Chat { get; set; }
}

public sealed class ViewerLibraryLaunchResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("authState")]
    public string AuthState { get; set; } = "";

    [JsonPropertyName("attemptId")]
    public string AttemptId { get; set; } = "";

    [JsonPropertyName("pollingAfterMs")]
    public int PollingAfterMs { get; set; }

    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";

    [JsonPropertyName("launchMode")]
    public string LaunchMode { get; set; } = "";

    [JsonPropertyName("profileJson")]
    public string ProfileJson { get; set; } = "";

    [JsonPropertyName("screenViewGrantToken")]
    public string ScreenViewGrantToken { get; set; } = "";

    [JsonPropertyName("chat")]
    public CaptureChatBootstrap? Chat { get; set; }
}

/// <summary>Status of an access code without redeeming it (picker status polling).</summary>
public sealed class ViewerConnectionLookupResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("launchMode")]
    public string LaunchMode { get; set; } = "";

    /// <summary>False when the portal cannot tell the device's state; IsOnline is then meaningless.</summary>
    [JsonPropertyName("isStatusAvailable")]
    public bool IsStatusAvailable { get; set; }

    [JsonPropertyName("isOnline")]
    public bool IsOnline { get; set; }

    [JsonPropertyName("lastOnlineUtc")]
    public DateTimeOffset? LastOnlineUtc { get; set; }

    /// <summary>Sent back with the next lookup of the same code.</summary>
    [JsonPropertyName("statusPollToken")]
    public string StatusPollToken { get; set; } = "";
}

public sealed class ViewerAuthVerifyCodeRequest
{
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("code")]
    public string Code { get; set; } = "";
}

/// <summary>Answer of send-code (Email only), verify-code (token and plan) and logout.</summary>
public sealed class ViewerAuthTokenResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>The address the portal confirmed; the code is verified against it.</summary>
    [JsonPropertyName("email")]
    public string Email { get; set; } = "";

    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("planName")]
    public string PlanName { get; set; } = "";

    [JsonPropertyName("planExpiresSummary")]
    public string PlanExpiresSummary { get; set; } = "";

    [JsonPropertyName("planExpiresUtc")]
    public DateTimeOffset? PlanExpiresUtc { get; set; }

    [JsonPropertyName("limitsSummary")]
    public string LimitsSummary { get; set; } = "";
}

/// <summary>Answer of every library change (workspace select, folders, items).</summary>
public sealed class ViewerLibraryMutationResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    /// <summary>The folder created or changed, when the change was about a folder.</summary>
    [JsonPropertyName("folderId")]
    public string FolderId { get; set; } = "";

    /// <summary>The row created or changed, when the change was about a row.</summary>
    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";
}

public sealed class ViewerLibraryCreateFolderRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    /// <summary>Empty for a top-level folder.</summary>
    [JsonPropertyName("parentFolderId")]
    public string ParentFolderId { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}

public sealed class ViewerLibraryRenameFolderRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("folderId")]
    public string FolderId { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}

public sealed class ViewerLibraryRenameItemRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("onlineItemId")]
    public string OnlineItemId { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
}

/// <summary>Saves an access code as a cloud library row.</summary>
public sealed class ViewerLibraryCreateSavedConnectionRequest
{
    [JsonPropertyName("viewerAuthToken")]
    public string ViewerAuthToken { get; set; } = "";

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = "";

    [JsonPropertyName("targetFolderId")]
    public string TargetFolderId { get; set; } = "";
}

/// <summary>
/// Session chat handed out with a screen-view launch: the viewer opens the chat only when it is
/// enabled and a ticket came with it.
/// </summary>
public sealed class CaptureChatBootstrap
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; }

    [JsonPropertyName("ticket")]
    public string Ticket { get; set; } = "";
}

/// <summary>Answer to <see cref="ViewerWebrtcIceRequest"/>: the STUN/TURN servers a viewer's peer may use.</summary>
public sealed class ViewerWebrtcIceResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }

    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; set; } = "";

    [JsonPropertyName("message")]
    public string Message { get; set; } = "";

    [JsonPropertyName("iceServers")]
    public ZenroTec.Protocol.Capture.WebrtcIceServerDto[] IceServers { get; set; } = [];
}

/// <summary>Answer of the control API's <c>/api/direct/resolve</c>: whether the agent is reachable now.</summary>
public sealed class DirectConnectResolveResponse
{
    /// <summary>Null when the answer left it out (read as unknown).</summary>
    [JsonPropertyName("ok")]
    public bool? Ok { get; set; }

    [JsonPropertyName("offlineSinceUtc")]
    public DateTimeOffset? OfflineSinceUtc { get; set; }
}
