using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Capture.Screen;

/// <summary>Reads the mouse cursor of the desktop this thread is attached to (GetCursorInfo).</summary>
internal static class CursorStateReader
{
    private const int CursorShowing = 0x00000001;

    public static bool TryRead(out CaptureCursorState state)
    {
        state = default;
        var info = new CursorInfo { cbSize = Marshal.SizeOf<CursorInfo>() };
        if (!GetCursorInfo(ref info))
        {
            return false;
        }

        state = new CaptureCursorState((info.flags & CursorShowing) != 0, info.ptScreenPos.X, info.ptScreenPos.Y, info.hCursor);
        return true;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int cbSize;
        public int flags;
        public nint hCursor;
        public NativePoint ptScreenPos;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetCursorInfo(ref CursorInfo info);
}
