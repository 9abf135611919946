namespace ZenroTec.Protocol;

/// <summary>
/// Portal-driven limits the Agent enforces locally for a single remote control
/// session.
/// </summary>
public sealed class AgentEntitlement
{
    /// <summary>
    /// <c>false</c> — Free/Click limits; <c>true</c> — In cloud account.
    /// </summary>
    public bool IsAccountBound { get; set; }

    /// <summary><c>0</c> means no enforced device limit.</summary>
    public int MaxDevices { get; set; } = 1;

    /// <summary><c>0</c> means no concurrency limit.</summary>
    public int MaxConcurrentSessions { get; set; } = 1;

    /// <summary><c>0</c> means no per-session duration limit.</summary>
    public int MaxSessionDurationMinutes { get; set; } = 60;

    /// <summary>Monotonic publish stamp.</summary>
    public long Version { get; set; } = 1;

    /// <summary>Suggested seconds until the next portal refresh.</summary>
    public int TtlSeconds { get; set; } = 120;

    /// <summary>Portal/user identifier of the end user; empty for anonymous.</summary>
    public string AgentId { get; set; } = "";

    /// <summary>Scope for the Free/Click family.</summary>
    public string ScopeId { get; set; } = "";

    /// <summary>Portal plan/tariff/product code.</summary>
    public string Plan { get; set; } = "free";

    /// <summary>
    /// Agent-local view helpers: <c>0</c> or less means the concrete limit
    /// field has no local ceiling.
    /// </summary>
    public bool IsUnlimitedConcurrency => MaxConcurrentSessions <= 0;
    /// <summary>
    /// Zero or negative means no duration ceiling; FreeSessionCooldown skips the cooldown entirely
    /// for such endpoints.
    /// </summary>
    public bool IsUnlimitedDuration => MaxSessionDurationMinutes <= 0;
}
