using Microsoft.Extensions.Logging.Abstractions;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Sessions.Tests;

/// <summary>The capture-mode session's end by its plan's time limit; its request when the helper's first frame is late.</summary>
public sealed class CaptureSessionLimitTests
{
    [Fact]
    public async Task Time_limit_ends_the_session_with_the_limit_error_then_a_close()
    {
        await using var link = await FrameLink.CreateAsync();
        var opened = false;
        var session = new AgentCaptureSession(
            Guid.NewGuid(),
            link.Served,
            new SemaphoreSlim(1, 1),
            async ct =>
            {
                var read = await FrameIo.ReadFrameOwnedAsync(link.Served, ct);
                if (read is null)
                    return null;
                using (read.Value.Owner)
                    return (read.Value.Frame.MessageType, read.Value.Frame.Payload.ToArray());
            },
            ViewerLaunchModes.TaskManager,
            negotiated: null,
            new AgentOptions(),
            NullLogger.Instance,
            terminalLauncher: null,
            new NoService());

        var run = session.RunAsync(TimeSpan.FromSeconds(1), DateTimeOffset.UtcNow, [], () => opened = true, CancellationToken.None);

        Assert.Equal(MessageType.SessionOpened, (await link.ReceiveAsync()).Type);
        Assert.True(opened);
        var error = await link.ReceiveAsync<ErrorPayload>(MessageType.Error);
        Assert.Equal(ViewerErrorCodes.FreeSessionTimeLimit, error.Code);
        Assert.Equal(MessageType.CloseSession, (await link.ReceiveAsync()).Type);
        await run.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Start_watchdog_asks_the_service_for_the_bounded_recovery_of_the_helper_it_watched()
    {
        var sessionId = Guid.NewGuid();
        var service = new NoService();
        var session = new AgentCaptureSession(sessionId, Stream.Null, new SemaphoreSlim(1, 1), _ => ValueTask.FromResult<(MessageType, byte[])?>(null),
            ViewerLaunchModes.Capture, negotiated: null, new AgentOptions(), NullLogger.Instance, terminalLauncher: null, service);

        Assert.False(await session.RecoverCaptureStartupAsync(4242));
        var request = Assert.Single(service.Requests);
        Assert.Equal(("recover_capture_startup", sessionId.ToString("N"), (int?)4242), (request.Command, request.SessionId, request.ExpectedCaptureProcessId));
    }

    private sealed class NoService : IAgentControlClient
    {
        public List<AgentControlRequest> Requests { get; } = [];

        public Task<AgentControlResponse?> SendAsync(AgentControlRequest request, CancellationToken cancellationToken = default)
        {
            Requests.Add(request);
            return Task.FromResult<AgentControlResponse?>(new AgentControlResponse { Ok = false, Message = "no_service" });
        }
    }
}
