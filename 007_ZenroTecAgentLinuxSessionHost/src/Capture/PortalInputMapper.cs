using ZenroTec.Agent.Linux.SessionHost.Portal;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>
/// Turns the operator's input (desktop coordinates of the composed picture, Windows virtual-key
/// codes, viewer button numbers) into what the RemoteDesktop portal takes: a stream node with
/// stream-relative coordinates, evdev key and button codes.
/// </summary>
internal static class PortalInputMapper
{
    internal const int EvdevLeftCtrl = 29;
    internal const int EvdevLeftAlt = 56;
    internal const int EvdevDelete = 111;

    /// <summary>
    /// The composed picture starts at the top-left-most stream (as the H.264 pipeline places
    /// them), so desktop (0, 0) is that corner. A point outside every stream goes to the nearest
    /// one, clamped to its edge. A stream without geometry takes the point as it is.
    /// </summary>
    internal static (uint NodeId, double X, double Y) MapPointer(IReadOnlyList<PortalScreenStream> streams, int desktopX, int desktopY)
    {
        if (streams.Count == 1 && !streams[0].HasGeometry) return (streams[0].NodeId, Math.Max(0, desktopX), Math.Max(0, desktopY));
        int originX = streams.Min(s => s.Position.X);
        int originY = streams.Min(s => s.Position.Y);
        int x = desktopX + originX, y = desktopY + originY;
        PortalScreenStream? best = null;
        long bestDistance = long.MaxValue;
        foreach (var stream in streams)
        {
            long dx = x < stream.Position.X ? stream.Position.X - x : x >= stream.Position.X + stream.Size.Width ? x - (stream.Position.X + stream.Size.Width - 1) : 0;
            long dy = y < stream.Position.Y ? stream.Position.Y - y : y >= stream.Position.Y + stream.Size.Height ? y - (stream.Position.Y + stream.Size.Height - 1) : 0;
            long distance = dx * dx + dy * dy;
            if (distance < bestDistance) { best = stream; bestDistance = distance; }
        }
        var target = best!;
        return (target.NodeId,
            Math.Clamp(x - target.Position.X, 0, Math.Max(0, target.Size.Width - 1)),
            Math.Clamp(y - target.Position.Y, 0, Math.Max(0, target.Size.Height - 1)));
    }

    /// <summary>Viewer buttons: 0 left, 1 right, 2 middle; evdev BTN_LEFT/RIGHT/MIDDLE.</summary>
    internal static int MapButton(byte button) => button switch
    {
        1 => 0x111,
        2 => 0x112,
        _ => 0x110,
    };

    /// <summary>
    /// Wheel delta in Windows units (120 a notch, positive away from the user) to discrete steps
    /// on the vertical axis, where positive scrolls down. A partial notch still scrolls one step.
    /// </summary>
    internal static int MapWheelSteps(short delta) =>
        delta == 0 ? 0 : -Math.Sign(delta) * Math.Max(1, Math.Abs(delta / 120));

    internal static bool TryMapKey(ushort virtualKey, out int evdevKey) => VirtualKeyToEvdev.TryGetValue(virtualKey, out evdevKey);

    private static readonly Dictionary<ushort, int> VirtualKeyToEvdev = BuildKeyMap();

    private static Dictionary<ushort, int> BuildKeyMap()
    {
        var map = new Dictionary<ushort, int>
        {
            [0x08] = 14, [0x09] = 15, [0x0D] = 28, [0x10] = 42, [0x11] = 29, [0x12] = 56, [0x13] = 119, [0x14] = 58,
            [0x1B] = 1, [0x20] = 57, [0x21] = 104, [0x22] = 109, [0x23] = 107, [0x24] = 102, [0x25] = 105, [0x26] = 103,
            [0x27] = 106, [0x28] = 108, [0x2C] = 99, [0x2D] = 110, [0x2E] = 111, [0x5B] = 125, [0x5C] = 126, [0x5D] = 127,
            [0x6A] = 55, [0x6B] = 78, [0x6D] = 74, [0x6E] = 83, [0x6F] = 98, [0x90] = 69, [0x91] = 70,
            [0xA0] = 42, [0xA1] = 54, [0xA2] = 29, [0xA3] = 97, [0xA4] = 56, [0xA5] = 100,
            [0xBA] = 39, [0xBB] = 13, [0xBC] = 51, [0xBD] = 12, [0xBE] = 52, [0xBF] = 53, [0xC0] = 41,
            [0xDB] = 26, [0xDC] = 43, [0xDD] = 27, [0xDE] = 40, [0xE2] = 86,
        };
        // Digits 1-9 then 0 sit on evdev 2..11.
        for (ushort digit = 1; digit <= 9; digit++) map[(ushort)(0x30 + digit)] = 1 + digit;
        map[0x30] = 11;
        // Letters follow the US layout rows.
        const string Letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        int[] letterCodes = [30, 48, 46, 32, 18, 33, 34, 35, 23, 36, 37, 38, 50, 49, 24, 25, 16, 19, 31, 20, 22, 47, 17, 45, 21, 44];
        for (var i = 0; i < Letters.Length; i++) map[Letters[i]] = letterCodes[i];
        // F1-F10 are 59..68, F11 and F12 87 and 88.
        for (ushort f = 0; f < 10; f++) map[(ushort)(0x70 + f)] = 59 + f;
        map[0x7A] = 87;
        map[0x7B] = 88;
        int[] keypad = [82, 79, 80, 81, 75, 76, 77, 71, 72, 73];
        for (ushort n = 0; n < 10; n++) map[(ushort)(0x60 + n)] = keypad[n];
        return map;
    }
}
