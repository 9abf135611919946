namespace ZenroTec.Protocol;

/// <summary>Named pipes for host→viewer capture chat JSON (Service agent ↔ interactive viewer host only).</summary>
public static class CaptureChatControlPipeNames
{
    /// <summary>
    /// Pipe names carry a version suffix; both ends must use the same one to connect.
    /// </summary>
    public const string AgentService = @"ZenroTec.Agent.Service.Control.v1";

    public const string ViewerHost = @"ZenroTec.Viewer.Host.Control.v1";
}
