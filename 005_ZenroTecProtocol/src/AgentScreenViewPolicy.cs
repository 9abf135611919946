/*
 * JSON message shapes for screen-view access: a policy pushed to an agent, a pending approval
 * entry, an approval decision, and a grant check sent before a viewer connects. Every property
 * carries an explicit JsonPropertyName, so its wire name stays fixed whatever naming policy the
 * serializer uses. String properties start as empty strings and the nested policy as a new
 * instance, so a field absent from the incoming JSON keeps that default rather than becoming null.
 * An explicit JSON null still overwrites these defaults.
 */
using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

public sealed class AgentScreenViewPolicyDto
{
    [JsonPropertyName("requiredFlags")]
    public int RequiredFlags { get; set; }

    [JsonPropertyName("passwordHash")]
    public string PasswordHash { get; set; } = "";

    [JsonPropertyName("passwordSalt")]
    public string PasswordSalt { get; set; } = "";

    [JsonPropertyName("passwordIterations")]
    public int PasswordIterations { get; set; }

    [JsonPropertyName("allowedPortalUsersRaw")]
    public string AllowedPortalUsersRaw { get; set; } = "";

    [JsonPropertyName("approvalTimeoutSeconds")]
    public int ApprovalTimeoutSeconds { get; set; }

    [JsonPropertyName("pinSecret")]
    public string PinSecret { get; set; } = "";

    [JsonPropertyName("pinDigits")]
    public int PinDigits { get; set; }

    [JsonPropertyName("pinPeriodSeconds")]
    public int PinPeriodSeconds { get; set; }
}

/// <summary>
/// Sends one agent's whole policy as a single object, so the receiver gets all policy fields
/// together rather than one setting at a time.
/// </summary>
public sealed class AgentScreenViewPolicySyncRequest
{
    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("policy")]
    public AgentScreenViewPolicyDto Policy { get; set; } = new();
}

public sealed class PendingScreenViewApprovalDto
{
    [JsonPropertyName("attemptId")]
    public string AttemptId { get; set; } = "";

    [JsonPropertyName("accessCode")]
    public string AccessCode { get; set; } = "";

    [JsonPropertyName("requesterEmail")]
    public string RequesterEmail { get; set; } = "";

    [JsonPropertyName("viewerMachineName")]
    public string ViewerMachineName { get; set; } = "";

    [JsonPropertyName("viewerUserName")]
    public string ViewerUserName { get; set; } = "";

    /// <summary>
    /// Both timestamps are DateTimeOffset, so they keep their offset on the wire and compare
    /// correctly across time zones.
    /// </summary>
    [JsonPropertyName("createdUtc")]
    public DateTimeOffset CreatedUtc { get; set; }

    [JsonPropertyName("expiresUtc")]
    public DateTimeOffset ExpiresUtc { get; set; }
}

/// <summary>
/// Names the pending attempt by its AttemptId, and records in ResolvedBy who resolved it.
/// </summary>
public sealed class AgentScreenViewApprovalDecisionRequest
{
    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("attemptId")]
    public string AttemptId { get; set; } = "";

    [JsonPropertyName("resolvedBy")]
    public string ResolvedBy { get; set; } = "";
}

public sealed class AgentScreenViewGrantValidationRequest
{
    /// <summary>
    /// When the JSON omits launchMode, the request keeps "capture" rather than an empty string.
    /// </summary>
    [JsonPropertyName("launchMode")]
    public string LaunchMode { get; set; } = "capture";

    [JsonPropertyName("agentId")]
    public string AgentId { get; set; } = "";

    [JsonPropertyName("connectionId")]
    public string ConnectionId { get; set; } = "";

    [JsonPropertyName("screenViewGrantToken")]
    public string ScreenViewGrantToken { get; set; } = "";
}
