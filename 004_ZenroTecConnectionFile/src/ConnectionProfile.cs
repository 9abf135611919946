/*
 * Holds the settings for one remote connection as a plain mutable property bag: the relay endpoint
 * and target agent, access values, a large set of RDP options, the tunnel mode, and screen-view
 * grant fields. No member has logic or validation, so every value a caller sets is kept as given,
 * and any checks must happen where the profile is read.
 */
namespace ZenroTec.ConnectionFile;

/// <summary>
/// Every string property starts as an empty string rather than null, so a new profile can be tested
/// with an emptiness check instead of a null guard.
/// </summary>
public sealed class ConnectionProfile
{
    public string RelayHost { get; set; } = "";
    /// <summary>
    /// Has no initializer, so a new profile holds port 0 until a caller sets one; no range is
    /// checked here.
    /// </summary>
    public int RelayPort { get; set; }
    public string TargetAgentId { get; set; } = "";
    public string Token { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string ConnectionId { get; set; } = "";

    // ── Core RDP launch options ──
    public bool RdpFullScreen { get; set; }
    /// <summary>
    /// Width and height also start at 0, and nothing in the class ties them to RdpFullScreen, so
    /// both can be set at once.
    /// </summary>
    public int RdpDesktopWidth { get; set; }
    public int RdpDesktopHeight { get; set; }
    public string RdpUserName { get; set; } = "";
    public bool RdpAdmin { get; set; }
    public string RdpDrivesToRedirect { get; set; } = "";
    public string RdpSelectedMonitors { get; set; } = "";
    public bool RdpPromptForCredentials { get; set; }
    public bool RdpRedirectPrinters { get; set; }
    /// <summary>
    /// With no initializer this starts as the RdpLaunchMode value numbered 0.
    /// </summary>
    public RdpLaunchMode RdpLaunchMode { get; set; }

    // ── .rdp configuration — redirection ──
    public bool? RdpRedirectClipboard { get; set; }
    /// <summary>
    /// Being nullable, these options can hold null for a setting never chosen, kept apart from an
    /// explicit false; the plain bools above have no such third state.
    /// </summary>
    public bool? RdpRedirectDrives { get; set; }

    // ── .rdp configuration — audio ──
    public RdpAudioPlaybackMode? RdpAudioMode { get; set; }
    public bool? RdpAudioCapture { get; set; }

    // ── .rdp configuration — video ──
    public bool? RdpVideoCapture { get; set; }

    // ── .rdp configuration — display ──
    public bool? RdpUseMultiMon { get; set; }
    public bool? RdpSmartSizing { get; set; }
    public bool? RdpDynamicResolution { get; set; }
    public bool? RdpDisplayConnectionBar { get; set; }

    // ── .rdp configuration — connection ──
    public int? RdpAuthenticationLevel { get; set; }
    /// <summary>
    /// Like the other int? options, this stores any integer with no range check, and null stays
    /// distinct from 0.
    /// </summary>
    public bool? RdpEnableCredSspSupport { get; set; }
    public bool? RdpAutoReconnect { get; set; }
    public bool? RdpCompression { get; set; }
    public bool? RdpNetworkAutoDetect { get; set; }
    public bool? RdpBandwidthAutoDetect { get; set; }
    public bool? RdpVideoPlaybackMode { get; set; }
    public int? RdpConnectionType { get; set; }

    // ── .rdp configuration — gateway ──
    public int? RdpGatewayUsageMethod { get; set; }
    public string RdpGatewayHostName { get; set; } = "";
    public int? RdpGatewayCredentialsSource { get; set; }
    public int? RdpGatewayProfileUsageMethod { get; set; }

    // ── .rdp configuration — domain / load balancer / workspace ──
    public string RdpDomain { get; set; } = "";
    public string RdpLoadBalanceInfo { get; set; } = "";
    public string RdpWorkspaceId { get; set; } = "";

    // ── .rdp configuration — remote application ──
    public string RdpRemoteApplicationProgram { get; set; } = "";
    public string RdpRemoteApplicationName { get; set; } = "";
    public string RdpRemoteApplicationFile { get; set; } = "";
    public string RdpRemoteApplicationCommandLine { get; set; } = "";
    public string RdpRemoteApplicationIcon { get; set; } = "";
    public bool? RdpRemoteApplicationExpandCommandLine { get; set; }
    public bool? RdpRemoteApplicationExpandWorkingDirectory { get; set; }

    // ── .rdp configuration — shell ──
    public string RdpShellWorkingDirectory { get; set; } = "";
    public string RdpAlternateShell { get; set; } = "";
    public bool? RdpUseRedirectionServerName { get; set; }

    // ── Tunnel mode ──
    public string ViewerTunnelMode { get; set; } = "rdp";

    // ── Screen grant ──
    public string ScreenViewGrantToken { get; set; } = "";
    /// <summary>
    /// Like the grant token, this starts empty, and the class sets no format or length rule for the
    /// PIN.
    /// </summary>
    public string ScreenViewPinCode { get; set; } = "";
}
