using System.Runtime.Versioning;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.FileHelper;
using ZenroTec.Protocol;

namespace ZenroTec.Agent;

/// <summary>
/// Terminal shells of the Windows agent. Each shell runs in a FileHelper of its own that the agent
/// service starts in terminal mode (<c>--terminal</c>, <c>start_file_helper</c>) in the active
/// user's session, unelevated, with the user's token; the agent reaches it over a FileHelperLink:
/// TerminalStart (the shell id) and TerminalInput go in, TerminalOutput and a last TerminalClose
/// (exit code) come out. With no logged-on user the terminal is refused.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTerminalSessionLauncher : ITerminalSessionLauncher
{
    private readonly IAgentControlClient _control;
    private readonly ILogger _logger;

    public WindowsTerminalSessionLauncher(IAgentControlClient control, ILogger<WindowsTerminalSessionLauncher> logger)
    {
        _control = control;
        _logger = logger;
    }

    public Task<ITerminalSessionProcess> StartAsync(string shellId, CancellationToken cancellationToken)
        => StartStandaloneAsync(shellId, cancellationToken);

    public async Task<ITerminalSessionProcess> StartStandaloneAsync(string shellId, CancellationToken cancellationToken)
    {
        var sessions = await ControlAsync(new AgentControlRequest { Command = "list_windows_sessions" }, cancellationToken).ConfigureAwait(false);
        var windowsSessionId = FindActiveUserSession(sessions.WindowsSessions) ?? throw new TerminalUserSessionUnavailableException();
        var shell = new HelperShell(Guid.NewGuid(), ControlAsync);
        try
        {
            shell.Link = await FileHelperLink.StartAsync(shell.Id, windowsSessionId, null, ControlAsync, shell.OnFrameAsync, _logger, cancellationToken, terminal: true).ConfigureAwait(false);
        }
        catch (FileHelperStartException ex)
        {
            throw new InvalidOperationException(ex.Message, ex);
        }

        _ = shell.Link.Completion.ContinueWith(_ => shell.Finish(-1), TaskScheduler.Default);
        await shell.Link.SendAsync(MessageType.TerminalStart, HandshakeSerialization.ToUtf8Json(new TerminalStartPayload { Shell = shellId ?? "" }), cancellationToken).ConfigureAwait(false);
        return shell;
    }

    /// <summary>The session a user is logged on to, the active one first; null when there is none.</summary>
    internal static int? FindActiveUserSession(IEnumerable<WindowsSessionDescriptor>? sessions)
    {
        var candidates = (sessions ?? []).Where(s => s.SessionId > 0 && !string.IsNullOrWhiteSpace(s.UserName)).ToArray();
        return (candidates.FirstOrDefault(s => string.Equals(s.State, "WtsActive", StringComparison.OrdinalIgnoreCase)) ?? candidates.FirstOrDefault())?.SessionId;
    }

    private async Task<AgentControlResponse> ControlAsync(AgentControlRequest request, CancellationToken ct)
    {
        try
        {
            return await _control.SendAsync(request, ct).ConfigureAwait(false)
                   ?? new AgentControlResponse { Ok = false, Message = "agent_service_no_answer" };
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Agent service control request {Command} failed.", request.Command);
            return new AgentControlResponse { Ok = false, Message = "agent_service_unavailable" };
        }
    }

    /// <summary>One helper's shell: its output frames read as the stream, writes sent as TerminalInput.</summary>
    private sealed class HelperShell(Guid id, Func<AgentControlRequest, CancellationToken, Task<AgentControlResponse>> control) : ITerminalSessionProcess
    {
        private readonly Channel<byte[]> _output = Channel.CreateUnbounded<byte[]>();
        private readonly TaskCompletionSource<int> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Guid Id => id;

        public FileHelperLink Link { get; set; } = null!;

        public Stream Stream => field ??= new OutputStream(this);

        public Task<int> Exited => _exited.Task;

        public Task OnFrameAsync(MessageType type, byte[] payload)
        {
            if (type == MessageType.TerminalOutput)
                _output.Writer.TryWrite(payload);
            else if (type == MessageType.TerminalClose)
                Finish(HandshakeSerialization.FromUtf8Json<TerminalClosePayload>(payload)?.ExitCode ?? -1);
            return Task.CompletedTask;
        }

        /// <summary>Ends the output; -1 when the helper went without telling the shell's exit code.</summary>
        public void Finish(int exitCode)
        {
            _exited.TrySetResult(exitCode);
            _output.Writer.TryComplete();
        }

        /// <summary>Redirected pipes have no character grid (no ConPTY): the size is not passed on.</summary>
        public void Resize(int columns, int rows)
        {
        }

        public async ValueTask DisposeAsync()
        {
            Finish(-1);
            if (Link is not null)
                await Link.DisposeAsync().ConfigureAwait(false);
            await control(new AgentControlRequest { Command = "stop_file_helper", SessionId = id.ToString("N"), Terminal = true }, CancellationToken.None).ConfigureAwait(false);
        }

        private sealed class OutputStream(HelperShell shell) : Stream
        {
            private ReadOnlyMemory<byte> _pending;

            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

            public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            {
                while (_pending.IsEmpty)
                {
                    if (!await shell._output.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
                        return 0;
                    if (shell._output.Reader.TryRead(out var chunk))
                        _pending = chunk;
                }

                var count = Math.Min(buffer.Length, _pending.Length);
                _pending[..count].CopyTo(buffer);
                _pending = _pending[count..];
                return count;
            }

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
                => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

            public override int Read(byte[] buffer, int offset, int count)
                => ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

            public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
                => new(shell.Link.SendAsync(MessageType.TerminalInput, buffer, cancellationToken));

            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
                => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

            public override void Write(byte[] buffer, int offset, int count)
                => WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
        }
    }
}
