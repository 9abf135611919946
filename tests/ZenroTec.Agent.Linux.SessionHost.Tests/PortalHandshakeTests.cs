using ZenroTec.Agent.Linux.SessionHost.Capture;
using ZenroTec.Agent.Linux.SessionHost.Portal;

namespace ZenroTec.Agent.Linux.SessionHost.Tests;

[Collection("portal")]
public sealed class PortalHandshakeTests(PortalBusFixture bus)
{
    [Fact]
    public async Task Session_against_the_portal_grants_both_monitors_injects_input_and_restores_consent()
    {
        bus.Portal.DenyStart = false;
        File.Delete(bus.TokenPath);
        string firstToken;
        await using (var session = await PortalScreenViewSession.StartAsync(allowMultipleMonitors: true, CancellationToken.None))
        {
            Assert.Equal([51u, 52u], session.Streams.Select(s => s.NodeId));
            Assert.True(session.Streams.All(s => s.HasGeometry));
            Assert.Contains("devices types=3 persist=2 restore=-", bus.Portal.Log);
            Assert.Contains("sources types=1 multiple=True cursor=2", bus.Portal.Log);
            // The stand-in has no Clipboard interface (as Debian 12's portal): the session goes on without it.
            Assert.Equal(ClipboardPortalState.Closed, session.Clipboard.State);
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(bus.TokenPath));
            firstToken = File.ReadAllText(bus.TokenPath);

            // Desktop (100, 50) of the composed picture lies on the left monitor.
            var (node, x, y) = PortalInputMapper.MapPointer(session.Streams, 100, 50);
            await session.NotifyPointerMotionAbsoluteAsync(node, x, y);
            Assert.True(PortalInputMapper.TryMapKey(0x41, out var keyA));
            await session.NotifyKeyboardKeycodeAsync(keyA, true);
            Assert.Contains("pointer-motion stream=51 x=100 y=50", bus.Portal.Log);
            Assert.Contains("keyboard-keycode key=30 state=1", bus.Portal.Log);
        }
        Assert.Contains(bus.Portal.Log, line => line.StartsWith("close session=", StringComparison.Ordinal));

        // The next session offers the stored token, is restored, and keeps only the new one.
        await using (var again = await PortalScreenViewSession.StartAsync(allowMultipleMonitors: false, CancellationToken.None))
        {
            Assert.Single(again.Streams);
            Assert.Contains($"devices types=3 persist=2 restore={firstToken}", bus.Portal.Log);
            Assert.Contains("start devices=3 streams=1 restored=True", bus.Portal.Log);
            Assert.NotEqual(firstToken, File.ReadAllText(bus.TokenPath));
        }
    }

    [Fact]
    public async Task Refused_consent_closes_the_portal_session_and_leaves_no_token()
    {
        new PortalConsentStore(bus.StateHome).Save("earlier-token");
        bus.Portal.DenyStart = true;
        try
        {
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(
                () => PortalScreenViewSession.StartAsync(allowMultipleMonitors: true, CancellationToken.None));
            Assert.Contains("cancelled by the local user", failure.Message);
        }
        finally
        {
            bus.Portal.DenyStart = false;
        }
        Assert.Contains("start denied", bus.Portal.Log);
        Assert.Equal("close session=", bus.Portal.Log.Last()[..14]);
        Assert.False(File.Exists(bus.TokenPath));
    }
}
