/*
 * Converts a 32-bit BGRA SkiaSharp bitmap into an NV12 frame: a full-resolution luma plane of
 * width*height bytes, followed by one interleaved U,V byte pair for each 2x2 pixel block. The
 * public entry points check the bitmap, then size or reuse the output buffer and pass raw pixel
 * pointers to a converter. The converter is chosen by CPU support and frame width: AVX2 or SSE4.1
 * for the luma plane when available, otherwise a scalar loop. Every path writes the chroma plane
 * with the same scalar routine. All paths use the same limited-range integer formulas, so the
 * output does not depend on which path ran.
 */
using SkiaSharp;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace ZenroTec.Agent.Capture.Video;

internal static class Nv12FrameConverter
{
    /// <summary>
    /// Returns the NV12 byte count, or 0 when either dimension is not positive. For 5x3 this is 15
    /// luma bytes plus 12 chroma bytes, giving 27.
    /// </summary>
    public static int GetBufferSize(int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return 0;
        }
        return width * height + GetUvPlaneSize(width, height);
    }

    internal static int GetUvPlaneSize(int width, int height)
    {
        // Rounding up keeps a chroma sample for a trailing odd row or column. Each sample takes
        // two bytes, so for 5x3 the chroma grid is 3x2 and the plane is 2 * 3 * 2 = 12 bytes.
        var chromaWidth = (width + 1) / 2;
        var chromaHeight = (height + 1) / 2;
        return chromaHeight * (chromaWidth * 2);
    }

    /// <summary>
    /// Allocates the exact frame size and converts BGRA content to NV12.
    /// </summary>
    public static byte[] FromBgraBitmap(SKBitmap bitmap)
    {
        return FromBgraBitmap(bitmap, null);
    }

    /// <summary>
    /// Converts BGRA content to NV12.
    /// - Y = (( 66*R + 129*G +  25*B + 128) &gt;&gt; 8) + 16
    /// - Cb (U) = ((-38*R -  74*G + 112*B + 128) &gt;&gt; 8) + 128
    /// - Cr (V) = ((112*R -  94*G -  18*B + 128) &gt;&gt; 8) + 128
    /// </summary>
    /// <param name="bitmap">Source bitmap.</param>
    /// <param name="destination">
    /// Optional pre-allocated buffer. When non-null and large enough, conversion writes
    /// into it directly. A buffer that is smaller than the frame falls back to a fresh
    /// allocation. When null, one exactly-sized buffer is allocated.
    /// </param>
    public static unsafe byte[] FromBgraBitmap(SKBitmap bitmap, byte[]? destination)
    {
        if (bitmap.IsNull || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            return Array.Empty<byte>();
        }

        var width = bitmap.Width;
        var height = bitmap.Height;
        var pixelCount = width * height;
        var requiredLength = pixelCount + GetUvPlaneSize(width, height);
        // A caller buffer longer than the frame is used as is. Only the first requiredLength bytes
        // are written and later bytes keep their old contents, so the returned array can be longer
        // than the frame.
        var nv12 = destination != null && destination.Length >= requiredLength ? destination : new byte[requiredLength];

        var pixels = (uint*)bitmap.GetPixels();
        // A null pixel pointer gives an empty array, and any supplied destination is left
        // untouched.
        if ((nint)pixels == 0)
        {
            return Array.Empty<byte>();
        }
        // RowBytes can include padding past the visible pixels, so the source row step is kept in
        // pixels and stays separate from width, which is the output luma pitch.
        var stride = bitmap.RowBytes / 4;

        fixed (byte* target = nv12)
        {
            // The vector converters decline when the CPU lacks SSE4.1 or the frame is narrower
            // than four pixels, and the scalar loop then does the whole frame.
            if (!TryConvertSimd(pixels, stride, width, height, target, pixelCount))
            {
                ConvertScalar(pixels, stride, width, height, target, pixelCount);
            }
        }

        return nv12;
    }

    /// <summary>
    /// Variant for streaming callers: grows <paramref name="pool"/> only
    /// when the frame outgrows it and returns the (possibly replaced) buffer to reuse
    /// for the next frame of the same resolution.
    /// </summary>
    public static byte[] FromBgraBitmapPooled(SKBitmap bitmap, ref byte[]? pool)
    {
        // A null or empty bitmap returns early and leaves pool unchanged.
        if (bitmap.IsNull || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            return Array.Empty<byte>();
        }

        var required = GetBufferSize(bitmap.Width, bitmap.Height);
        // The pool is replaced only when it is missing or too short, and the new array goes back
        // through ref so the next call reuses it. A pool left from a larger frame is kept, so
        // callers should take the frame length from GetBufferSize and not from the array length.
        if (pool is null || pool.Length < required)
        {
            pool = new byte[required];
        }

        // Pool is now at least the required length, so FromBgraBitmap writes into it and returns
        // that same array without allocating.
        return FromBgraBitmap(bitmap, pool);
    }

    /// <summary>
    /// Reference scalar implementation.
    /// </summary>
    internal static unsafe byte[] FromBgraBitmapScalar(SKBitmap bitmap)
    {
        if (bitmap.IsNull || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            return Array.Empty<byte>();
        }

        var width = bitmap.Width;
        var height = bitmap.Height;
        var pixelCount = width * height;
        // Always allocates an exact-size array and skips the vector paths. Those paths apply the
        // same integer formula, so this output can serve as a byte-for-byte baseline for them.
        var nv12 = new byte[pixelCount + GetUvPlaneSize(width, height)];
        var pixels = (uint*)bitmap.GetPixels();
        if ((nint)pixels == 0)
        {
            return Array.Empty<byte>();
        }
        var stride = bitmap.RowBytes / 4;

        fixed (byte* target = nv12)
        {
            ConvertScalar(pixels, stride, width, height, target, pixelCount);
        }

        return nv12;
    }

    private static unsafe bool TryConvertSimd(uint* pixels, int stride, int width, int height, byte* nv12, int yPlaneSize)
    {
        // Both vector paths need SSE4.1, because the luma math uses Sse41.MultiplyLow even under
        // AVX2. AVX2 is taken when a row holds at least eight pixels, and SSE4.1 when it holds at
        // least four. A narrower frame returns false so the caller falls back to ConvertScalar.
        if (!Sse41.IsSupported)
        {
            return false;
        }

        if (Avx2.IsSupported && width >= Vector256<int>.Count)
        {
            ConvertAvx2(pixels, stride, width, height, nv12, yPlaneSize);
        }
        else if (width >= Vector128<int>.Count)
        {
            ConvertSse41(pixels, stride, width, height, nv12, yPlaneSize);
        }
        else
        {
            return false;
        }

        return true;
    }

    private static unsafe void ConvertAvx2(uint* pixels, int stride, int width, int height, byte* nv12, int yPlaneSize)
    {
        var coeffR = Vector256.Create(66);
        var coeffG = Vector256.Create(129);
        var coeffB = Vector256.Create(25);
        var bias = Vector256.Create(128);

        for (var y = 0; y < height; y++)
        {
            var row = pixels + (y * stride);
            var yRow = nv12 + (y * width);
            int x = 0;

            // Each row converts eight pixels per step, then finishes the leftover pixels one at a
            // time. For width 10 the vector step covers pixels 0-7 and ComputeY handles 8 and 9.
            for (; x <= width - Vector256<int>.Count; x += Vector256<int>.Count)
            {
                var packed = Avx.LoadVector256(row + x);
                var red = LoadChannelAvx(packed, 16);
                var green = LoadChannelAvx(packed, 8);
                var blue = LoadChannelAvx(packed, 0);
                var yVec = ComputeYAvx(red, green, blue, coeffR, coeffG, coeffB, bias);
                StoreY8(yRow, x, yVec);
            }

            for (; x < width; x++)
            {
                yRow[x] = ComputeY(row[x]);
            }
        }

        // Only the luma plane is vectorized; chroma goes through the same scalar routine as every
        // other path.
        WriteUvPlaneScalar(pixels, stride, width, height, nv12, yPlaneSize);
    }

    private static unsafe void ConvertSse41(uint* pixels, int stride, int width, int height, byte* nv12, int yPlaneSize)
    {
        var coeffR = Vector128.Create(66);
        var coeffG = Vector128.Create(129);
        var coeffB = Vector128.Create(25);
        var bias = Vector128.Create(128);

        for (var y = 0; y < height; y++)
        {
            var row = pixels + (y * stride);
            var yRow = nv12 + (y * width);
            int x = 0;

            // Same scheme as the AVX2 loop with four pixels per step. Width 6 gives one vector
            // step for pixels 0-3 and scalar work for 4 and 5.
            for (; x <= width - Vector128<int>.Count; x += Vector128<int>.Count)
            {
                var packed = Sse2.LoadVector128(row + x);
                var red = LoadChannelSse(packed, 16);
                var green = LoadChannelSse(packed, 8);
                var blue = LoadChannelSse(packed, 0);
                var yVec = ComputeYSse(red, green, blue, coeffR, coeffG, coeffB, bias);
                StoreY4(yRow, x, yVec);
            }

            for (; x < width; x++)
            {
                yRow[x] = ComputeY(row[x]);
            }
        }

        WriteUvPlaneScalar(pixels, stride, width, height, nv12, yPlaneSize);
    }

    private static unsafe void ConvertScalar(uint* pixels, int stride, int width, int height, byte* nv12, int yPlaneSize)
    {
        for (var y = 0; y < height; y++)
        {
            var row = pixels + (y * stride);
            // Source rows advance by stride while output luma rows advance by width, so bitmap row
            // padding never reaches the output.
            var yRow = nv12 + (y * width);
            for (var x = 0; x < width; x++)
            {
                yRow[x] = ComputeY(row[x]);
            }
        }

        WriteUvPlaneScalar(pixels, stride, width, height, nv12, yPlaneSize);
    }

    /// <summary>
    /// Chroma is sampled at even pixel coordinates, per NV12 convention — odd
    /// source rows/columns are skipped.
    /// </summary>
    private static unsafe void WriteUvPlaneScalar(uint* pixels, int stride, int width, int height, byte* nv12, int yPlaneSize)
    {
        // uvIndex runs on across rows, so each chroma row holds (width+1)/2 pairs and the total
        // matches GetUvPlaneSize. U is written before V in each pair. Only the top-left pixel of
        // each 2x2 block is used, with no averaging.
        var uvIndex = 0;
        for (var y = 0; y < height; y += 2)
        {
            var row = pixels + (y * stride);
            for (var x = 0; x < width; x += 2)
            {
                ComputeUv(row[x], out var u, out var v);
                nv12[yPlaneSize + uvIndex++] = u;
                nv12[yPlaneSize + uvIndex++] = v;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> LoadChannelSse(Vector128<uint> packed, int shift)
    {
        // Each lane is shifted and masked on its own to an int from 0 to 255, so the 32-bit
        // multiplies that follow cannot overflow.
        return Vector128.Create(
            (int)((packed.GetElement(0) >> shift) & 0xFF),
            (int)((packed.GetElement(1) >> shift) & 0xFF),
            (int)((packed.GetElement(2) >> shift) & 0xFF),
            (int)((packed.GetElement(3) >> shift) & 0xFF));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> LoadChannelAvx(Vector256<uint> packed, int shift)
    {
        // Eight-lane form of LoadChannelSse, called with the same shifts: 16 for red, 8 for green
        // and 0 for blue.
        return Vector256.Create(
            (int)((packed.GetElement(0) >> shift) & 0xFF), (int)((packed.GetElement(1) >> shift) & 0xFF),
            (int)((packed.GetElement(2) >> shift) & 0xFF), (int)((packed.GetElement(3) >> shift) & 0xFF),
            (int)((packed.GetElement(4) >> shift) & 0xFF), (int)((packed.GetElement(5) >> shift) & 0xFF),
            (int)((packed.GetElement(6) >> shift) & 0xFF), (int)((packed.GetElement(7) >> shift) & 0xFF));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<int> ComputeYSse(
        Vector128<int> r, Vector128<int> g, Vector128<int> b,
        Vector128<int> coeffR, Vector128<int> coeffG, Vector128<int> coeffB, Vector128<int> bias)
    {
        var weighted = Sse2.Add(Sse2.Add(Sse41.MultiplyLow(r, coeffR), Sse41.MultiplyLow(g, coeffG)), Sse2.Add(Sse41.MultiplyLow(b, coeffB), bias));
        // A logical shift is enough because every weight and channel is non-negative. The largest
        // sum is 220 * 255 + 128 = 56228, which shifts to 219, and the +16 offset gives 235.
        return Sse2.Add(Sse2.ShiftRightLogical(weighted, 8), Vector128.Create(16));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<int> ComputeYAvx(
        Vector256<int> r, Vector256<int> g, Vector256<int> b,
        Vector256<int> coeffR, Vector256<int> coeffG, Vector256<int> coeffB, Vector256<int> bias)
    {
        // The AVX2 luma math runs as two SSE4.1 halves, lanes 0-3 and 4-7, which are then joined,
        // so the results match the 128-bit path exactly.
        var lower = ComputeYSse(r.GetLower(), g.GetLower(), b.GetLower(), coeffR.GetLower(), coeffG.GetLower(), coeffB.GetLower(), bias.GetLower());
        var upper = ComputeYSse(r.GetUpper(), g.GetUpper(), b.GetUpper(), coeffR.GetUpper(), coeffG.GetUpper(), coeffB.GetUpper(), bias.GetUpper());
        return Vector256.Create(lower, upper);
    }

    /// <summary>
    /// BGRA byte order: pixel bits [0-7]=B, [8-15]=G, [16-23]=R.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ComputeY(uint pixel)
    {
        // Black gives (128 >> 8) + 16 = 16, the lowest luma value.
        var blue = (byte)(pixel & 0xFF);
        var green = (byte)((pixel >> 8) & 0xFF);
        var red = (byte)((pixel >> 16) & 0xFF);
        // The weights add up to 220, so the result is at most 219 + 16 = 235 and the byte cast
        // never truncates.
        return (byte)((((66 * red) + (129 * green) + (25 * blue) + 128) >> 8) + 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ComputeUv(uint pixel, out byte u, out byte v)
    {
        var blue = (byte)(pixel & 0xFF);
        var green = (byte)((pixel >> 8) & 0xFF);
        var red = (byte)((pixel >> 16) & 0xFF);
        // Addition binds tighter than >> in C#, so 128 is added before the shift. The sum can be
        // negative, and >> on int is arithmetic, rounding toward negative infinity. Each weight
        // set sums to zero, so gray gives 128. Pure blue gives U = ((112*255 + 128) >> 8) + 128 =
        // 240, and red plus green at 255 gives U = (-28432 >> 8) + 128 = 16. Both bytes therefore
        // stay within 16-240 and the cast never wraps.
        u = (byte)(((-38 * red) - (74 * green) + (112 * blue) + 128 >> 8) + 128);
        v = (byte)(((112 * red) - (94 * green) - (18 * blue) + 128 >> 8) + 128);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void StoreY4(byte* yRow, int x, Vector128<int> yVec)
    {
        // Luma lanes hold values from 16 to 235, so narrowing each one to a byte loses nothing.
        // The lanes are stored one by one at x through x+3.
        yRow[x] = (byte)yVec.GetElement(0);
        yRow[x + 1] = (byte)yVec.GetElement(1);
        yRow[x + 2] = (byte)yVec.GetElement(2);
        yRow[x + 3] = (byte)yVec.GetElement(3);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void StoreY8(byte* yRow, int x, Vector256<int> yVec)
    {
        // Eight-lane counterpart of StoreY4, writing x through x+7; the AVX2 loop bound keeps
        // these writes inside the row.
        yRow[x] = (byte)yVec.GetElement(0);
        yRow[x + 1] = (byte)yVec.GetElement(1);
        yRow[x + 2] = (byte)yVec.GetElement(2);
        yRow[x + 3] = (byte)yVec.GetElement(3);
        yRow[x + 4] = (byte)yVec.GetElement(4);
        yRow[x + 5] = (byte)yVec.GetElement(5);
        yRow[x + 6] = (byte)yVec.GetElement(6);
        yRow[x + 7] = (byte)yVec.GetElement(7);
    }
}
