/*
 * Creates a new connection profile for this agent and records it in the local connection registry.
 * It then writes the profile as a connection file at the requested path using the given password,
 * and prints that path on success. Errors surface as exceptions, and the viewer token file must
 * exist and hold a non-blank token.
 */
namespace ZenroTec.Agent.Linux;

internal static class LinuxConnectionFileExporter
{
    public static int Run(LinuxExportCommandOptions options)
    {
        var platform = LinuxPlatformServices.Instance;
        var registry = new AgentConnectionRegistry(
            platform.GetConnectionRegistryPath(),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<AgentConnectionRegistry>.Instance,
            false);
        var tokenPath = platform.GetViewerTokenPath();
        if (!File.Exists(tokenPath))
        {
            throw new InvalidOperationException($"Viewer token file not found: {tokenPath}");
        }

        // Surrounding whitespace, such as a trailing newline, is trimmed off the token before use.
        var viewerToken = File.ReadAllText(tokenPath).Trim();
        if (string.IsNullOrWhiteSpace(viewerToken))
        {
            throw new InvalidOperationException($"Viewer token file is empty: {tokenPath}");
        }

        // Each export gets a fresh 32-hex-digit id, so repeated exports add separate registry
        // entries instead of replacing one.
        var connectionId = Guid.NewGuid().ToString("N");
        var displayName = string.IsNullOrWhiteSpace(options.DisplayName)
            ? Environment.MachineName
            : options.DisplayName.Trim();

        // The relay host and port are fixed, credentials are always prompted for, and the RDP user
        // name is normalised against the machine name.
        var profile = new ZenroTec.ConnectionFile.ConnectionProfile
        {
            RelayHost = "relay.example",
            RelayPort = 17890,
            TargetAgentId = platform.GetAgentId(),
            Token = viewerToken,
            DisplayName = displayName,
            ConnectionId = connectionId,
            RdpUserName = ZenroTec.ConnectionFile.RdpIdentityNormalizer.NormalizeLocalUserName(options.RdpUserName, Environment.MachineName),
            RdpDomain = ZenroTec.ConnectionFile.RdpIdentityNormalizer.NormalizeLocalDomain("", Environment.MachineName),
            RdpPromptForCredentials = true,
            RdpEnableCredSspSupport = true,
            RdpUseRedirectionServerName = options.RdpUseRedirectionServerName
        };
        // The registry entry, holding the same profile serialised as JSON, is written before the
        // file.
        registry.AddOrReplace(new AgentConnectionRegistryItem
        {
            ConnectionId = connectionId,
            DisplayName = displayName,
            CreatedUtc = DateTimeOffset.UtcNow.ToString("O"),
            ProfileJson = System.Text.Json.JsonSerializer.Serialize(profile)
        });

        // A bare file name has no directory part, so no directory is created for it.
        var directory = Path.GetDirectoryName(options.OutputPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Blocks on the async writer because Run itself is synchronous.
        ConnectionFileKmsWriter
            .WriteFileAsync(options.OutputPath, profile, platform.GetAgentId(), options.Password)
            .GetAwaiter()
            .GetResult();
        Console.WriteLine(options.OutputPath);
        return 0;
    }
}
