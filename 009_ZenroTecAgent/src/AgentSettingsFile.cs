/*
 * Mutable settings bag for the agent. It covers reconnect and heartbeat timing, relay TLS and TCP
 * keep-alive, the RDP target, billing limits, account binding, screen-view access controls and
 * STUN URLs. Its public setters and parameterless construction suit object initializers or
 * serializers.
 */
namespace ZenroTec.Agent;

public sealed class AgentSettingsFile
{
    /// <summary>
    /// Nullable, so an absent value can be told apart from an explicit false.
    /// </summary>
    public bool? LinuxScreenViewEnabled { get; set; }

    public bool? LinuxFileManagerEnabled { get; set; }

    public int ReconnectMinMs { get; set; }

    public int ReconnectMaxMs { get; set; }

    public int HeartbeatIntervalSeconds { get; set; }

    public int ExpectedRelayOfflineTimeoutSeconds { get; set; }

    public int RelayTcpKeepAliveTimeSeconds { get; set; }

    public int RelayTcpKeepAliveIntervalSeconds { get; set; }

    /// <summary>
    /// Defaults to true, so relay TLS stays on unless a loaded value sets it false.
    /// </summary>
    public bool RelayTlsEnabled { get; set; } = true;

    public string? RelayTlsServerName { get; set; }

    public string? RdpHost { get; set; }

    public int RdpPort { get; set; }

    public string? BillingInternalApiKey { get; set; }

    public string? DeviceCertificateThumbprint { get; set; }

    public int BillingEntitlementCacheSeconds { get; set; }

    public int BillingFreeMaxConcurrentSessions { get; set; }

    public int BillingFreeMaxSessionDurationMinutes { get; set; }

    public bool IsAccountBound { get; set; }

    public string? AccountPlan { get; set; }

    public string? AccountStatusText { get; set; }

    public DateTimeOffset? AccountBoundUtc { get; set; }

    public DateTimeOffset? AccountSyncUtc { get; set; }

    public int ScreenViewRequiredFlags { get; set; }

    public string? ScreenViewPasswordHash { get; set; }

    public string? ScreenViewPasswordSalt { get; set; }

    public int ScreenViewPasswordIterations { get; set; }

    public string? ScreenViewAllowedPortalUsersRaw { get; set; }

    public string? ScreenViewPinSecret { get; set; }

    public int ScreenViewPinDigits { get; set; }

    public int ScreenViewPinPeriodSeconds { get; set; }

    /// <summary>
    /// Starts at 60 unless overwritten, while the other integer settings start at zero.
    /// </summary>
    public int ScreenViewApprovalTimeoutSeconds { get; set; } = 60;

    public string[] WebRtcStunUrls { get; set; } = Array.Empty<string>();
}
