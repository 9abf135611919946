/*
 * Recognises the two command-line modes handled here: a bare ctl argument for the control proxy,
 * and export-connection-file with its options parsed into a LinuxExportCommandOptions.
 */
namespace ZenroTec.Agent.Linux;

internal sealed class LinuxExportCommandOptions
{
    public string OutputPath { get; init; } = "";

    public string Password { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string RdpUserName { get; init; } = "";

    /// <summary>
    /// Null when the flag is absent and true when it is present; there is no way to pass false.
    /// </summary>
    public bool? RdpUseRedirectionServerName { get; init; }
}

internal static class LinuxCommandLine
{
    /// <summary>
    /// Matches only when ctl is the sole argument, in any letter case.
    /// </summary>
    public static bool IsControlProxy(string[] args)
        => args.Length == 1 && string.Equals(args[0], "ctl", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false for any other first argument. Once the subcommand is recognised, it throws
    /// with the usage text if the output or password value is blank.
    /// </summary>
    public static bool TryParseExport(string[] args, out LinuxExportCommandOptions options)
    {
        options = new LinuxExportCommandOptions();
        if (args.Length == 0 || !string.Equals(args[0], "export-connection-file", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var outputPath = "";
        var password = "";
        var displayName = "";
        var rdpUserName = "";
        bool? useRedirectionServerName = null;
        // Unknown arguments are ignored, and a repeated option keeps its last value. An option at
        // the end with no value becomes empty, so export-connection-file --output a --password
        // throws the usage error.
        for (var index = 1; index < args.Length; index++)
        {
            switch (args[index])
            {
                case "--output":
                    outputPath = index + 1 < args.Length ? args[++index] : "";
                    break;
                case "--password":
                    password = index + 1 < args.Length ? args[++index] : "";
                    break;
                case "--display-name":
                    displayName = index + 1 < args.Length ? args[++index] : "";
                    break;
                case "--rdp-user-name":
                    rdpUserName = index + 1 < args.Length ? args[++index] : "";
                    break;
                case "--rdp-use-redirection-server-name":
                    useRedirectionServerName = true;
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(outputPath) ||
            string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException(
                "Usage: export-connection-file --output <path> --password <file-password> [--display-name <name>] [--rdp-user-name <name>] [--rdp-use-redirection-server-name]");
        }

        // Only the RDP user name is trimmed here; the display name is trimmed later by the
        // exporter.
        options = new LinuxExportCommandOptions
        {
            OutputPath = outputPath,
            Password = password,
            DisplayName = displayName,
            RdpUserName = rdpUserName.Trim(),
            RdpUseRedirectionServerName = useRedirectionServerName
        };
        return true;
    }
}
