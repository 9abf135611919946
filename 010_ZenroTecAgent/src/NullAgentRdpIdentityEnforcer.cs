/*
 * Implements IAgentRdpIdentityEnforcer with methods that do nothing, and the shared Instance
 * serves wherever no enforcement is wanted.
 */
namespace ZenroTec.Agent;

/// <summary>No-op RDP identity enforcer.</summary>
public sealed class NullAgentRdpIdentityEnforcer : IAgentRdpIdentityEnforcer
{
    public static NullAgentRdpIdentityEnforcer Instance { get; } = new();

    public void BeginWatch(Guid zenroTecSessionId, string connectionId)
    {
    }

    public void EndWatch(Guid zenroTecSessionId)
    {
    }
}
