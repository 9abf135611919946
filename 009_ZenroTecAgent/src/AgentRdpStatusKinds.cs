namespace ZenroTec.Agent;

/// <summary>How serious one RDP readiness finding is.</summary>
internal enum AgentRdpReadinessLevel
{
    Info,
    Warning,
    Critical,
}

/// <summary>Result of resolving a Windows account name to a SID.</summary>
internal enum AccountSidResolveStatus
{
    Success,
    /// <summary>The account does not exist.</summary>
    NotFound,
    /// <summary>The lookup itself failed (e.g. domain controller unreachable).</summary>
    Failed,
}
