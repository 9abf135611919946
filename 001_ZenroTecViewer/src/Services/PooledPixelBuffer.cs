using System.Buffers;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// One decoded BGRA frame in a pooled array (rows <see cref="Stride"/> bytes apart, top-down).
/// The receiver owns it and disposes it once drawn; disposing returns the array to the pool.
/// </summary>
public sealed class PooledPixelBuffer : IDisposable
{
    private byte[]? _array;

    public PooledPixelBuffer(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;
        Stride = width * 4;
        _array = ArrayPool<byte>.Shared.Rent(Stride * height);
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }

    public byte[] Array => _array ?? throw new ObjectDisposedException(nameof(PooledPixelBuffer));

    public void Dispose()
    {
        var array = Interlocked.Exchange(ref _array, null);
        if (array is not null)
        {
            ArrayPool<byte>.Shared.Return(array);
        }
    }
}
