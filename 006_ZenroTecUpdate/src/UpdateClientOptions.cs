namespace ZenroTec.Update;

/// <summary>
/// Settings of one update client (viewer, agent, linux-agent) as <see cref="UpdateClientService"/> reads them:
/// server address and key, who is asking, where the installed product lives and how it is restarted.
/// </summary>
public sealed class UpdateClientOptions
{
    /// <summary>Base address of the update server; routes <c>api/updates/{product}/...</c> are relative to it.</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>Sent in <see cref="UpdateApiConstants.ApiKeyHeaderName"/>.</summary>
    public string ApiKey { get; set; } = "";

    /// <summary><see cref="UpdateApiConstants.ViewerProduct"/>, <see cref="UpdateApiConstants.AgentProduct"/> or <see cref="UpdateApiConstants.LinuxAgentProduct"/>.</summary>
    public string Product { get; set; } = "";

    public string ClientId { get; set; } = "";

    public string ClientName { get; set; } = "";

    public string CurrentVersion { get; set; } = "";

    public string MachineName { get; set; } = "";

    public string OSVersion { get; set; } = "";

    /// <summary>Install folder: zip packages are overlaid onto it, <c>data/update-result.json</c> lives under it.</summary>
    public string ApplicationDirectory { get; set; } = "";

    /// <summary>Program started again after a zip update; its file name finds the content root in the archive.</summary>
    public string ExecutablePath { get; set; } = "";

    /// <summary>Process the updater waits for before it touches files.</summary>
    public int ProcessId { get; set; }

    /// <summary>Used when the server's answer names no package kind.</summary>
    public string? PackageKind { get; set; }

    /// <summary>Viewer installer (<c>ZenroTec.UpdateInstaller.exe</c>); default: next to the application.</summary>
    public string? UpdateInstallerPath { get; set; }

    public string? WindowsServiceName { get; set; }

    public bool RestartWindowsServiceAfterUpdate { get; set; }

    /// <summary><c>linux-x64</c> / <c>linux-arm64</c>; null: from the running process.</summary>
    public string? LinuxRuntime { get; set; }

    /// <summary><c>deb</c> / <c>rpm</c>; blank: from <c>/etc/os-release</c>.</summary>
    public string? LinuxPackageFormat { get; set; }

    /// <summary>systemd unit restarted by the update script; blank: <c>zenrotec-agent</c>.</summary>
    public string? LinuxServiceName { get; set; }

    /// <summary>Script copied into the work folder and run under <c>systemd-run</c>.</summary>
    public string? LinuxUpdateScriptPath { get; set; }
}
