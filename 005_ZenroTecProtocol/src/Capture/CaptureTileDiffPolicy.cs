/*
 * Decides whether a set of changed tiles should be sent as tiles or replaced by a full-frame
 * refresh, judged first by tile count and then by the share of screen area the tiles cover.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>Tuning for tile list diff batches.</summary>
public static class CaptureTileDiffPolicy
{
    public const int TileSize = 64;

    public const int MaxTilesPerBatch = 8;

    /// <summary>If more tiles differ than this, prefer refreshing the whole frame instead.</summary>
    public const int MaxTilesBeforeFullFrame = 12;

    public const int LargeAreaPercentThreshold = 40;

    public static int ComputeDirtyPixelArea(IReadOnlyList<CaptureTileRect> tiles)
    {
        var sum = 0;
        for (var i = 0; i < tiles.Count; i++)
        {
            var t = tiles[i];
            // Tiles with a zero or negative side add no area.
            if (t.Width <= 0 || t.Height <= 0)
                continue;
            sum += t.Width * t.Height;
        }

        return sum;
    }

    public static bool ShouldPreferFullFrame(IReadOnlyList<CaptureTileRect> tiles, int screenWidth, int screenHeight)
    {
        if (tiles.Count == 0)
            return false;
        if (tiles.Count > MaxTilesBeforeFullFrame)
            return true;
        // A zero or negative screen size forces a full frame, so the percentage is never divided
        // by zero.
        if (screenWidth <= 0 || screenHeight <= 0)
            return true;
        var total = (long)screenWidth * screenHeight;
        if (total <= 0)
            return true;
        var dirty = ComputeDirtyPixelArea(tiles);
        // Integer division truncates, so 40.9% becomes 40 and does not exceed the threshold of 40.
        return dirty * 100 / total > LargeAreaPercentThreshold;
    }
}
