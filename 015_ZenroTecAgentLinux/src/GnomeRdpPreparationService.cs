using System.Net;
using ZenroTec.Agent.Control;

namespace ZenroTec.Agent.Linux;

/// <summary>
/// Reports whether GNOME Remote Login (system gnome-remote-desktop) can serve the agent's RDP
/// endpoint: unit state from systemctl, RDP settings from <c>grdctl --system status</c>, the
/// listener from the local listener table. Nothing is changed and no login is tried, so the
/// gateway identity is never verified.
/// </summary>
internal sealed class GnomeRdpPreparationService
{
    private readonly IAgentPlatformServices _platform;
    private readonly IGnomeRdpProcessRunner _runner;

    public GnomeRdpPreparationService(IAgentPlatformServices platform)
        : this(platform, new GnomeRdpProcessRunner())
    {
    }

    internal GnomeRdpPreparationService(IAgentPlatformServices platform, IGnomeRdpProcessRunner runner)
    {
        _platform = platform;
        _runner = runner;
    }

    public async Task<AgentControlResponse> GetStatusAsync(AgentOptions options, CancellationToken cancellationToken)
    {
        var status = new GnomeRdpStatusDto
        {
            RdpHost = _platform.GetRdpHost(options),
            RdpPort = _platform.GetRdpPort(options),
            PassiveListenerPresent = _platform.GetRemoteDesktopEnabled(options),
            SupportsRemoteApp = false,
            GatewayIdentityVerified = false
        };

        var unit = await _runner.RunAsync(
            "/usr/bin/systemctl",
            ["--no-ask-password", "show", "--property=ActiveState", "--value", "gnome-remote-desktop.service"],
            cancellationToken).ConfigureAwait(false);
        status.ServiceActive = unit.Code == "ok" ? unit.Output.Trim() == "active" : null;

        var grd = await _runner.RunAsync("/usr/bin/grdctl", ["--system", "status"], cancellationToken).ConfigureAwait(false);
        if (grd.Code != "ok")
        {
            status.Code = "auth_mode_unknown";
            return new AgentControlResponse { Ok = true, Message = "ok", GnomeRdpStatus = status };
        }

        ApplyGrdctlStatus(status, grd.Output);
        if (status.CredentialsAuthenticationSupported == false || status.KerberosAuthenticationEnabled == true)
        {
            status.Code = "auth_mode_unsupported";
        }
        else
        {
            status.Ready = IsLoopback(status.RdpHost)
                           && status.ServiceActive == true
                           && status.Enabled == true
                           && status.GnomePort == status.RdpPort
                           && status.TlsCertificateConfigured == true
                           && status.TlsKeyConfigured == true
                           && status.PassiveListenerPresent == true
                           && status.GatewayUsernamePresent == true
                           && status.GatewayPasswordPresent == true;
            status.Code = status.Ready ? "infrastructure_ready_identity_unverified" : "not_ready";
        }

        return new AgentControlResponse { Ok = true, Message = "ok", GnomeRdpStatus = status };
    }

    /// <summary>
    /// Reads the "RDP:" block of grdctl's status ("Key: value" lines). Credentials are shown as
    /// "(hidden)" when set and "(empty)" when not. A grdctl that names no authentication methods
    /// knows only credentials, without Kerberos.
    /// </summary>
    internal static void ApplyGrdctlStatus(GnomeRdpStatusDto status, string output)
    {
        var inRdp = false;
        string? authMethods = null;
        string? kerberos = null;
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (line.Length > 0 && !char.IsWhiteSpace(line[0]))
            {
                inRdp = line.Trim().Equals("RDP:", StringComparison.OrdinalIgnoreCase);
                continue;
            }

            var separator = line.IndexOf(':');
            if (!inRdp || separator < 0)
                continue;
            var key = line[..separator].Trim().ToLowerInvariant();
            var value = line[(separator + 1)..].Trim();
            switch (key)
            {
                case "status":
                    status.Enabled = value.Equals("enabled", StringComparison.OrdinalIgnoreCase);
                    break;
                case "port":
                    status.GnomePort = int.TryParse(value, out var port) ? port : null;
                    break;
                case "tls certificate":
                    status.TlsCertificateConfigured = IsSet(value);
                    break;
                case "tls key":
                    status.TlsKeyConfigured = IsSet(value);
                    break;
                case "username":
                    status.GatewayUsernamePresent = IsSet(value);
                    break;
                case "password":
                    status.GatewayPasswordPresent = IsSet(value);
                    break;
                case "authentication methods" or "auth methods":
                    authMethods = value.ToLowerInvariant();
                    break;
                default:
                    if (key.Contains("kerberos", StringComparison.Ordinal))
                        kerberos = value.ToLowerInvariant();
                    break;
            }
        }

        status.CredentialsAuthenticationSupported = authMethods is null || authMethods.Contains("credentials", StringComparison.Ordinal);
        status.KerberosAuthenticationEnabled = kerberos is not null
            ? kerberos is "enabled" or "yes" or "true"
            : authMethods?.Contains("kerberos", StringComparison.Ordinal) ?? false;
    }

    private static bool IsSet(string value)
        => value.Length > 0 && !value.Equals("(empty)", StringComparison.OrdinalIgnoreCase);

    private static bool IsLoopback(string host)
        => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
           || (IPAddress.TryParse(host, out var address) && IPAddress.IsLoopback(address));
}
