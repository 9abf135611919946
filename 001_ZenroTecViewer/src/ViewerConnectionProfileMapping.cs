using ZenroTec.ConnectionFile;

namespace ZenroTec.Viewer;

/// <summary>
/// From a portal or connection-file profile to the session's parameters and launch mode (moved out
/// of App so the non-UI services and their tests use the same mapping).
/// </summary>
internal static class ViewerConnectionProfileMapping
{
    /// <summary>
    /// Callers must validate the profile first, because TargetAgentId is trimmed without a null
    /// check. Most strings are trimmed, with null turned into an empty string. The load-balance
    /// info, remote-application file, command line, icon, shell working directory and alternate
    /// shell are passed through untrimmed.
    /// </summary>
    internal static ViewerConnectionParams BuildConnectionParams(ConnectionProfile profile)
    {
        return new ViewerConnectionParams(
            profile.RelayHost?.Trim() ?? "",
            profile.RelayPort,
            profile.TargetAgentId.Trim(),
            profile.Token?.Trim() ?? "",
            profile.DisplayName?.Trim() ?? "",
            profile.ConnectionId?.Trim() ?? "",
            profile.RdpUserName?.Trim() ?? "",
            profile.RdpFullScreen,
            profile.RdpDesktopWidth,
            profile.RdpDesktopHeight,
            profile.RdpAdmin,
            profile.RdpPromptForCredentials,
            profile.RdpRedirectPrinters,
            profile.RdpLaunchMode,
            profile.RdpRedirectClipboard,
            profile.RdpRedirectDrives,
            profile.RdpDrivesToRedirect?.Trim() ?? "",
            profile.RdpAudioMode,
            profile.RdpAudioCapture,
            profile.RdpVideoCapture,
            profile.RdpUseMultiMon,
            profile.RdpSelectedMonitors?.Trim() ?? "",
            profile.RdpSmartSizing,
            profile.RdpDynamicResolution,
            profile.RdpDisplayConnectionBar,
            profile.RdpAuthenticationLevel,
            profile.RdpEnableCredSspSupport,
            profile.RdpDomain?.Trim() ?? "",
            profile.RdpAutoReconnect,
            profile.RdpCompression,
            profile.RdpNetworkAutoDetect,
            profile.RdpBandwidthAutoDetect,
            profile.RdpVideoPlaybackMode,
            profile.RdpConnectionType,
            profile.RdpGatewayHostName?.Trim() ?? "",
            profile.RdpGatewayUsageMethod,
            profile.RdpGatewayCredentialsSource,
            profile.RdpGatewayProfileUsageMethod,
            profile.RdpLoadBalanceInfo ?? "",
            profile.RdpWorkspaceId?.Trim() ?? "",
            profile.RdpRemoteApplicationProgram?.Trim() ?? "",
            profile.RdpRemoteApplicationName?.Trim() ?? "",
            profile.RdpRemoteApplicationFile ?? "",
            profile.RdpRemoteApplicationCommandLine ?? "",
            profile.RdpRemoteApplicationIcon ?? "",
            profile.RdpRemoteApplicationExpandCommandLine,
            profile.RdpRemoteApplicationExpandWorkingDirectory,
            profile.RdpShellWorkingDirectory ?? "",
            profile.RdpAlternateShell ?? "",
            NormalizeLaunchMode(profile.ViewerTunnelMode, profile.ViewerTunnelMode),
            profile.ScreenViewGrantToken?.Trim() ?? "",
            profile.ScreenViewPinCode?.Trim() ?? "",
            profile.RdpUseRedirectionServerName);
    }

    /// <summary>
    /// Either argument can select a mode, and capture wins over terminal. For example,
    /// ("terminal_standalone", "capture") gives "capture", and (null, null) or any unknown value
    /// gives "rdp".
    /// </summary>
    internal static string NormalizeLaunchMode(string? launchMode, string? profileMode)
    {
        if (string.Equals(launchMode, "capture", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(profileMode, "capture", StringComparison.OrdinalIgnoreCase))
        {
            return "capture";
        }

        if (string.Equals(launchMode, "terminal_standalone", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(profileMode, "terminal_standalone", StringComparison.OrdinalIgnoreCase))
        {
            return "terminal_standalone";
        }

        return "rdp";
    }
}
