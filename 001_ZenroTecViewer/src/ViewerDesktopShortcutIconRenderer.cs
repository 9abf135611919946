/*
 * Builds a multi-size Windows .ico for a connection shortcut and caches it under
 * data/shortcut-icons. Each entry in IconSizes is drawn with SkiaSharp as a rounded tile in the
 * connection's accent colors, with a glyph picked by icon id and a short label. The bitmaps are
 * then encoded as PNG and packed into one icon file. Any error in rendering or writing falls back
 * to a bundled viewer icon or the executable. FormatIconLocation turns the chosen path into the
 * "path,index" form that a shortcut's IconLocation takes.
 */
using System.Globalization;
using ZenroTec.Protocol;
using ZenroTec.Viewer.ViewModels;
using SkiaSharp;

namespace ZenroTec.Viewer;

public static class ViewerDesktopShortcutIconRenderer
{
    /// <summary>
    /// Sizes must stay at most 256, because the ICO directory stores each dimension in one byte,
    /// where 0 means 256.
    /// </summary>
    private static readonly int[] IconSizes = [32, 48, 256];

    public static string CreateOrUpdateIconFile(
        string appDirectory,
        string cacheKey,
        string iconId,
        string colorId,
        string displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(appDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheKey);

        var cacheDir = System.IO.Path.Combine(appDirectory, "data", "shortcut-icons");
        System.IO.Directory.CreateDirectory(cacheDir);

        // The cache key is sanitized like a shortcut name, so one connection id always maps to the
        // same .ico, and File.Create in a later call overwrites it.
        var safeKey = ViewerDesktopShortcutPathHelper.SanitizeShortcutFileName(cacheKey);
        var iconPath = System.IO.Path.Combine(cacheDir, safeKey + ".ico");
        var resolvedIconId = ConnectionIconId.Resolve(iconId, "rdp");

        try
        {
            // ToArray renders every size before writing. The inner finally disposes the bitmaps
            // even when encoding or writing throws.
            var bitmaps = IconSizes.Select(size => RenderConnectionIcon(size, resolvedIconId, colorId, displayName)).ToArray();
            try
            {
                WritePngIcoFile(iconPath, bitmaps);
            }
            finally
            {
                foreach (var bitmap in bitmaps)
                    bitmap.Dispose();
            }

            // A missing or empty file counts as failure and falls to the fallback. So does any
            // exception from rendering, color parsing or file I/O.
            if (System.IO.File.Exists(iconPath) && new System.IO.FileInfo(iconPath).Length > 0)
                return iconPath;
        }
        catch
        {
        }

        return ResolveFallbackIconPath(appDirectory);
    }

    public static string FormatIconLocation(string iconPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(iconPath);
        var fullPath = System.IO.Path.GetFullPath(iconPath);
        // The ",0" suffix selects the first image in the file. When the file does not exist, the
        // running executable is offered instead, and the missing path is returned only if that is
        // unavailable too.
        if (fullPath.EndsWith(".ico", StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(fullPath))
            return fullPath + ",0";

        if (System.IO.File.Exists(fullPath))
            return fullPath + ",0";

        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) && System.IO.File.Exists(processPath))
            return System.IO.Path.GetFullPath(processPath) + ",0";

        return fullPath + ",0";
    }

    private static string ResolveFallbackIconPath(string appDirectory)
    {
        // The order is the bundled icon, then the executable. If neither exists, the bundled path
        // is still returned.
        var bundled = System.IO.Path.Combine(appDirectory, "icon", "viewer.ico");
        if (System.IO.File.Exists(bundled))
            return bundled;

        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) && System.IO.File.Exists(processPath))
            return processPath;

        return bundled;
    }

    private static SKBitmap RenderConnectionIcon(int size, string iconId, string colorId, string displayName)
    {
        var accent = ParseSkColor(ConnectionIconMapper.IconAccentBackground(iconId, colorId));
        var accentBorder = ParseSkColor(ConnectionIconMapper.IconAccentBorderBrush(iconId, colorId));
        var foreground = ParseSkColor(ConnectionIconMapper.IconAccentForeground(iconId, colorId));
        var label = GetIconLabel(iconId, displayName);

        var bitmap = new SKBitmap(size, size, SKColorType.Rgba8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(SKColors.Transparent);

        var rect = new SKRect(0, 0, size, size);
        // Geometry scales with size. At 48 px the corner radius is 10.56, the border inset 3.84
        // and the border width max(1.5, 1.68) = 1.68. At 32 px the 1.5 floor applies.
        var radius = size * 0.22f;

        using (var fill = new SKPaint
        {
            Color = accent,
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        })
        {
            canvas.DrawRoundRect(rect, radius, radius, fill);
        }

        var inset = size * 0.08f;
        var borderRect = new SKRect(inset, inset, size - inset, size - inset);
        using (var stroke = new SKPaint
        {
            Color = accentBorder,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.5f, size * 0.035f),
        })
        {
            canvas.DrawRoundRect(borderRect, radius * 0.82f, radius * 0.82f, stroke);
        }

        DrawConnectionGlyph(canvas, iconId, foreground, size);
        DrawCenterLabel(canvas, label, foreground, size);

        return bitmap;
    }

    private static void DrawConnectionGlyph(SKCanvas canvas, string iconId, SKColor foreground, int size)
    {
        using var paint = new SKPaint
        {
            Color = foreground,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = Math.Max(1.5f, size * 0.05f),
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };

        var center = size * 0.5f;
        var top = size * 0.43f;
        // Glyph coordinates are laid out for a 48 px tile and multiplied by scale, about 5.33 at
        // 256 px. top sits above center to leave room for the label.
        var scale = size / 48f;

        switch (iconId)
        {
            case "server":
                for (var i = 0; i < 3; i++)
                {
                    var y = top - 10f * scale + (i * 8f * scale);
                    canvas.DrawRoundRect(center - 11f * scale, y, 22f * scale, 6f * scale, 2f * scale, 2f * scale, paint);
                }
                break;

            case "cloud":
                canvas.DrawCircle(center - 6f * scale, top, 5f * scale, paint);
                canvas.DrawCircle(center + 5f * scale, top - 2f * scale, 6f * scale, paint);
                canvas.DrawCircle(center + 8f * scale, top + 4f * scale, 4.5f * scale, paint);
                break;

            case "tv":
                canvas.DrawRoundRect(center - 12f * scale, top - 8f * scale, 24f * scale, 15f * scale, 2f * scale, 2f * scale, paint);
                canvas.DrawLine(center - 5f * scale, top + 9f * scale, center + 5f * scale, top + 9f * scale, paint);
                break;

            case "terminal":
                canvas.DrawRoundRect(center - 12f * scale, top - 9f * scale, 24f * scale, 18f * scale, 2f * scale, 2f * scale, paint);
                canvas.DrawLine(center - 7f * scale, top - 1f * scale, center - 2f * scale, top + 3f * scale, paint);
                canvas.DrawLine(center - 7f * scale, top + 3f * scale, center - 2f * scale, top - 1f * scale, paint);
                break;

            case "globe":
                canvas.DrawCircle(center, top, 10f * scale, paint);
                canvas.DrawLine(center, top - 10f * scale, center, top + 10f * scale, paint);
                canvas.DrawLine(center - 10f * scale, top, center + 10f * scale, top, paint);
                break;

            case "desktop":
                canvas.DrawRoundRect(center - 12f * scale, top - 9f * scale, 24f * scale, 16f * scale, 2f * scale, 2f * scale, paint);
                canvas.DrawLine(center - 8f * scale, top + 9f * scale, center + 8f * scale, top + 9f * scale, paint);
                break;

            // Ids with no case of their own, laptop-code among them, get a screen with a
            // horizontal divider.
            default:
                canvas.DrawRoundRect(center - 12f * scale, top - 8f * scale, 24f * scale, 16f * scale, 2f * scale, 2f * scale, paint);
                canvas.DrawLine(center - 12f * scale, top + 1f * scale, center + 12f * scale, top + 1f * scale, paint);
                break;
        }
    }

    private static void DrawCenterLabel(SKCanvas canvas, string label, SKColor foreground, int size)
    {
        if (string.IsNullOrWhiteSpace(label))
            return;

        using var typeface = SKTypeface.FromFamilyName("Segoe UI", SKFontStyle.Bold);
        using var font = new SKFont(typeface, size * 0.24f);
        using var paint = new SKPaint
        {
            Color = foreground,
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };

        // The label is centered by its measured width, and its baseline is raised by the descent
        // so that descenders end at 82% of the tile height.
        var width = font.MeasureText(label);
        var metrics = font.Metrics;
        var x = (size - width) / 2f;
        var y = size * 0.82f - metrics.Descent;
        canvas.DrawText(label, x, y, font, paint);
    }

    private static string GetIconLabel(string iconId, string displayName)
    {
        // The first letter or digit of the display name wins, so "  #web01" gives "W". Only names
        // with neither fall back to a code per icon id.
        var initial = GetDisplayInitial(displayName);
        if (!string.IsNullOrWhiteSpace(initial))
            return initial;

        return iconId switch
        {
            "server" => "SRV",
            "cloud" => "CLD",
            "tv" => "TV",
            "terminal" => "TRM",
            "globe" => "WEB",
            "desktop" => "PC",
            "laptop-code" => "RDP",
            _ => "DL",
        };
    }

    private static string GetDisplayInitial(string displayName)
    {
        var trimmed = (displayName ?? "").Trim();
        if (trimmed.Length == 0)
            return "";

        foreach (var ch in trimmed)
        {
            if (char.IsLetterOrDigit(ch))
                return char.ToUpperInvariant(ch).ToString(CultureInfo.InvariantCulture);
        }

        return "";
    }

    private static SKColor ParseSkColor(string hex)
    {
        var trimmed = (hex ?? "").Trim().TrimStart('#');
        if (trimmed.Length != 6)
            return SKColor.Parse("#4F46E5");

        // Only exactly six hex digits, with an optional "#", are parsed. Other lengths get a fixed
        // default, and non-hex characters make Convert.ToByte throw, which CreateOrUpdateIconFile
        // catches.
        var r = Convert.ToByte(trimmed[..2], 16);
        var g = Convert.ToByte(trimmed.Substring(2, 2), 16);
        var b = Convert.ToByte(trimmed.Substring(4, 2), 16);
        return new SKColor(r, g, b);
    }

    private static void WritePngIcoFile(string iconPath, IReadOnlyList<SKBitmap> bitmaps)
    {
        // Every image is encoded first, because the directory entries need each image's byte
        // length before any image data is written.
        var pngBlobs = new List<byte[]>(bitmaps.Count);
        foreach (var bitmap in bitmaps)
        {
            using var image = SKImage.FromBitmap(bitmap);
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            pngBlobs.Add(data.ToArray());
        }

        using var file = System.IO.File.Create(iconPath);
        using var writer = new System.IO.BinaryWriter(file);

        // ICONDIR header: reserved 0, type 1 for icon, then the image count.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)pngBlobs.Count);

        // Image data starts after the 6-byte header and one 16-byte entry per image. With three
        // images the first PNG lands at offset 54, and each later one at the previous offset plus
        // its length.
        var offset = 6 + 16 * pngBlobs.Count;
        for (var i = 0; i < bitmaps.Count; i++)
        {
            var bitmap = bitmaps[i];
            var png = pngBlobs[i];
            // A 256 px dimension is written as 0. Color count and reserved stay 0, planes is 1,
            // and a bit count of 0 leaves the depth to the embedded PNG.
            writer.Write((byte)(bitmap.Width >= 256 ? 0 : bitmap.Width));
            writer.Write((byte)(bitmap.Height >= 256 ? 0 : bitmap.Height));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)1);
            writer.Write((ushort)0);
            writer.Write(png.Length);
            writer.Write(offset);
            offset += png.Length;
        }

        // Blobs are written in entry order so that the running offsets match.
        foreach (var png in pngBlobs)
            writer.Write(png);
    }
}
