/*
 * Opens a remote-desktop portal session with screen casting and holds everything needed to drive
 * it and tear it down: the bus, the RemoteDesktop proxy, the session object and handle, the
 * selected streams, the PipeWire remote handle and a clipboard portal. StartAsync builds these in
 * a fixed order and undoes whatever was created if a step fails. Afterwards the Notify methods
 * forward pointer and keyboard input to the portal under the session handle. DisposeAsync releases
 * everything exactly once.
 */
using System.Runtime.InteropServices;
using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

internal sealed class PortalScreenViewSession : IAsyncDisposable
{
    /// <summary>
    /// State values sent with pointer button events. Keyboard events reuse the same pair.
    /// </summary>
    private const uint ButtonReleased = 0;
    private const uint ButtonPressed = 1;

    private readonly PortalSessionBus _bus;
    private readonly RemoteDesktop _remoteDesktop;
    private readonly Session _session;
    private readonly ObjectPath _sessionHandle;
    private readonly IReadOnlyList<PortalScreenStream> _streams;
    private SafeHandle? _pipeWireRemote;
    private int _disposed;

    internal ClipboardPortal Clipboard { get; }

    private PortalScreenViewSession(
        PortalSessionBus bus,
        RemoteDesktop remoteDesktop,
        Session session,
        ObjectPath sessionHandle,
        IReadOnlyList<PortalScreenStream> streams,
        SafeHandle? pipeWireRemote,
        ClipboardPortal clipboard)
    {
        _bus = bus;
        _remoteDesktop = remoteDesktop;
        _session = session;
        _sessionHandle = sessionHandle;
        _streams = streams;
        _pipeWireRemote = pipeWireRemote;
        Clipboard = clipboard;
    }

    public IReadOnlyList<PortalScreenStream> Streams => _streams;

    /// <summary>
    /// Node id of the first entry in _streams.
    /// </summary>
    public uint PrimaryStreamNodeId => _streams[0].NodeId;

    public SafeHandle PipeWireRemote
    {
        // The field becomes null once DisposeAsync releases the handle. After that, reading this
        // property throws ObjectDisposedException instead of handing out a disposed handle.
        get => _pipeWireRemote ?? throw new ObjectDisposedException(nameof(PortalScreenViewSession));
    }

    public static async Task<PortalScreenViewSession> StartAsync(
        bool allowMultipleMonitors,
        CancellationToken cancellationToken)
    {
        var bus = await PortalSessionBus.ConnectAsync(cancellationToken).ConfigureAwait(false);
        ObjectPath? createdHandle = null;
        ClipboardPortal? clipboard = null;

        try
        {
            var portal = bus.Portal;
            var remoteDesktop = ObjectFactory.CreateRemoteDesktop(portal, PortalSessionBus.DesktopPath);
            var screenCast = ObjectFactory.CreateScreenCast(portal, PortalSessionBus.DesktopPath);

            // Registration runs before the handshake. RegisterApplicationAsync ignores the replies
            // of portals that lack the host registry, so this step does not block older portals.
            await bus.RegisterApplicationAsync(cancellationToken).ConfigureAwait(false);

            // The first callback receives the session handle and a version, then builds and
            // prepares the clipboard. The second callback passes the start result to that same
            // clipboard's Activate.
            var (sessionHandle, streams) = await PortalHandshake.StartAsync(
                    new PortalHandshakePeer(bus),
                    new PortalConsentStore(null),
                    allowMultipleMonitors,
                    cancellationToken,
                    async (handle, version, token) =>
                    {
                        clipboard = new ClipboardPortal(new ClipboardPortalTransport(bus, handle), handle);
                        await clipboard.PrepareAsync(version, token).ConfigureAwait(false);
                    },
                    start => clipboard!.Activate(start))
                .ConfigureAwait(false);
            // Recorded so the catch block can close the portal session if opening the PipeWire
            // remote, or anything after it, fails.
            createdHandle = sessionHandle;
            var pipeWireRemote = await screenCast
                .OpenPipeWireRemoteAsync(sessionHandle, new Dictionary<string, VariantValue>())
                .ConfigureAwait(false);
            return new PortalScreenViewSession(
                bus,
                remoteDesktop,
                ObjectFactory.CreateSession(portal, sessionHandle),
                sessionHandle,
                streams,
                pipeWireRemote,
                clipboard!);
        }
        catch
        {
            // Cleanup runs in reverse order of creation: clipboard, then the portal session, then
            // the bus. Errors from closing the session are swallowed so they cannot replace the
            // exception being rethrown.
            if (clipboard is not null) await clipboard.DisposeAsync().ConfigureAwait(false);
            if (createdHandle is { } handle)
            {
                try { await ObjectFactory.CreateSession(bus.Portal, handle).CloseAsync().ConfigureAwait(false); }
                catch { }
            }
            await bus.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// The position is given for the stream named by streamNodeId, which need not be
    /// PrimaryStreamNodeId when several monitors were shared. The options dictionary is always
    /// empty.
    /// </summary>
    public Task NotifyPointerMotionAbsoluteAsync(uint streamNodeId, double x, double y)
        => _remoteDesktop.NotifyPointerMotionAbsoluteAsync(
            _sessionHandle,
            new Dictionary<string, VariantValue>(),
            streamNodeId,
            x,
            y);

    public Task NotifyPointerButtonAsync(int evdevButtonCode, bool pressed)
        => _remoteDesktop.NotifyPointerButtonAsync(
            _sessionHandle,
            new Dictionary<string, VariantValue>(),
            evdevButtonCode,
            pressed ? ButtonPressed : ButtonReleased);

    public Task NotifyPointerAxisDiscreteAsync(uint axis, int steps)
        => _remoteDesktop.NotifyPointerAxisDiscreteAsync(
            _sessionHandle,
            new Dictionary<string, VariantValue>(),
            axis,
            steps);

    public Task NotifyKeyboardKeycodeAsync(int evdevKeyCode, bool pressed)
        => _remoteDesktop.NotifyKeyboardKeycodeAsync(
            _sessionHandle,
            new Dictionary<string, VariantValue>(),
            evdevKeyCode,
            pressed ? ButtonPressed : ButtonReleased);

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. Later or concurrent calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await Clipboard.DisposeAsync().ConfigureAwait(false);
        // A failed close is ignored so the PipeWire handle and the bus are still released.
        try { await _session.CloseAsync().ConfigureAwait(false); }
        catch { }
        // Swapping the field to null makes PipeWireRemote throw from now on and keeps the handle
        // from being disposed twice.
        Interlocked.Exchange(ref _pipeWireRemote, null)?.Dispose();
        // The bus goes last because the clipboard transport and the session object above were both
        // built on it.
        await _bus.DisposeAsync().ConfigureAwait(false);
    }
}
