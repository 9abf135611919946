/*
 * Declares the two interfaces used for GNOME RDP credential setup: an interactive session that
 * waits for byte prompts, writes lines and reports success, and a process runner.
 */
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Linux;

/// <summary>
/// Being IDisposable, a session must be disposed by whoever holds it.
/// </summary>
internal interface IGnomeRdpCredentialSession : IDisposable
{
    Task WaitPromptAsync(byte[] prompt, CancellationToken token);
    Task WriteAsync(byte[] line, CancellationToken token);
    Task<bool> WaitSuccessAsync(CancellationToken token);
}

internal interface IGnomeRdpProcessRunner
{
    Task<GnomeRdpProcessResult> RunAsync(string executable, string[] arguments,
        CancellationToken cancellationToken);
}
