// Stand-in for the maker's servers, which are not part of this repository: one program on 127.0.0.1 with the
// relay (TCP 17890), the control API, the portal and the update API, so the agent and viewer parts run against
// something real. See README (stand-in server) for the options and how runs point the code's hosts at it.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using ZenroTec.StandIn.Server;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("ZENROTEC_STANDIN_");
builder.Configuration.AddCommandLine(args, StandInOptions.SwitchMappings);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var options = builder.Configuration.GetSection("StandIn").Get<StandInOptions>() ?? new StandInOptions();
if (string.IsNullOrWhiteSpace(options.EnrollmentSecret))
{
    Console.Error.WriteLine("--enrollment-secret is required (the secret agents prove their enrollment with).");
    return 2;
}

X509Certificate2? certificate = null;
if (!string.IsNullOrWhiteSpace(options.CertPath))
{
    certificate = string.IsNullOrWhiteSpace(options.KeyPath)
        ? X509CertificateLoader.LoadPkcs12FromFile(options.CertPath, null)
        : X509Certificate2.CreateFromPemFile(options.CertPath, options.KeyPath);
}

var bind = IPAddress.Parse(options.Bind);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(bind, options.HttpPort);
    if (certificate is not null)
        // An enrolled agent shows its device certificate instead of the internal key (checked per route).
        kestrel.Listen(bind, options.HttpsPort, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
        {
            ServerCertificate = certificate,
            ClientCertificateMode = ClientCertificateMode.AllowCertificate,
            ClientCertificateValidation = (_, _, _) => true,
        }));
});

var state = new StandInState(options);
var deviceCa = new DeviceCertificateAuthority();
builder.Services.AddSingleton(state);
builder.Services.AddHostedService(services => new RelayServer(state, certificate, services.GetRequiredService<ILogger<RelayServer>>()));

var app = builder.Build();
AgentPortalRoutes.Map(app, state, deviceCa);
ViewerPortalRoutes.Map(app, state);
ViewerLibraryRoutes.Map(app, state);
ControlRoutes.Map(app, state);
UpdateRoutes.Map(app, state);
CaptureChatHub.Map(app, state);
app.Logger.LogInformation("Stand-in server: HTTP {Bind}:{HttpPort}{Https}; relay {Bind}:{RelayPort}",
    options.Bind, options.HttpPort, certificate is null ? "" : $", HTTPS :{options.HttpsPort}", options.Bind, options.RelayPort);
await app.RunAsync();
return 0;
