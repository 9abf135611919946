using System.IO.Pipes;
using System.Text;
using ZenroTec.Agent.Capture;

namespace ZenroTec.Agent.Capture.Tests;

public class PipeHandshakeTests
{
    [Fact]
    public async Task HelperAndServer_ExchangeHelloAndReady_OverANamedPipe()
    {
        var name = "ZenroTec.Agent.Capture.Test." + Guid.NewGuid().ToString("N");
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);

        var accept = server.WaitForConnectionAsync(cts.Token);
        await client.ConnectAsync(cts.Token);
        await accept;

        await CapturePipeHandshake.WriteHelloAsync(client, cts.Token);
        Assert.True(await CapturePipeHandshake.ReadHelloAsync(server, cts.Token));
        await CapturePipeHandshake.WriteReadyAsync(server, cts.Token);
        Assert.True(await CapturePipeHandshake.ReadReadyAsync(client, cts.Token));

        // The handshake reads no further than its line: the first frame byte is still there.
        await server.WriteAsync(new byte[] { 42 }, cts.Token);
        var buffer = new byte[1];
        Assert.Equal(1, await client.ReadAsync(buffer, cts.Token));
        Assert.Equal(42, buffer[0]);
    }

    [Theory]
    [InlineData("Ready\n")]
    [InlineData("ready-now\n")]
    [InlineData("")]
    public async Task AnythingButAnExactReady_FailsTheHandshake(string line)
    {
        using var stream = new MemoryStream(Encoding.ASCII.GetBytes(line));
        Assert.False(await CapturePipeHandshake.ReadReadyAsync(stream, CancellationToken.None));
    }

    [Fact]
    public async Task CarriageReturnBeforeNewline_IsAccepted()
    {
        using var stream = new MemoryStream(Encoding.ASCII.GetBytes("hello\r\n"));
        Assert.True(await CapturePipeHandshake.ReadHelloAsync(stream, CancellationToken.None));
    }
}
