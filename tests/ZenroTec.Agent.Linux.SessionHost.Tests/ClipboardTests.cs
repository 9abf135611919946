using Tmds.DBus.Protocol;
using ZenroTec.Agent.Linux.SessionHost.Capture;
using ZenroTec.Agent.Linux.SessionHost.Portal;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent.Linux.SessionHost.Tests;

public sealed class ClipboardTests
{
    private static readonly ObjectPath SessionPath = new("/org/freedesktop/portal/desktop/session/1_9/s");

    [Fact]
    public async Task Text_goes_both_ways_only_while_sync_and_permission_allow_it_without_echo()
    {
        var transport = new FakeClipboardTransport();
        var portal = new ClipboardPortal(transport, SessionPath);
        await portal.PrepareAsync(2, CancellationToken.None);
        portal.Activate(new PortalRequestResponse(0, new() { ["clipboard_enabled"] = true }));
        Assert.Equal(ClipboardPortalState.Active, portal.State);

        var allowed = true;
        var sent = new List<byte[]>();
        var errors = new List<ClipboardPortalError>();
        using var relay = new PortalClipboardRelay(portal, () => allowed, (frame, _) => { lock (sent) sent.Add(frame); return Task.CompletedTask; }, errors.Add);
        using var stop = new CancellationTokenSource();
        var pump = relay.RunAsync(stop.Token);

        // Nothing moves until the operator turns sync on.
        await relay.ApplyInputAsync(ClipboardPayload.BuildTextBody("early"), CancellationToken.None);
        Assert.Empty(transport.Selections);
        relay.HandleSyncCommand(CaptureProtocol.BuildRemoteOperatorCursorInput(true, "")[1..]);

        // Operator → desktop: offered as the session's selection, handed over on transfer.
        await relay.ApplyInputAsync(ClipboardPayload.BuildTextBody("привет"), CancellationToken.None);
        Assert.Contains(ClipboardPortal.TextMime, transport.Selections.Single());
        await transport.Transfer(SessionPath, ClipboardPortal.TextMime, 7);
        Assert.Equal(("привет", true), (ClipboardPortal.Utf8.GetString(transport.Written[7]), transport.Done[7]));

        // The same text coming back from the desktop is not echoed to the operator.
        transport.LocalText = "привет";
        await transport.OwnerChanged(SessionPath, [ClipboardPortal.TextMime], false);
        // Desktop → operator.
        transport.LocalText = "hello";
        await transport.OwnerChanged(SessionPath, [ClipboardPortal.TextMime], false);
        await WaitUntil(() => sent.Count > 0);
        Assert.True(CaptureProtocol.TryReadFrameHeader(sent.Single(), out var type, out var body));
        Assert.True(ClipboardPayload.TryParseBody(body, out var manifest));
        Assert.Equal(((byte)CaptureMessageType.Clipboard, "hello"), (type, manifest.Text));

        // The local user revokes the clipboard: the desktop's selection stays home.
        allowed = false;
        relay.RefreshPermission();
        transport.LocalText = "secret";
        await transport.OwnerChanged(SessionPath, [ClipboardPortal.TextMime], false);
        await Task.Delay(100);
        Assert.Single(sent);
        Assert.Empty(errors);

        stop.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => pump);
    }

    [Fact]
    public async Task Portal_without_clipboard_leaves_the_session_without_it()
    {
        var portal = new ClipboardPortal(new FakeClipboardTransport(), SessionPath);
        await portal.PrepareAsync(1, CancellationToken.None);
        Assert.Equal((ClipboardPortalState.Closed, "clipboard_unsupported"), (portal.State, portal.LastError?.Code));

        var refused = new ClipboardPortal(new FakeClipboardTransport(), SessionPath);
        await refused.PrepareAsync(2, CancellationToken.None);
        refused.Activate(new PortalRequestResponse(0, new()));
        Assert.Equal((ClipboardPortalState.Closed, "clipboard_not_granted"), (refused.State, refused.LastError?.Code));
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(20);
    }
}

/// <summary>The portal's Clipboard calls, answered in memory: the desktop's selection is LocalText.</summary>
internal sealed class FakeClipboardTransport : IClipboardPortalTransport
{
    private Action<ObjectPath, string[], bool>? _ownerChanged;
    private Action<ObjectPath, string, uint>? _transfer;
    public string LocalText { get; set; } = "";
    public List<string[]> Selections { get; } = [];
    public Dictionary<uint, byte[]> Written { get; } = [];
    public Dictionary<uint, bool> Done { get; } = [];

    public Task<uint> GetVersionAsync(CancellationToken cancellationToken) => Task.FromResult(1u);
    public Task RequestAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    public Task SetSelectionAsync(string[] mimeTypes, CancellationToken cancellationToken)
    {
        Selections.Add(mimeTypes);
        return Task.CompletedTask;
    }

    public Task WriteDoneAsync(uint serial, bool success, CancellationToken cancellationToken)
    {
        lock (Done) Done[serial] = success;
        return Task.CompletedTask;
    }

    public Task<Stream> ReadAsync(string mimeType, CancellationToken cancellationToken) =>
        Task.FromResult<Stream>(new MemoryStream(ClipboardPortal.Utf8.GetBytes(LocalText)));

    public Task<Stream> WriteAsync(uint serial, CancellationToken cancellationToken) =>
        Task.FromResult<Stream>(new CapturingStream(bytes => { lock (Written) Written[serial] = bytes; }));

    public Task SubscribeAsync(Action<ObjectPath, string[], bool> ownerChanged, Action<ObjectPath, string, uint> transfer,
        Action closed, Action<Exception> error, CancellationToken cancellationToken)
    {
        _ownerChanged = ownerChanged;
        _transfer = transfer;
        return Task.CompletedTask;
    }

    public async Task OwnerChanged(ObjectPath session, string[] mimeTypes, bool owner)
    {
        _ownerChanged!(session, mimeTypes, owner);
        await Task.Delay(50);
    }

    public async Task Transfer(ObjectPath session, string mime, uint serial)
    {
        _transfer!(session, mime, serial);
        for (var i = 0; i < 100; i++)
        {
            lock (Done) if (Done.ContainsKey(serial)) return;
            await Task.Delay(10);
        }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private sealed class CapturingStream(Action<byte[]> onClose) : MemoryStream
    {
        protected override void Dispose(bool disposing)
        {
            if (disposing) onClose(ToArray());
            base.Dispose(disposing);
        }
    }
}
