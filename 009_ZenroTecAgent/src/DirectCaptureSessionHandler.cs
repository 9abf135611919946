using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent;

/// <summary>
/// Capture-mode sessions (screen view, terminal, files, tasks) once admitted: on the direct port
/// the viewer's own connection carries them (<see cref="RunAsync"/>); through the relay the relay
/// client feeds the session's frames in (<see cref="RelayCaptureSession"/>). Both run
/// <see cref="AgentCaptureSession"/>.
/// </summary>
internal static class DirectCaptureSessionHandler
{
    public static async Task RunAsync(
        Stream viewerStream,
        Guid sessionId,
        ViewerRequestPayload request,
        IAgentConnectionNotifier notifier,
        ILogger logger,
        AgentEntitlement? entitlement,
        TimeSpan sessionDurationLimit,
        DateTimeOffset sessionOpenedUtc,
        IReadOnlyList<int> sessionWarningMinutesBeforeEnd,
        AgentOptions options,
        IAgentPlatformServices platform,
        CancellationToken cancellationToken,
        ITerminalSessionLauncher? terminalSessionLauncher = null)
    {
        using var writeLock = new SemaphoreSlim(1, 1);
        var session = new AgentCaptureSession(
            sessionId,
            viewerStream,
            writeLock,
            async ct =>
            {
                while (true)
                {
                    var read = await FrameIo.ReadFrameOwnedAsync(viewerStream, ct).ConfigureAwait(false);
                    if (read is null)
                        return null;
                    using (read.Value.Owner)
                    {
                        // Frames of another session on this connection are not this session's.
                        if (read.Value.Frame.SessionId != sessionId && read.Value.Frame.SessionId != Guid.Empty)
                            continue;
                        return (read.Value.Frame.MessageType, read.Value.Frame.Payload.ToArray());
                    }
                }
            },
            request.LaunchMode ?? ViewerLaunchModes.Capture,
            CaptureNegotiation.Negotiate(request.CaptureCapabilities, request.CaptureMaxLongEdge),
            options,
            logger,
            terminalSessionLauncher,
            new AgentControlClient())
        {
            Heartbeat = () => notifier.SessionHeartbeat(sessionId)
        };

        // The caller closes the session with the notifier (its final block) whatever happens here.
        await session.RunAsync(
            sessionDurationLimit,
            sessionOpenedUtc,
            sessionWarningMinutesBeforeEnd,
            () => notifier.SessionOpened(sessionId, request.ConnectionId?.Trim() ?? "", request.ViewerMachineName?.Trim() ?? "", request.ViewerUserName?.Trim() ?? ""),
            cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// A capture-mode session opened through the relay: the relay client posts the session's frames
/// here and the session writes its answers to the relay connection under the relay write lock.
/// </summary>
internal sealed class RelayCaptureSession
{
    private readonly Channel<(MessageType Type, byte[] Payload)> _inbound =
        Channel.CreateBounded<(MessageType, byte[])>(new BoundedChannelOptions(256) { SingleReader = true });

    /// <summary>Queues one frame from the relay; waits while the session is behind, so a fast sender is held back.</summary>
    public ValueTask PostAsync(MessageType type, ReadOnlyMemory<byte> payload, CancellationToken ct)
        => _inbound.Writer.WriteAsync((type, payload.ToArray()), ct);

    /// <summary>The relay ended the session or the connection is gone.</summary>
    public void Complete() => _inbound.Writer.TryComplete();

    public Task RunAsync(
        Guid sessionId,
        OpenSessionPayload open,
        Stream relayStream,
        SemaphoreSlim relayWrite,
        IAgentConnectionNotifier notifier,
        ILogger logger,
        AgentEntitlement entitlement,
        AgentOptions options,
        ITerminalSessionLauncher? terminalSessionLauncher,
        CancellationToken cancellationToken)
    {
        var session = new AgentCaptureSession(
            sessionId,
            relayStream,
            relayWrite,
            async ct =>
            {
                while (await _inbound.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                {
                    if (_inbound.Reader.TryRead(out var frame))
                        return frame;
                }

                return null;
            },
            open.Mode,
            CaptureNegotiation.Negotiate(open.CaptureCapabilities, open.CaptureMaxLongEdge),
            options,
            logger,
            terminalSessionLauncher,
            new AgentControlClient(),
            open.CaptureTargetSessionId,
            open.DesktopSessionId,
            open.WebrtcSignalingTicket)
        {
            Heartbeat = () => notifier.SessionHeartbeat(sessionId)
        };

        // Same rule as the direct port: at least 1 minute, Zero for unlimited.
        var limit = entitlement.IsUnlimitedDuration ? TimeSpan.Zero : TimeSpan.FromMinutes(Math.Max(1, entitlement.MaxSessionDurationMinutes));
        return session.RunAsync(
            limit,
            DateTimeOffset.UtcNow,
            options.BillingSessionWarningMinutesBeforeEnd,
            () => notifier.SessionOpened(sessionId, open.ConnectionId?.Trim() ?? "", open.ViewerMachineName ?? "", open.ViewerUserName ?? "", open.CaptureTargetSessionId),
            cancellationToken);
    }
}
