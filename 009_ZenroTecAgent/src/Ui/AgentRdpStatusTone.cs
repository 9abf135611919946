namespace ZenroTec.Agent.Ui;

/// <summary>Colour of the RDP user status line under the user field.</summary>
public enum AgentRdpStatusTone
{
    Neutral,
    Ok,
    Warning,
    Critical,
}
