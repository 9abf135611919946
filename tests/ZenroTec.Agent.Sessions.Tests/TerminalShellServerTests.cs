using ZenroTec.Agent.FileHelper;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Sessions.Tests;

/// <summary>The FileHelper's terminal mode: a shell driven by the agent's frames.</summary>
public sealed class TerminalShellServerTests
{
    [Fact]
    public async Task The_shell_runs_the_input_and_its_exit_code_closes_the_terminal()
    {
        await using var link = await FrameLink.CreateAsync();
        var server = new TerminalShellServer(link.Served).RunAsync(CancellationToken.None);
        await link.SendAsync(MessageType.TerminalStart, new TerminalStartPayload { Shell = TerminalShellIds.Sh });
        await link.SendRawAsync(MessageType.TerminalInput, "echo hi\nexit 3\n"u8.ToArray());

        var output = "";
        while (true)
        {
            var frame = await link.ReceiveAsync();
            if (frame.Type == MessageType.TerminalClose)
            {
                var close = HandshakeSerialization.FromUtf8Json<TerminalClosePayload>(frame.Payload)!;
                Assert.Equal(("exited", 3), (close.Reason, close.ExitCode));
                break;
            }

            Assert.Equal(MessageType.TerminalOutput, frame.Type);
            output += System.Text.Encoding.UTF8.GetString(frame.Payload);
        }

        Assert.Equal("hi\n", output);
        Assert.Equal(3, await server.WaitAsync(TimeSpan.FromSeconds(10)));
    }
}
