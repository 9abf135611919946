namespace ZenroTec.Agent.Control;

/// <summary>Sends one request to the agent service and reads its one reply (null when it gave none).</summary>
public interface IAgentControlClient
{
    Task<AgentControlResponse?> SendAsync(AgentControlRequest request, CancellationToken cancellationToken = default);
}
