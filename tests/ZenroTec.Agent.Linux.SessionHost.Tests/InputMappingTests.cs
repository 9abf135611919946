using ZenroTec.Agent.Linux.SessionHost.Capture;
using ZenroTec.Agent.Linux.SessionHost.Portal;

namespace ZenroTec.Agent.Linux.SessionHost.Tests;

public sealed class InputMappingTests
{
    private static readonly PortalScreenStream Left = new(51, (-1920, 0), (1920, 1080), true);
    private static readonly PortalScreenStream Right = new(52, (0, 0), (1280, 720), true);

    [Theory]
    // The composed picture starts at the left monitor: desktop x 1920 is the right monitor's 0.
    [InlineData(100, 50, 51u, 100, 50)]
    [InlineData(1920, 10, 52u, 0, 10)]
    [InlineData(2000, 700, 52u, 80, 700)]
    // Below the shorter right monitor: the nearest edge of it.
    [InlineData(2000, 750, 52u, 80, 719)]
    // Off the picture entirely: clamped onto the left monitor.
    [InlineData(-50, 2000, 51u, 0, 1079)]
    public void Pointer_goes_to_the_monitor_under_it_in_its_own_coordinates(int x, int y, uint node, double streamX, double streamY)
    {
        Assert.Equal((node, streamX, streamY), PortalInputMapper.MapPointer([Left, Right], x, y));
    }

    [Fact]
    public void Single_stream_without_geometry_takes_the_point_as_is()
    {
        Assert.Equal((7u, 300d, 200d), PortalInputMapper.MapPointer([new PortalScreenStream(7, default, default, false)], 300, 200));
    }

    [Theory]
    [InlineData((ushort)0x41, 30)] // A
    [InlineData((ushort)0x5A, 44)] // Z
    [InlineData((ushort)0x31, 2)]  // 1
    [InlineData((ushort)0x30, 11)] // 0
    [InlineData((ushort)0x70, 59)] // F1
    [InlineData((ushort)0x7B, 88)] // F12
    [InlineData((ushort)0x60, 82)] // numpad 0
    [InlineData((ushort)0xA3, 97)] // right Ctrl
    [InlineData((ushort)0x2E, 111)] // Delete
    public void Virtual_keys_map_to_evdev_codes(ushort virtualKey, int evdev)
    {
        Assert.True(PortalInputMapper.TryMapKey(virtualKey, out var code));
        Assert.Equal(evdev, code);
    }

    [Fact]
    public void Unknown_virtual_key_is_not_sent()
    {
        Assert.False(PortalInputMapper.TryMapKey(0xFF, out _));
    }

    [Theory]
    [InlineData((short)120, -1)]
    [InlineData((short)-360, 3)]
    [InlineData((short)30, -1)]
    [InlineData((short)0, 0)]
    public void Wheel_delta_becomes_discrete_steps_down_positive(short delta, int steps)
    {
        Assert.Equal(steps, PortalInputMapper.MapWheelSteps(delta));
    }

    [Fact]
    public void Buttons_map_to_evdev_left_right_middle()
    {
        Assert.Equal([0x110, 0x111, 0x112], new byte[] { 0, 1, 2 }.Select(PortalInputMapper.MapButton));
    }

    [Fact]
    public void Launcher_arguments_parse_into_capture_options()
    {
        var relay = Guid.NewGuid();
        string[] args = ["--capture", "--relay-session", relay.ToString("D"), "--display-mode", "primary", "--bitrate-kbps", "4000",
            "--target-fps", "25", "--gop-frames", "50", "--audio-codec", "opus"];
        Assert.True(LinuxCaptureCommandLine.TryParse(args, out var options));
        Assert.Equal(new LinuxCaptureStartOptions(relay.ToString("N"), "primary", 4000, 25, 50, "opus"), options);
        Assert.False(LinuxCaptureCommandLine.TryParse(["--relay-session", relay.ToString("N")], out _));
        Assert.False(LinuxCaptureCommandLine.TryParse(["--capture", "--relay-session", "not-a-guid"], out _));
    }

    [Fact]
    public void Keyframe_is_an_access_unit_holding_an_idr_slice()
    {
        byte[] idr = [0, 0, 0, 2, 0x09, 0xF0, 0, 0, 0, 3, 0x65, 0x88, 0x84];
        byte[] delta = [0, 0, 0, 3, 0x41, 0x9A, 0x02];
        byte[] overrun = [0, 0, 0, 9, 0x65];
        Assert.True(LinuxCaptureHost.IsKeyframe(idr));
        Assert.False(LinuxCaptureHost.IsKeyframe(delta));
        Assert.False(LinuxCaptureHost.IsKeyframe(overrun));
    }
}
