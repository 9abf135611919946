namespace ZenroTec.Protocol.Capture;

/// <summary>A changed screen tile, in pixels.</summary>
public readonly record struct CaptureTileRect(int X, int Y, int Width, int Height);
