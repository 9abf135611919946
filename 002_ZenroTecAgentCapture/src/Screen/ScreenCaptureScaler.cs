using SkiaSharp;

namespace ZenroTec.Agent.Capture.Screen;

/// <summary>Down-scales captured bitmaps so the long edge fits the stream limit; sizes stay even for NV12.</summary>
internal static class ScreenCaptureScaler
{
    /// <summary>0 or less means no limit. Both results are even and at least 2.</summary>
    public static (int Width, int Height) GetScaledDimensions(int width, int height, int maxLongEdge)
    {
        if (width <= 0 || height <= 0)
        {
            return (0, 0);
        }

        var longEdge = Math.Max(width, height);
        if (maxLongEdge > 0 && longEdge > maxLongEdge)
        {
            var scale = (double)maxLongEdge / longEdge;
            width = (int)Math.Round(width * scale);
            height = (int)Math.Round(height * scale);
        }

        return (Math.Max(2, width & ~1), Math.Max(2, height & ~1));
    }

    /// <summary>Returns the same instance when no scaling is needed.</summary>
    public static SKBitmap ScaleToMaxLongEdge(SKBitmap source, int maxLongEdge)
    {
        var (width, height) = GetScaledDimensions(source.Width, source.Height, maxLongEdge);
        return width == source.Width && height == source.Height ? source : ScaleTo(source, width, height);
    }

    /// <summary>Always a new bitmap, owned by the caller.</summary>
    public static SKBitmap ScaleTo(SKBitmap source, int width, int height)
    {
        var info = new SKImageInfo(Math.Max(1, width), Math.Max(1, height), SKColorType.Bgra8888, SKAlphaType.Premul);
        var scaled = new SKBitmap(info);
        if (!source.ScalePixels(scaled, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None)))
        {
            using var canvas = new SKCanvas(scaled);
            canvas.Clear(SKColors.Black);
            using var image = SKImage.FromBitmap(source);
            canvas.DrawImage(image, new SKRect(0, 0, info.Width, info.Height), new SKSamplingOptions(SKFilterMode.Linear));
        }

        return scaled;
    }
}
