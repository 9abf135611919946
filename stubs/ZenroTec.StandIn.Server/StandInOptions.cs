// Stand-in for the maker's relay / control / portal / update servers: the server's own settings. They come
// from the command line (or appsettings.json / ZENROTEC_STANDIN_* variables), never from the product.
namespace ZenroTec.StandIn.Server;

public sealed class StandInOptions
{
    /// <summary>Address every listener binds to.</summary>
    public string Bind { get; set; } = "127.0.0.1";

    /// <summary>Relay TCP port (frames as 005 <c>FrameIo</c> defines them).</summary>
    public int RelayPort { get; set; } = 17890;

    /// <summary>Plain HTTP port for the portal, control and update routes.</summary>
    public int HttpPort { get; set; } = 5080;

    /// <summary>HTTPS port for the same routes (the control API host); used only with a certificate.</summary>
    public int HttpsPort { get; set; } = 443;

    /// <summary>PEM certificate (with <see cref="KeyPath"/>) or PFX: TLS for the relay and HTTPS; none = plain relay, no HTTPS.</summary>
    public string CertPath { get; set; } = "";

    public string KeyPath { get; set; } = "";

    /// <summary>Secret agents prove with <c>AgentEnrollmentProof</c>; required.</summary>
    public string EnrollmentSecret { get; set; } = "";

    /// <summary>Value of <c>X-ZenroTec-Internal-Key</c> the agent portal routes accept; blank = those routes answer 401.</summary>
    public string InternalApiKey { get; set; } = "";

    /// <summary>Value of <c>X-ZenroTec-Update-Key</c> the update routes accept; blank = those routes answer 401.</summary>
    public string UpdateApiKey { get; set; } = "";

    /// <summary>Folder of update packages: <c>&lt;product&gt;/&lt;version&gt;[-&lt;runtime&gt;].&lt;zip|msi|deb|rpm&gt;</c>.</summary>
    public string UpdatesPath { get; set; } = "";

    /// <summary>Relay host and port written into profiles the portal hands out.</summary>
    public string PublicRelayHost { get; set; } = "127.0.0.1";

    public int PublicRelayPort { get; set; }

    /// <summary>
    /// When set, the agents' LAN endpoints are handed out with this host (e.g. 127.0.0.1 when the agent runs on
    /// this machine), so a run dials nothing but this machine.
    /// </summary>
    public string DirectEndpointHost { get; set; } = "";

    internal static readonly Dictionary<string, string> SwitchMappings = new()
    {
        ["--bind"] = "StandIn:Bind",
        ["--relay-port"] = "StandIn:RelayPort",
        ["--http-port"] = "StandIn:HttpPort",
        ["--https-port"] = "StandIn:HttpsPort",
        ["--cert"] = "StandIn:CertPath",
        ["--key"] = "StandIn:KeyPath",
        ["--enrollment-secret"] = "StandIn:EnrollmentSecret",
        ["--internal-api-key"] = "StandIn:InternalApiKey",
        ["--update-api-key"] = "StandIn:UpdateApiKey",
        ["--updates"] = "StandIn:UpdatesPath",
        ["--public-relay-host"] = "StandIn:PublicRelayHost",
        ["--public-relay-port"] = "StandIn:PublicRelayPort",
        ["--direct-endpoint-host"] = "StandIn:DirectEndpointHost",
    };
}
