using ZenroTec.Protocol.Rdp;

namespace ZenroTec.Agent.Tests;

public sealed class SwitchableRdpStreamTests
{
    [Fact]
    public async Task Bytes_lost_on_a_failing_peer_are_replayed_over_the_relay_in_order_without_duplicates()
    {
        var delivered = new MemoryStream();
        SwitchableRdpStream? sender = null;
        SwitchableRdpStream? receiver = null;
        var peerFrames = 0;
        receiver = new SwitchableRdpStream(
            (bytes, ct) => sender!.ReceiveAsync(bytes.ToArray(), false, ct),
            (_, _) => Task.CompletedTask,
            (bytes, ct) => delivered.WriteAsync(bytes, ct).AsTask(),
            null,
            null);
        sender = new SwitchableRdpStream(
            (bytes, ct) => receiver.ReceiveAsync(bytes.ToArray(), false, ct),
            // The peer carries its first frame, then loses every later one.
            (bytes, ct) => ++peerFrames == 1 ? receiver.ReceiveAsync(bytes.ToArray(), true, ct) : Task.CompletedTask,
            (_, _) => Task.CompletedTask,
            null,
            null);
        var part1 = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
        var part2 = Enumerable.Range(0, 40_000).Select(i => (byte)(i * 7)).ToArray();
        var part3 = Enumerable.Range(0, 500).Select(i => (byte)(i * 3)).ToArray();

        await sender.SendAsync(part1, CancellationToken.None);
        sender.SetPeerReady(true);
        Assert.Equal("WebRTC", sender.Transport);
        await sender.SendAsync(part2, CancellationToken.None);
        sender.SetPeerReady(false);
        await sender.SendAsync(part3, CancellationToken.None);

        Assert.Equal(part1.Concat(part2).Concat(part3).ToArray(), delivered.ToArray());
        // The receiver's acknowledgement empties the sender's backlog, so draining ends at once.
        await receiver.DrainAsync(CancellationToken.None);
        var drain = sender.DrainAsync(CancellationToken.None);
        Assert.Same(drain, await Task.WhenAny(drain, Task.Delay(2000)));
    }

    [Fact]
    public async Task Garbage_from_a_path_is_refused()
    {
        var stream = new SwitchableRdpStream((_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask, (_, _) => Task.CompletedTask, null, null);
        await Assert.ThrowsAsync<InvalidDataException>(() => stream.ReceiveAsync(new byte[] { 9, 1, 2 }, true, CancellationToken.None));
    }
}
