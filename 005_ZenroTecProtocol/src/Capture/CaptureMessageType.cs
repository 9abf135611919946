namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Type byte of a capture-protocol frame (<see cref="CaptureProtocol.WrapFrame"/>). Types 1 to 9
/// travel as input towards the capture helper, 10 and up come from it; clipboard goes both ways.
/// </summary>
public enum CaptureMessageType : byte
{
    /// <summary>X, Y as Int32 LE.</summary>
    MouseMove = 1,
    /// <summary>X, Y as Int32 LE, button, down flag.</summary>
    MouseButton = 2,
    /// <summary>X, Y as Int32 LE, signed Int16 LE ticks.</summary>
    MouseWheel = 3,
    /// <summary>UInt16 LE key code, down flag.</summary>
    Key = 4,
    /// <summary>Empty body.</summary>
    CtrlAltDel = 5,
    /// <summary>Enabled flag, then the operator name in UTF-8.</summary>
    RemoteOperatorCursor = 6,
    /// <summary>Empty body: the helper forces a keyframe.</summary>
    RequestKeyframe = 7,
    ViewerStats = 8,
    WebrtcStats = 9,

    /// <summary>Width, height as Int32 LE, then the avcC record.</summary>
    VideoConfig = 10,
    /// <summary>One fragment of an H.264 access unit.</summary>
    VideoAccessUnit = 11,
    /// <summary>Empty body: the helper's frame pipe dropped, the viewer restarts its decoder.</summary>
    DesktopReset = 12,
    /// <summary>Clipboard body (<see cref="ClipboardPayload"/>), in either direction.</summary>
    Clipboard = 13,
    /// <summary>Clipboard sync on/off, same body as <see cref="RemoteOperatorCursor"/>.</summary>
    ClipboardSync = 14,
    /// <summary>Helper → viewer: visible flag, then the cursor's desktop X, Y as Int32 LE.</summary>
    CursorState = 15,
    /// <summary>UTF-8 JSON <see cref="CaptureFailurePayload"/>.</summary>
    CaptureFailure = 22,
    /// <summary>One state byte; 3 means paused.</summary>
    StartupState = 24,
}
