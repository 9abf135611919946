/*
 * Defines an RDP readiness report as a list of issues, each pairing a level with a message.
 */
using System.Net.Sockets;
using Microsoft.Win32;

namespace ZenroTec.Agent;
internal sealed record AgentRdpReadinessIssue(AgentRdpReadinessLevel Level, string Message);
internal sealed class AgentRdpReadinessReport
{
    public IReadOnlyList<AgentRdpReadinessIssue> Issues { get; init; } = Array.Empty<AgentRdpReadinessIssue>();
}
