namespace ZenroTec.Agent.Notifier;

internal enum AgentTrayState
{
    Disconnected,
    Connecting,
    Connected
}

internal sealed class AgentServiceStatusDto
{
    public bool IsRunning { get; set; }
    public bool IsConnected { get; set; }
    public string? StatusTitle { get; set; }
    public string? StatusText { get; set; }
    public string? ScreenAccessCode { get; set; }
    public bool IsScreenAccessCodeAvailable { get; set; }
    public string? ScreenAccessCodeStatus { get; set; }
    public bool IsScreenViewPinAvailable { get; set; }
    public string? CurrentScreenViewPin { get; set; }
    public DateTimeOffset? CurrentScreenViewPinExpiresUtc { get; set; }
    public List<PendingScreenViewApprovalDto> PendingScreenViewApprovals { get; set; } = [];
}

internal sealed class PendingScreenViewApprovalDto
{
    public string AttemptId { get; set; } = "";
    public string AccessCode { get; set; } = "";
    public string RequesterEmail { get; set; } = "";
    public string ViewerMachineName { get; set; } = "";
    public string ViewerUserName { get; set; } = "";
    public DateTimeOffset CreatedUtc { get; set; }
    public DateTimeOffset ExpiresUtc { get; set; }
}
