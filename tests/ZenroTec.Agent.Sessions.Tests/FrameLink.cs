using System.Net;
using System.Net.Sockets;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Sessions.Tests;

/// <summary>Two ends of a loopback connection speaking 005 frames: the part under test gets <see cref="Served"/>.</summary>
internal sealed class FrameLink : IAsyncDisposable
{
    private readonly TcpClient _near;
    private readonly TcpClient _far;

    private FrameLink(TcpClient near, TcpClient far)
    {
        _near = near;
        _far = far;
    }

    public Stream Served => _far.GetStream();

    public static async Task<FrameLink> CreateAsync()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var near = new TcpClient();
        var accept = listener.AcceptTcpClientAsync();
        await near.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        return new FrameLink(near, await accept);
    }

    public Task SendAsync<T>(MessageType type, T payload)
        => FrameIo.WriteFrameAsync(_near.GetStream(), type, Guid.Empty, HandshakeSerialization.ToUtf8Json(payload));

    public Task SendRawAsync(MessageType type, byte[] payload)
        => FrameIo.WriteFrameAsync(_near.GetStream(), type, Guid.Empty, payload);

    public async Task<(MessageType Type, byte[] Payload)> ReceiveAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var read = await FrameIo.ReadFrameOwnedAsync(_near.GetStream(), timeout.Token) ?? throw new EndOfStreamException();
        using (read.Owner)
            return (read.Frame.MessageType, read.Frame.Payload.ToArray());
    }

    public async Task<T> ReceiveAsync<T>(MessageType type)
    {
        var frame = await ReceiveAsync();
        Assert.Equal(type, frame.Type);
        return HandshakeSerialization.FromUtf8Json<T>(frame.Payload)!;
    }

    public ValueTask DisposeAsync()
    {
        _near.Dispose();
        _far.Dispose();
        return ValueTask.CompletedTask;
    }
}
