using System.Text.Json.Serialization;

namespace ZenroTec.Protocol;

/// <summary><see cref="MessageType.TerminalResize"/> body: the viewer's character grid.</summary>
public sealed class TerminalResizePayload
{
    [JsonPropertyName("columns")]
    public int Columns { get; set; }

    [JsonPropertyName("rows")]
    public int Rows { get; set; }
}

/// <summary>
/// <see cref="MessageType.TerminalClose"/> body from the agent: why the shell channel ended
/// (<c>exited</c>, or an error code such as <c>permission_denied:command_execution</c>).
/// </summary>
public sealed class TerminalClosePayload
{
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    [JsonPropertyName("exitCode")]
    public int? ExitCode { get; set; }
}

/// <summary>Queries a capture session's viewer sends as <see cref="MessageType.AgentQuery"/> (<see cref="AgentQueryPayload.Query"/>).</summary>
public static class CaptureSessionQueries
{
    /// <summary>The displays and user sessions a screen view can show; answered with <see cref="CaptureTargetsPayload"/>.</summary>
    public const string ListCaptureTargets = "list_capture_targets";

    /// <summary>Capture another display of the running capture (the payload's display fields); no answer.</summary>
    public const string SwitchCapture = "switch_capture";
}
