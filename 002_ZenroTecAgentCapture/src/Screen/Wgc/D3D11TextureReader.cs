using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;

namespace ZenroTec.Agent.Capture.Screen.Wgc;

/// <summary>
/// Reads GPU textures back into CPU memory through a staging copy, and counts the readbacks.
/// </summary>
internal static class D3D11TextureReader
{
    private static long _readbackCount;

    internal static long ReadbackCount => System.Threading.Interlocked.Read(ref _readbackCount);

    /// <summary>
    /// Create a default (GPU-only, not CPU-mapped) BGRA texture. The texture is
    /// owned by the caller and must be Disposed when done.
    /// </summary>
    public static Vortice.Direct3D11.ID3D11Texture2D? CreateDefaultTexture(ID3D11Device device, int width, int height, Vortice.DXGI.Format format = Vortice.DXGI.Format.B8G8R8A8_UNorm)
    {
        if (device == null || width <= 0 || height <= 0) return null;
        try
        {
            var desc = new Texture2DDescription
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = format,
                SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                CPUAccessFlags = CpuAccessFlags.None,
                MiscFlags = ResourceOptionFlags.None,
            };
            return device.CreateTexture2D(desc);
        }
        catch (Exception ex)
        {
            ZenroTec.AuditLog.GlobalLogger.Instance.LogAsync(
                $"D3D11TextureReader CreateDefaultTexture failed for {width}x{height} {format}: {ex.Message}",
                ZenroTec.AuditLog.ZenroTecAuditLogLevel.Warning
            );
            return null;
        }
    }

    /// <summary>
    /// Never throws. Failures come back as an empty array with the reason in failure.
    /// </summary>
    public static byte[] ReadToNv12(ID3D11Device device, ID3D11Texture2D texture, int targetWidth, int targetHeight, out string? failure)
    {
        failure = null;
        if (device == null) { failure = "there is no D3D device"; return Array.Empty<byte>(); }
        if (texture == null) { failure = "there is no texture"; return Array.Empty<byte>(); }
        try
        {
            using var bmp = ReadToSkBitmap(device, texture, targetWidth, targetHeight);
            if (bmp == null || bmp.Width <= 0 || bmp.Height <= 0)
            {
                failure = $"the texture read back as {bmp?.Width ?? 0}x{bmp?.Height ?? 0}";
                return Array.Empty<byte>();
            }
            return ZenroTec.Agent.Capture.Video.Nv12FrameConverter.FromBgraBitmap(bmp);
        }
        catch (Exception ex)
        {
            failure = ex.GetType().Name + ": " + ex.Message;
            return Array.Empty<byte>();
        }
    }

    public static byte[] ReadToNv12(ID3D11Device device, ID3D11Texture2D texture, int targetWidth = 0, int targetHeight = 0)
        => ReadToNv12(device, texture, targetWidth, targetHeight, out _);

    /// <summary>
    /// Copies the texture into a staging texture and maps it for reading. It assumes 4 bytes per
    /// pixel, so the source must be a 32-bit format laid out as BGRA.
    /// </summary>
    public static unsafe SkiaSharp.SKBitmap ReadToSkBitmap(
        ID3D11Device device,
        ID3D11Texture2D texture,
        int targetWidth = 0,
        int targetHeight = 0)
    {
        if (texture == null) throw new ArgumentNullException(nameof(texture));
        if (device == null) throw new ArgumentNullException(nameof(device));

        var desc = texture.Description;
        var width = (int)desc.Width;
        var height = (int)desc.Height;
        if (width <= 0 || height <= 0)
            throw new InvalidOperationException("D3D texture has invalid dimensions.");

        // A new staging texture is created for every call and freed at the end of the call.
        using var stagingTexture = CreateStagingTexture(device, desc);

        // Serialize every D3D11 immediate-context mutation and read against
        // other users of the same device.
        var ctxLock = D3D11DeviceHost.GetImmediateContextLock(device);
        // Copy, map and unmap each take the lock separately, so other users of the context may run
        // between steps.
        lock (ctxLock)
        {
            device.ImmediateContext.CopyResource(stagingTexture, texture);
        }

        MappedSubresource mapped;
        lock (ctxLock)
        {
            mapped = device.ImmediateContext.Map(stagingTexture, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        }
        System.Threading.Interlocked.Increment(ref _readbackCount);
        try
        {
            var bitmap = new SkiaSharp.SKBitmap(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Premul);
            // The bitmap is cleared to black before the copy, so any part that is not copied stays
            // black.
            bitmap.Erase(SkiaSharp.SKColors.Black);
            var rowBytes = width * 4;
            var destinationPtr = bitmap.GetPixels();
            if (destinationPtr == nint.Zero)
            {
                bitmap.Dispose();
                throw new InvalidOperationException("Failed to lock SKBitmap pixels.");
            }

            var destination = (byte*)destinationPtr;
            var source = (byte*)mapped.DataPointer;
            // Rows are copied one at a time because the mapped RowPitch can exceed width*4 and
            // differ from the bitmap's row stride.
            for (var row = 0; row < height; row++)
            {
                Buffer.MemoryCopy(
                    source + ((long)row * mapped.RowPitch),
                    destination + ((long)row * bitmap.RowBytes),
                    rowBytes,
                    rowBytes);
            }

            // Scaling happens only when both targets are positive and differ from the texture
            // size; a 0 for either keeps the native size.
            if (targetWidth > 0 && targetHeight > 0 && (targetWidth != width || targetHeight != height))
            {
                var scaled = ZenroTec.Agent.Capture.Screen.ScreenCaptureScaler.ScaleTo(bitmap, targetWidth, targetHeight);
                bitmap.Dispose();
                return scaled;
            }

            return bitmap;
        }
        finally
        {
            // Unmapping runs even if the bitmap build throws, so the staging texture is never left
            // mapped.
            lock (ctxLock)
            {
                device.ImmediateContext.Unmap(stagingTexture, 0);
            }
        }
    }

    public static SkiaSharp.SKBitmap ReadToSkBitmap(ID3D11Device device, IDirect3DSurface surface, int targetWidth = 0, int targetHeight = 0)
    {
        using var texture = WgcCaptureInterop.GetTextureFromSurface(surface);
        return ReadToSkBitmap(device, texture, targetWidth, targetHeight);
    }

    private static ID3D11Texture2D CreateStagingTexture(ID3D11Device device, Texture2DDescription sourceDescription)
    {
        var description = new Texture2DDescription
        {
            Width = sourceDescription.Width,
            Height = sourceDescription.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = sourceDescription.Format,
            SampleDescription = new Vortice.DXGI.SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            BindFlags = BindFlags.None,
            CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = ResourceOptionFlags.None
        };

        return device.CreateTexture2D(description);
    }
}
