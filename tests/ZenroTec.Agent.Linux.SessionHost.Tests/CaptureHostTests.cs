using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using ZenroTec.Agent.Linux.SessionHost.Capture;
using ZenroTec.Agent.Linux.SessionHost.Portal;
using ZenroTec.Protocol.Capture;
using ZenroTec.StandIn.Portal;

namespace ZenroTec.Agent.Linux.SessionHost.Tests;

[Collection("portal")]
public sealed class CaptureHostTests(PortalBusFixture bus)
{
    [Fact]
    public async Task Capture_sends_h264_from_the_portal_stream_and_applies_permitted_input_until_the_daemon_hangs_up()
    {
        var node = await bus.StartPipeWireAsync();
        var streams = bus.Portal.Streams;
        bus.Portal.Streams = [new StandInStream(node, 0, 0, 320, 240)];
        bus.Portal.DenyStart = false;
        try
        {
            var relay = Guid.NewGuid().ToString("N");
            using var frames = new FakeCaptureEndpoint(Path.Combine(bus.Root, "frame.sock"));
            using var input = new FakeCaptureEndpoint(Path.Combine(bus.Root, "input.sock"));
            await using var portal = await PortalScreenViewSession.StartAsync(false, CancellationToken.None);
            var run = new LinuxCaptureHost(new LinuxCaptureStartOptions(relay, "primary", 2000, 15, 30), portal, new RemoteInputActivity(), frames.Path, input.Path)
                .RunAsync(CancellationToken.None);

            // The decoder configuration comes first, then the first access unit: a keyframe that says so.
            var config = await frames.ReadFrameAsync();
            Assert.Equal((byte)CaptureMessageType.VideoConfig, config[0]);
            Assert.True(CaptureProtocol.TryParseVideoConfigFrame(config.AsSpan(1), out var width, out var height, out var avcC));
            Assert.True(width > 0 && height > 0 && avcC.Length > 0);
            var unit = await frames.ReadFrameAsync();
            Assert.True(CaptureProtocol.TryParseVideoAccessUnitFrame(unit.AsSpan(1), out var flags, out var sequence, out _, out _, out _, out _));
            Assert.Equal((CaptureProtocol.VideoFlagKeyframe | CaptureProtocol.VideoFlagConfigChanged, 0u), (flags, sequence));

            await input.WriteFrameAsync(Move(10, 20));
            await input.WriteFrameAsync(Key(0x43));
            await WaitForLog("keyboard-keycode key=46 state=1");
            Assert.Contains($"pointer-motion stream={node} x=10 y=20", bus.Portal.Log);

            // With the mouse switched off by the local user, pointer input is dropped; keys still go.
            new LinuxSessionPermissionManager(relay).SetEnabled(Protocol.Session.SessionPermissionId.MouseControl, false);
            var before = bus.Portal.Log.Count(l => l.StartsWith("pointer-motion", StringComparison.Ordinal));
            await input.WriteFrameAsync(Move(30, 40));
            await input.WriteFrameAsync(Key(0x44));
            await WaitForLog("keyboard-keycode key=32 state=1");
            Assert.Equal(before, bus.Portal.Log.Count(l => l.StartsWith("pointer-motion", StringComparison.Ordinal)));

            input.HangUp();
            await run.WaitAsync(TimeSpan.FromSeconds(10));
        }
        finally
        {
            bus.Portal.Streams = streams;
        }
    }

    private static byte[] Move(int x, int y)
    {
        var body = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(body, x);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(4), y);
        return CaptureProtocol.WrapFrame((byte)CaptureMessageType.MouseMove, body);
    }

    private static byte[] Key(ushort virtualKey) =>
        CaptureProtocol.WrapFrame((byte)CaptureMessageType.Key, [(byte)virtualKey, (byte)(virtualKey >> 8), 1]);

    private async Task WaitForLog(string line)
    {
        for (var i = 0; i < 250 && !bus.Portal.Log.Contains(line); i++) await Task.Delay(20);
        Assert.Contains(line, bus.Portal.Log);
    }
}

/// <summary>The daemon's side of one capture socket: answers hello with ready, then length-prefixed frames.</summary>
internal sealed class FakeCaptureEndpoint : IDisposable
{
    private readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    private readonly Task<NetworkStream> _accepted;

    public FakeCaptureEndpoint(string path)
    {
        Path = path;
        File.Delete(path);
        _listener.Bind(new UnixDomainSocketEndPoint(path));
        _listener.Listen(1);
        _accepted = AcceptAsync();
    }

    public string Path { get; }

    private async Task<NetworkStream> AcceptAsync()
    {
        var stream = new NetworkStream(await _listener.AcceptAsync(), ownsSocket: true);
        var hello = new byte[6];
        await stream.ReadExactlyAsync(hello);
        Assert.Equal("hello\n", Encoding.ASCII.GetString(hello));
        await stream.WriteAsync("ready\n"u8.ToArray());
        return stream;
    }

    public async Task<byte[]> ReadFrameAsync()
    {
        var stream = await _accepted.WaitAsync(TimeSpan.FromSeconds(10));
        var length = new byte[4];
        await stream.ReadExactlyAsync(length).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        var frame = new byte[BinaryPrimitives.ReadInt32LittleEndian(length)];
        await stream.ReadExactlyAsync(frame);
        return frame;
    }

    public async Task WriteFrameAsync(byte[] frame)
    {
        var stream = await _accepted.WaitAsync(TimeSpan.FromSeconds(10));
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, frame.Length);
        await stream.WriteAsync(length);
        await stream.WriteAsync(frame);
    }

    public void HangUp() => _accepted.Result.Dispose();

    public void Dispose()
    {
        if (_accepted.IsCompletedSuccessfully) _accepted.Result.Dispose();
        _listener.Dispose();
    }
}
