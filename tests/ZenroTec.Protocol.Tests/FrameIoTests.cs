using System.Buffers.Binary;
using ZenroTec.Protocol;

namespace ZenroTec.Protocol.Tests;

public class FrameIoTests
{
    [Fact]
    public async Task Frame_round_trips_type_session_and_payload()
    {
        var session = Guid.NewGuid();
        var payload = HandshakeSerialization.ToUtf8Json(new ErrorPayload { Code = "plan_limit_reached", Message = "x" });
        using var stream = new MemoryStream();
        await FrameIo.WriteFrameAsync(stream, MessageType.Error, session, payload);
        await FrameIo.WriteFrameAsync(stream, MessageType.CloseSession, session);
        stream.Position = 0;

        var first = await FrameIo.ReadFrameOwnedAsync(stream);
        using (first!.Value.Owner)
        {
            Assert.Equal(MessageType.Error, first.Value.Frame.MessageType);
            Assert.Equal(session, first.Value.Frame.SessionId);
            var error = HandshakeSerialization.FromUtf8Json<ErrorPayload>(first.Value.Frame.Payload);
            Assert.Equal("plan_limit_reached", error!.Code);
        }

        var second = await FrameIo.ReadFrameOwnedAsync(stream);
        Assert.Equal(MessageType.CloseSession, second!.Value.Frame.MessageType);
        Assert.Null(second.Value.Owner);
    }

    [Fact]
    public async Task Bad_magic_or_oversized_length_reads_as_closed_and_truncation_throws()
    {
        using var good = new MemoryStream();
        await FrameIo.WriteFrameAsync(good, MessageType.Data, Guid.NewGuid(), new byte[] { 1, 2, 3 });
        var bytes = good.ToArray();

        var badMagic = (byte[])bytes.Clone();
        badMagic[0] = (byte)'X';
        Assert.Null(await FrameIo.ReadFrameOwnedAsync(new MemoryStream(badMagic)));

        var oversized = (byte[])bytes.Clone();
        BinaryPrimitives.WriteInt32LittleEndian(oversized.AsSpan(21, 4), 1048577);
        Assert.Null(await FrameIo.ReadFrameOwnedAsync(new MemoryStream(oversized)));

        await Assert.ThrowsAsync<EndOfStreamException>(() =>
            FrameIo.ReadFrameOwnedAsync(new MemoryStream(bytes[..(bytes.Length - 1)])));
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() =>
            FrameIo.WriteFrameAsync(new MemoryStream(), MessageType.Data, Guid.Empty, new byte[1048577]));
    }
}
