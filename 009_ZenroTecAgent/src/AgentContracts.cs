using ZenroTec.Protocol;

namespace ZenroTec.Agent;

/// <summary>
/// What the agent host needs from the program that runs it (Windows service, Linux daemon): the
/// connection registry, the relay registration state and the live session list.
/// </summary>
public interface IAgentConnectionNotifier
{
    /// <summary>Called once the relay accepted the agent; the token is what viewers need.</summary>
    void SetRegistered(string viewerToken);

    void SetDisconnected();

    bool IsConnectionAllowed(string connectionId);

    AgentConnectionAccessState GetConnectionAccessState(string connectionId);

    void EnsureAccountCloudConnectionRegistered();

    void SessionOpened(Guid sessionId, string connectionId, string remoteMachineName = "", string remoteUserName = "", int captureTargetWindowsSessionId = 0);

    void SessionHeartbeat(Guid sessionId);

    void SessionClosed(Guid sessionId);

    int GetActiveSessionCount();

    bool TryDequeueKick(out Guid sessionId);

    ValueTask WaitForKickAsync(CancellationToken cancellationToken);

    void RegisterSessionKickCancellation(Guid sessionId, CancellationTokenSource cancellation);

    void UnregisterSessionKickCancellation(Guid sessionId);

    void RequestRdpIdentityViolationKick(Guid sessionId, string reasonCode);
}

/// <summary>Machine facts that differ between Windows and Linux.</summary>
public interface IAgentPlatformServices
{
    string GetAgentId();

    string GetRdpHost(AgentOptions options);

    int GetRdpPort(AgentOptions options);

    /// <summary>null when it cannot be known.</summary>
    bool? GetRemoteDesktopEnabled(AgentOptions options);

    long? GetTotalPhysicalMemoryBytes();
}

/// <summary>Where the agent keeps its options and state files.</summary>
public interface IAgentPathLayout
{
    string GetOptionsPath();

    string GetConnectionRegistryPath();

    string GetStateRoot();

    string GetViewerTokenPath();
}

public interface IAgentTelemetryProvider
{
    AgentConnectionTelemetry? GetConnectionTelemetry();
}

/// <summary>Watches that an RDP session logs on as the user its connection names.</summary>
public interface IAgentRdpIdentityEnforcer
{
    void BeginWatch(Guid zenroTecSessionId, string connectionId);

    void EndWatch(Guid zenroTecSessionId);
}

/// <summary>
/// A shell started by <see cref="ITerminalSessionLauncher"/>, driven by the capture session
/// handler's terminal channel. Disposing it ends the shell.
/// </summary>
public interface ITerminalSessionProcess : IAsyncDisposable
{
    /// <summary>The shell's terminal: writes are its input; reads give its output and end (0) once it is gone.</summary>
    Stream Stream { get; }

    /// <summary>Completes with the shell's exit code.</summary>
    Task<int> Exited { get; }

    /// <summary>The viewer's character grid.</summary>
    void Resize(int columns, int rows);
}

public enum AgentConnectionAccessState
{
    Allowed,
    MissingConnectionId,
    UnknownConnection,
    Revoked,
}
