namespace ZenroTec.Update;

/// <summary>Answer of <c>GET api/updates/{product}/check</c>; no <see cref="LatestVersion"/> or <see cref="DownloadUrl"/> means nothing to install.</summary>
public sealed class UpdateCheckResponse
{
    public string? LatestVersion { get; set; }

    /// <summary>Absolute, or relative to the client's base address.</summary>
    public string? DownloadUrl { get; set; }

    /// <summary>Hex SHA-256 of the package; blank: not checked.</summary>
    public string? Sha256 { get; set; }

    /// <summary><see cref="UpdatePackageKinds"/>; blank: the client's own default.</summary>
    public string? PackageKind { get; set; }
}

/// <summary>Body of <c>POST api/updates/{product}/heartbeat</c>.</summary>
public sealed class UpdateHeartbeatRequest
{
    public string Product { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientName { get; set; } = "";
    public string CurrentVersion { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string OSVersion { get; set; } = "";
    public DateTimeOffset SeenUtc { get; set; }

    /// <summary>Last <c>data/update-result.json</c>, if any.</summary>
    public UpdateInstallResult? LastUpdateResult { get; set; }
}

/// <summary>Body of <c>POST api/agent-logs/push</c>.</summary>
public sealed class LogBatchPushRequest
{
    /// <summary><see cref="LogSourceApps"/>.</summary>
    public string SourceApp { get; set; } = "";
    public List<LogBatchPushItem> Items { get; set; } = [];
}
