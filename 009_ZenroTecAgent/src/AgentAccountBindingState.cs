/*
 * Immutable snapshot of whether the agent is bound to an account, with its plan, status text, and
 * bind and sync times.
 */
namespace ZenroTec.Agent;

public sealed class AgentAccountBindingState
{
    public bool IsAccountBound { get; init; }

    public string AccountPlan { get; init; } = "";

    public string AccountStatusText { get; init; } = "";

    public DateTimeOffset? AccountBoundUtc { get; init; }

    public DateTimeOffset? AccountSyncUtc { get; init; }
}
