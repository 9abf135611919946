namespace ZenroTec.Agent;

/// <summary>
/// Launches a shell under the active interactive Windows user session so that
/// the spawned process has the user's token (RDP-friendly identity) and can be
/// supervised by ZenroTec (kill, cwd, environment).
/// </summary>
public interface ITerminalSessionLauncher
{
    /// <summary>
    /// Starts a shell by the given shellId and returns the process handle for supervision.
    /// </summary>
    Task<ITerminalSessionProcess> StartAsync(string shellId, CancellationToken cancellationToken);

    /// <summary>
    /// Launches an unelevated, per-connection standalone terminal owned by the local active user.
    /// Implementations must refuse to spawn this process as SYSTEM/no-user.
    /// </summary>
    Task<ITerminalSessionProcess> StartStandaloneAsync(string shellId, CancellationToken cancellationToken)
        => throw new TerminalUserSessionUnavailableException();
}

/// <summary>
/// Thrown when no interactive Windows user is logged in (headless agent,
/// service-only install) and we cannot start a process under a user token.
/// </summary>
public sealed class TerminalUserSessionUnavailableException : InvalidOperationException
{
    /// <summary>
    /// The fixed message lets callers recognise this condition by its text code.
    /// </summary>
    public TerminalUserSessionUnavailableException()
        : base("terminal_user_session_unavailable")
    {
    }
}
