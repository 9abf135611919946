using System.Drawing;
using SkiaSharp;
using Vortice.Direct3D11;

namespace ZenroTec.Agent.Capture.Screen;

/// <summary>
/// One capture backend (WGC, DXGI duplication or GDI). Bitmaps handed out are owned by the caller;
/// textures are not.
/// </summary>
internal interface IScreenCapture : IDisposable
{
    (int Width, int Height) GetScreenSize();

    SKBitmap? CaptureFrame();

    CaptureFrameResult? TryCaptureFrameWithDirtyRects();

    bool TryGetCursorState(out CaptureCursorState state);

    bool TryConsumeDesktopReset();

    bool TryConsumeDesktopRestartRequest();

    ID3D11Texture2D? TryGetLastD3DTexture() => null;

    Rectangle[]? TryCaptureDirtyRectsOnly() => null;

    Rectangle[]? TryCaptureDirtyAndMoveRects(out MoveRect[]? moveRects)
    {
        moveRects = null;
        return null;
    }

    MoveRect[]? TryCaptureMoveRectsOnly() => null;

    ID3D11Device? GetD3DDevice() => null;

    /// <summary>True when new frames are signalled by <see cref="TryConsumeGpuFrameUpdate"/> rather than by a bitmap.</summary>
    bool UsesGpuFrameTickForHwPath => false;

    bool TryConsumeGpuFrameUpdate() => false;

    /// <summary>Backends that stay on the GPU only produce bitmaps once asked to.</summary>
    void EnableBitmapDelivery(int fps) { }
}

/// <summary>
/// A captured frame with the areas that changed. A null dirty list means "unknown, send everything";
/// an empty one means "nothing changed".
/// </summary>
internal sealed record CaptureFrameResult(SKBitmap? Bitmap, Rectangle[]? DirtyRects, MoveRect[]? MoveRects, bool IsFullFrame);

/// <summary>A block of pixels that moved on screen (scroll or drag), in frame coordinates.</summary>
internal readonly record struct MoveRect(Rectangle Source, Rectangle Destination);

/// <summary>Mouse cursor position in screen coordinates and its shape handle (HCURSOR).</summary>
internal readonly record struct CaptureCursorState(bool Visible, int X, int Y, nint CursorHandle);
