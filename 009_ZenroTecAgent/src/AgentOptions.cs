/*
 * Holds the agent's settings with their built-in defaults; AgentOptionsLoader binds the Agent
 * configuration section onto a new instance, and AgentHostRunner copies it into the host.
 */
namespace ZenroTec.Agent;
/// <summary>
/// Each initializer is the value kept when configuration leaves that key out. An array given in
/// configuration replaces its default instead of adding to it, so setting
/// Agent:BillingSessionWarningMinutesBeforeEnd to [10] yields [10], not [15, 5, 1, 10].
/// </summary>
public sealed class AgentOptions { public int ReconnectMinMs { get; set; } = 1000; public int ReconnectMaxMs { get; set; } = 60000; public int HeartbeatIntervalSeconds { get; set; } = 15; public int ExpectedRelayOfflineTimeoutSeconds { get; set; } = 45; public int RelayTcpKeepAliveTimeSeconds { get; set; } = 30; public int RelayTcpKeepAliveIntervalSeconds { get; set; } = 10; public bool RelayTlsEnabled { get; set; } = true; public string RelayTlsServerName { get; set; } = "relay.example"; public string RdpHost { get; set; } = "127.0.0.1"; public int RdpPort { get; set; } = 3389; public string BillingEntitlementApiBaseUrl { get; set; } = ""; public string BillingInternalApiKey { get; set; } = ""; public string DeviceCertificateThumbprint { get; set; } = ""; public int BillingEntitlementCacheSeconds { get; set; } = 120; public int BillingFreeMaxConcurrentSessions { get; set; } = 1; public int BillingFreeMaxSessionDurationMinutes { get; set; } = 60; public int BillingFreeSessionCooldownMinutes { get; set; } = 5; public int[] BillingSessionWarningMinutesBeforeEnd { get; set; } = [15, 5, 1]; public ScreenViewSecurityPolicy ScreenViewSecurityPolicy { get; set; } = new(); public string[] WebRtcStunUrls { get; set; } = Array.Empty<string>(); public bool RdpIdentityEnforcementEnabled { get; set; } = true; public int RdpIdentityEnforcementPollIntervalSeconds { get; set; } = 2; public int RdpIdentityEnforcementGraceSeconds { get; set; } = 90;
    /// <summary>Linux-only: reserved for ScreenView-first packaging; default false (terminal MVP only).</summary>
    public bool LinuxScreenViewEnabled { get; set; } = false;
    /// <summary>
    /// Like the Linux-only flags around it, this is off by default and copied into the host options
    /// by AgentHostRunner.
    /// </summary>
    public bool LinuxFileManagerEnabled { get; set; } = false;

    /// <summary>Linux-only: secondary terminal-only agent (no ScreenView / FileManager). Independent of <see cref="LinuxScreenViewEnabled"/>.</summary>
    public bool LinuxTerminalOnly { get; set; } = false;

    /// <summary>Linux-only: dedicated local user under which terminal-only sessions run; empty = the agent service account.</summary>
    public string LinuxTerminalUser { get; set; } = "";
}
