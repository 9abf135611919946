using ZenroTec.Protocol;
using ZenroTec.Viewer.Services;

namespace ZenroTec.Viewer.Tests;

/// <summary>The start-up and tunnel-status rules App and MainViewModel decide on.</summary>
public sealed class LaunchRulesTests
{
    [Fact]
    public void Command_line_switches_win_in_their_order_and_a_bare_code_is_normalized()
    {
        var path = Path.GetTempFileName();
        try
        {
            Assert.Equal(ViewerLaunchMode.ShortcutId, ViewerLaunchArguments.TryParse(["--connect", "123 456", "--shortcut", "s1", path]).Mode);
            Assert.Equal(ViewerLaunchMode.ConnectionFile, ViewerLaunchArguments.TryParse([path, "123-456"]).Mode);
            var code = ViewerLaunchArguments.TryParse(["123-456 789"]);
            Assert.Equal(ViewerLaunchMode.AccessCode, code.Mode);
            Assert.Equal("123456789", code.AccessCode);
            Assert.Equal(ViewerLaunchMode.Picker, ViewerLaunchArguments.TryParse(["--connect", "abc"]).Mode);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Relay_error_marker_carries_code_and_a_message_that_may_hold_colons()
    {
        var marker = TunnelProgressMessages.FormatRelayError(new ErrorPayload { Code = ViewerErrorCodes.PlanLimitReached, Message = "Лимит: 1 сеанс" });

        Assert.True(TunnelProgressMessages.TryParseRelayError(marker, out var code, out var message));
        Assert.Equal(ViewerErrorCodes.PlanLimitReached, code);
        Assert.Equal("Лимит: 1 сеанс", message);
        Assert.True(TunnelProgressMessages.TryParseRelayError("@error: :текст", out var blank, out _));
        Assert.Null(blank);
        Assert.False(TunnelProgressMessages.TryParseRelayError(TunnelProgressMessages.SessionLost, out _, out _));
    }
}
