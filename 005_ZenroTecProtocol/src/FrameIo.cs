/*
 * Reads and writes session wire frames. Each frame has a 25-byte header (4 magic bytes, a
 * message-type byte, a 16-byte session Guid and a little-endian Int32 payload length) followed by
 * up to 1 MiB of payload. A stream implementing ISessionFrameStream bypasses this format and
 * handles frames itself. Concurrent writers share a SemaphoreSlim, which TryWriteCloseSessionAsync
 * takes around a CloseSession write with no payload. The socket helpers set up the underlying TCP
 * connection.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Sockets;

namespace ZenroTec.Protocol;

/// <summary>Helpers for length-prefixed TCP frames (see <see cref="ProtocolConstants"/>).</summary>
public static class FrameIo
{
    private const int FrameHeaderBytes = 25;
    private const int MaxPayloadBytes = 1048576;

    /// <summary>
    /// Best-effort <c>CloseSession</c> frame with a short deadline so a dead TCP stream
    /// cannot block resource cleanup forever.
    /// </summary>
    public static async Task<bool> TryWriteCloseSessionAsync(
        Stream stream,
        SemaphoreSlim writeLock,
        Guid sessionId,
        TimeSpan? timeout = null)
    {
        // One token bounds both the lock wait and the write, so the default two seconds cover the
        // whole attempt.
        using var deadline = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(2));
        try
        {
            // If this wait is cancelled, the lock was never taken; the exception skips the inner
            // finally, so Release is not called.
            await writeLock.WaitAsync(deadline.Token).ConfigureAwait(false);
            try
            {
                await WriteFrameAsync(
                    stream,
                    MessageType.CloseSession,
                    sessionId,
                    deadline.Token).ConfigureAwait(false);
                return true;
            }
            finally
            {
                writeLock.Release();
            }
        }
        catch (Exception ex) when (
            ex is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // Only cancellation, I/O and disposed-object failures end up here as false; any other
            // exception still propagates.
            return false;
        }
    }

    /// <summary>Turn on low-latency TCP behaviour for remote-desktop streams.</summary>
    public static void ConfigureSocketLowLatency(Socket socket)
    {
        // Disables Nagle batching so small frames are sent without waiting.
        socket.NoDelay = true;
    }

    /// <summary>
    /// TCP keepalive so a dead peer (cable pull, NAT silently forgetting the mapping) is
    /// detected as a dead stream instead of being treated as a healthy long-lived TCP session.
    /// </summary>
    public static bool TryConfigureSocketKeepAlive(Socket socket, int idleSeconds, int intervalSeconds)
    {
        ArgumentNullException.ThrowIfNull(socket);
        // Non-positive timings are caller errors and throw, whereas socket failures are reported
        // through the return value.
        if (idleSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(idleSeconds));
        }

        if (intervalSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(intervalSeconds));
        }

        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        }
        catch (SocketException)
        {
            // False is returned only when keepalive itself cannot be enabled.
            return false;
        }
        catch (PlatformNotSupportedException)
        {
            return false;
        }

        try
        {
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, idleSeconds);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, intervalSeconds);
        }
        catch (SocketException)
        {
            // Keepalive is already on at this point, so a platform that rejects the custom idle or
            // interval values still counts as success.
            return true;
        }
        catch (PlatformNotSupportedException)
        {
            return true;
        }
        catch (NotSupportedException)
        {
            return true;
        }

        return true;
    }

    /// <summary>
    /// Reads one wire frame and owns its pooled payload buffer when present.
    /// Returns <c>null</c> on a bad magic or an out-of-range payload length.
    /// </summary>
    public static async Task<(WireFrame Frame, IMemoryOwner<byte>? Owner)?> ReadFrameOwnedAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        if (stream is ISessionFrameStream framedStream)
        {
            return await framedStream.ReadFrameAsync(cancellationToken).ConfigureAwait(false);
        }

        var header = new byte[FrameHeaderBytes];
        // ReadExactlyAsync throws if the stream ends before the full header arrives, so a closed
        // connection surfaces as an exception, not as null.
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);

        if (!header.AsSpan(0, 4).SequenceEqual(ProtocolConstants.Magic))
        {
            return null;
        }

        var type = (MessageType)header[4];
        var sessionId = new Guid(header.AsSpan(5, 16));
        // Negative lengths and lengths over 1 MiB return null before any buffer is rented.
        var len = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(21, 4));
        if (len < 0 || len > MaxPayloadBytes)
        {
            return null;
        }

        if (len == 0)
        {
            // An empty payload uses no pooled buffer, so Owner is null and the caller has nothing
            // to dispose.
            return (new WireFrame(type, sessionId, ReadOnlyMemory<byte>.Empty), null);
        }

        // The rented block may be larger than len, which is why the payload is sliced; the caller
        // must dispose the owner only after it has finished with the frame's payload.
        IMemoryOwner<byte>? owner = MemoryPool<byte>.Shared.Rent(len);
        try
        {
            var mem = owner.Memory.Slice(0, len);
            await stream.ReadExactlyAsync(mem, cancellationToken).ConfigureAwait(false);
            return (new WireFrame(type, sessionId, mem), owner);
        }
        catch
        {
            // On a failed or cancelled read, the buffer is returned to the pool before the
            // exception is rethrown.
            owner.Dispose();
            throw;
        }
    }

    /// <summary>Writes one frame with payload (caller holds write lock if concurrent).</summary>
    public static async Task WriteFrameAsync(
        Stream stream,
        MessageType messageType,
        Guid sessionId,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken = default)
    {
        if (stream is ISessionFrameStream framedStream)
        {
            await framedStream.WriteFrameAsync(messageType, sessionId, payload, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Checked before anything is written, so an oversized payload never leaves a partial
        // header on the stream.
        if (payload.Length > MaxPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(payload));
        }

        // The rented array can be longer than 25 bytes, so only the first FrameHeaderBytes are
        // sent.
        var header = ArrayPool<byte>.Shared.Rent(FrameHeaderBytes);
        try
        {
            ProtocolConstants.Magic.CopyTo(header.AsSpan(0, 4));
            header[4] = (byte)messageType;
            if (!sessionId.TryWriteBytes(header.AsSpan(5, 16)))
            {
                throw new InvalidOperationException("Guid.TryWriteBytes failed.");
            }

            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(21, 4), payload.Length);
            await stream.WriteAsync(header.AsMemory(0, FrameHeaderBytes), cancellationToken)
                .ConfigureAwait(false);
            if (payload.Length > 0)
            {
                await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
            }

            // Each frame is flushed as soon as it is written, so it is not left sitting in a
            // stream buffer.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(header);
        }
    }

    /// <summary>
    /// Writes a header-only frame with zero length, as TryWriteCloseSessionAsync does for
    /// CloseSession.
    /// </summary>
    public static Task WriteFrameAsync(
        Stream stream,
        MessageType messageType,
        Guid sessionId,
        CancellationToken cancellationToken = default) =>
        WriteFrameAsync(stream, messageType, sessionId, ReadOnlyMemory<byte>.Empty, cancellationToken);
}
