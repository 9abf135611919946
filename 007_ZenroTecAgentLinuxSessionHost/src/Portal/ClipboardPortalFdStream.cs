/*
 * Wraps a raw Linux descriptor from the clipboard portal as a Stream that works in one direction,
 * set by the access passed to the constructor. The constructor switches the descriptor so read and
 * write return instead of blocking. ReadAsync and WriteAsync then poll in a loop: each pass checks
 * the token and disposal, moves at most 16 KiB through a managed array, and waits 10 ms when the
 * call reports errno 11. The synchronous Read, Write and seek members all throw, so callers must
 * use the async methods.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

// Keeps portal exchange bounded by its RDP request's cancellation token.
internal sealed class ClipboardPortalFdStream : Stream
{
    private readonly SafeFileHandle _handle;
    private readonly bool _read;
    private bool _disposed;

    internal ClipboardPortalFdStream(SafeFileHandle handle, FileAccess access)
    {
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        _handle = handle;
        _read = access == FileAccess.Read;
        // Gets the current flags with fcntl command 3 and stores them back with command 4 plus bit
        // 0x800, so flags already set are kept; a negative result from either call fails
        // construction.
        var flags = Fcntl(handle, 3, 0);
        if (flags < 0 || Fcntl(handle, 4, flags | 0x800) < 0)
            throw new IOException($"Cannot configure clipboard descriptor: {Marshal.GetLastPInvokeError()}.");
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (!_read) throw new NotSupportedException();
        if (buffer.Length == 0) return 0;
        // One call returns at most 16 KiB: a 100 KiB buffer gets a 16384-byte scratch array, and
        // the caller loops for the rest.
        var scratch = new byte[Math.Min(buffer.Length, 16 * 1024)];
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            var count = ReadFd(_handle, scratch, (nuint)scratch.Length);
            if (count == 0) return 0;
            if (count > 0)
            {
                scratch.AsMemory(0, (int)count).CopyTo(buffer);
                return (int)count;
            }
            var error = Marshal.GetLastPInvokeError();
            // errno 4 retries at once, errno 11 waits 10 ms first, and any other errno throws.
            if (error is not (4 or 11)) throw new IOException($"Clipboard read failed: errno {error}.");
            if (error == 11) await Task.Delay(10, cancellationToken).ConfigureAwait(false);
        }
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (_read) throw new NotSupportedException();
        while (!buffer.IsEmpty)
        {
            cancellationToken.ThrowIfCancellationRequested();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // A partial write advances past the accepted bytes, so writing 5000 of 16384 resends
            // from byte 5000 on the next pass.
            var chunk = buffer[..Math.Min(buffer.Length, 16 * 1024)].ToArray();
            var count = WriteFd(_handle, chunk, (nuint)chunk.Length);
            if (count > 0)
            {
                buffer = buffer[(int)count..];
                continue;
            }
            var error = Marshal.GetLastPInvokeError();
            // A zero count or errno 11 waits 10 ms, errno 4 retries without waiting, and any other
            // errno throws.
            if (count >= 0 || error != 4)
            {
                if (count < 0 && error != 11) throw new IOException($"Clipboard write failed: errno {error}.");
                await Task.Delay(10, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Set before the handle is released, so a running loop throws ObjectDisposedException on
        // its next pass.
        _disposed = true;
        if (disposing) _handle.Dispose();
        base.Dispose(disposing);
    }

    public override bool CanRead => !_disposed && _read;
    public override bool CanWrite => !_disposed && !_read;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    [DllImport("libc", EntryPoint = "fcntl", SetLastError = true)] private static extern int Fcntl(SafeFileHandle fd, int command, int argument);
    [DllImport("libc", EntryPoint = "read", SetLastError = true)] private static extern nint ReadFd(SafeFileHandle fd, byte[] buffer, nuint count);
    [DllImport("libc", EntryPoint = "write", SetLastError = true)] private static extern nint WriteFd(SafeFileHandle fd, byte[] buffer, nuint count);
}
