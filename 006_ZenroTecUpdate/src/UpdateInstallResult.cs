namespace ZenroTec.Update;

/// <summary>
/// Outcome of an install attempt, written by the updater (012), the viewer installer (013), the PowerShell
/// and Linux helpers to <c>data/update-result.json</c>; PascalCase JSON.
/// </summary>
public sealed class UpdateInstallResult
{
    public UpdateInstallResult()
    {
    }

    public UpdateInstallResult(bool success, string version, string message, DateTimeOffset timestampUtc)
    {
        Success = success;
        Version = version;
        Message = message;
        TimestampUtc = timestampUtc;
    }

    public bool Success { get; set; }
    public string Version { get; set; } = "";
    public string Message { get; set; } = "";
    public DateTimeOffset TimestampUtc { get; set; }
}
