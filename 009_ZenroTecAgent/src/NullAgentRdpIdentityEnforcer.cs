/*
 * Implements IAgentRdpIdentityEnforcer with watch methods that do nothing, exposed through one
 * shared instance.
 */
namespace ZenroTec.Agent;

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
