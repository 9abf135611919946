using System.Runtime.InteropServices;
using ZenroTec.AuditLog;
using ZenroTec.Agent.Capture.Screen;
using ZenroTec.Agent.Capture.Ui;

namespace ZenroTec.Agent.Capture.Input;

/// <summary>
/// Applies the viewer's input to the desktop with SendInput. Coordinates are virtual-desktop pixels.
/// The calling thread is kept on the input desktop (the secure helper follows Winlogon/UAC), and
/// Ctrl+Alt+Del goes through SendSAS, which Windows allows for SYSTEM (or by policy).
/// </summary>
internal sealed class CaptureInputInjector
{
    private const uint InputMouse = 0;
    private const uint InputKeyboard = 1;
    private const uint MouseMove = 0x0001;
    private const uint MouseLeftDown = 0x0002;
    private const uint MouseLeftUp = 0x0004;
    private const uint MouseRightDown = 0x0008;
    private const uint MouseRightUp = 0x0010;
    private const uint MouseMiddleDown = 0x0020;
    private const uint MouseMiddleUp = 0x0040;
    private const uint MouseWheel = 0x0800;
    private const uint MouseVirtualDesk = 0x4000;
    private const uint MouseAbsolute = 0x8000;
    private const uint KeyExtended = 0x0001;
    private const uint KeyUp = 0x0002;
    private const uint MapVkToVsc = 0;
    private const uint DesktopAllAccess = 0x01FF;

    private static readonly HashSet<ushort> ExtendedKeys =
    [
        0x21, 0x22, 0x23, 0x24, 0x25, 0x26, 0x27, 0x28, // PageUp..Down arrow
        0x2C, 0x2D, 0x2E, // PrintScreen, Insert, Delete
        0x5B, 0x5C, 0x5D, // Win keys, Apps
        0x6F, 0x90, // Divide, NumLock
        0xA3, 0xA5, // Right Ctrl, Right Alt
    ];

    private long _lastDesktopCheck;

    public void MoveMouse(int x, int y)
    {
        EnsureInputDesktop();
        SendMouse(x, y, MouseMove | MouseAbsolute | MouseVirtualDesk, 0);
    }

    /// <summary>Button 0 left, 1 right, 2 middle; the pointer moves there first.</summary>
    public void MouseButton(int x, int y, byte button, bool down)
    {
        EnsureInputDesktop();
        var flag = button switch
        {
            1 => down ? MouseRightDown : MouseRightUp,
            2 => down ? MouseMiddleDown : MouseMiddleUp,
            _ => down ? MouseLeftDown : MouseLeftUp,
        };
        SendMouse(x, y, flag | MouseMove | MouseAbsolute | MouseVirtualDesk, 0);
    }

    /// <summary>Delta in wheel units (120 per notch), positive away from the user.</summary>
    public void MouseWheelAt(int x, int y, short delta)
    {
        EnsureInputDesktop();
        SendMouse(x, y, MouseWheel | MouseMove | MouseAbsolute | MouseVirtualDesk, delta);
    }

    public void Key(ushort virtualKey, bool down)
    {
        EnsureInputDesktop();
        var flags = down ? 0u : KeyUp;
        if (ExtendedKeys.Contains(virtualKey))
        {
            flags |= KeyExtended;
        }

        var input = new NativeInput
        {
            type = InputKeyboard,
            u = new InputUnion
            {
                ki = new KeyboardInput
                {
                    wVk = virtualKey,
                    wScan = (ushort)MapVirtualKey(virtualKey, MapVkToVsc),
                    dwFlags = flags,
                },
            },
        };
        Send(input);
    }

    public void CtrlAltDel()
    {
        try
        {
            SendSAS(false);
            _ = GlobalLogger.Instance.LogAsync("input: Ctrl+Alt+Del sent (SendSAS).", ZenroTecAuditLogLevel.Info);
        }
        catch (Exception ex)
        {
            _ = GlobalLogger.Instance.LogAsync("input: SendSAS failed: " + ex.Message, ZenroTecAuditLogLevel.Warning);
        }
    }

    private static void SendMouse(int x, int y, uint flags, int data)
    {
        var bounds = CaptureDisplayLayout.GetVirtualScreenBounds();
        var width = Math.Max(1, bounds.Width - 1);
        var height = Math.Max(1, bounds.Height - 1);
        var input = new NativeInput
        {
            type = InputMouse,
            u = new InputUnion
            {
                mi = new MouseInput
                {
                    dx = (int)Math.Round((x - bounds.Left) * 65535.0 / width),
                    dy = (int)Math.Round((y - bounds.Top) * 65535.0 / height),
                    mouseData = data,
                    dwFlags = flags,
                },
            },
        };
        Send(input);
    }

    private static void Send(NativeInput input)
    {
        RemoteInputGuard.NoteInjectedInput();
        if (SendInput(1, [input], Marshal.SizeOf<NativeInput>()) == 0)
        {
            _ = GlobalLogger.Instance.LogAsync($"input: SendInput failed win32={Marshal.GetLastWin32Error()}.", ZenroTecAuditLogLevel.Debug);
        }
    }

    /// <summary>At most every 250 ms: attach this thread to the desktop that now takes input.</summary>
    private void EnsureInputDesktop()
    {
        var now = Environment.TickCount64;
        if (now - _lastDesktopCheck < 250)
        {
            return;
        }

        _lastDesktopCheck = now;
        var desktop = OpenInputDesktop(0, false, DesktopAllAccess);
        if (desktop == nint.Zero)
        {
            return;
        }

        if (!SetThreadDesktop(desktop))
        {
            CloseDesktop(desktop);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int dx;
        public int dy;
        public int mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput mi;
        [FieldOffset(0)] public KeyboardInput ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeInput
    {
        public uint type;
        public InputUnion u;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, NativeInput[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint desktop);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseDesktop(nint desktop);

    [DllImport("sas.dll")]
    private static extern void SendSAS(bool asUser);
}
