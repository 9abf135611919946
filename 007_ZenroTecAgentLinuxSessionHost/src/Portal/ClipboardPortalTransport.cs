/*
 * Gives one remote desktop session access to the portal clipboard over D-Bus. Plain method calls
 * read the version, request the clipboard, announce a selection and report a finished write. Two
 * calls return a file descriptor that is wrapped in ClipboardPortalFdStream for reading or writing
 * the data. SubscribeAsync registers three signal matches and turns their bodies into callbacks.
 * ClipboardPortalSubscriptions holds those registrations, so a failed subscribe or DisposeAsync
 * removes all of them together.
 */
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

internal sealed class ClipboardPortalSubscriptions : IDisposable
{
    private readonly object _gate = new();
    private readonly List<IDisposable> _observers = new();
    private bool _disposed;

    /// <summary>
    /// If the wait fails or is cancelled, the whole set is disposed, and DisposeLateAsync releases
    /// the registration if it completes later.
    /// </summary>
    internal async Task AddAsync(ValueTask<IDisposable> registration, CancellationToken cancellationToken)
    {
        var pending = registration.AsTask();
        IDisposable observer;
        try { observer = await pending.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch { Dispose(); DisposeLateAsync(pending); throw; }
        lock (_gate)
        {
            // A registration that arrives after Dispose or cancellation is released at once;
            // cancellation is thrown before the disposed error when both apply.
            if (_disposed || cancellationToken.IsCancellationRequested)
            {
                observer.Dispose();
                Dispose();
                cancellationToken.ThrowIfCancellationRequested();
                throw new ObjectDisposedException(nameof(ClipboardPortalSubscriptions));
            }
            _observers.Add(observer);
        }
    }

    private static async Task DisposeLateAsync(Task<IDisposable> pending)
    {
        try { (await pending.ConfigureAwait(false)).Dispose(); }
        catch { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Later AddAsync calls dispose each new observer instead of keeping it.
            if (_disposed) return;
            _disposed = true;
            foreach (var observer in _observers) observer.Dispose();
            _observers.Clear();
        }
    }
}

internal sealed partial class ClipboardPortalTransport : IClipboardPortalTransport, IAsyncDisposable
{
    private readonly ClipboardPortalSubscriptions _observers;
    private PortalSessionBus _bus;
    private ObjectPath _session;
    private const string Service = "org.freedesktop.portal.Desktop";
    private const string Interface = "org.freedesktop.portal.Clipboard";

    public ClipboardPortalTransport(PortalSessionBus bus, ObjectPath session)
    {
        _bus = bus;
        _session = session;
        _observers = new();
    }

    private DBusConnection Connection => _bus.Connection;

    /// <summary>
    /// Reads the version through org.freedesktop.DBus.Properties.Get and unwraps the returned
    /// variant. WaitAsync only stops waiting on cancellation and does not withdraw the D-Bus call.
    /// </summary>
    public Task<uint> GetVersionAsync(CancellationToken cancellationToken) =>
        Connection.CallMethodAsync(VersionMessage(), static (message, _) => PortalRequestResponse.Unwrap(message.GetBodyReader().ReadVariantValue()).GetUInt32()).WaitAsync(cancellationToken);

    private MessageBuffer VersionMessage()
    {
        using var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(destination: Service, path: PortalSessionBus.DesktopPath,
            @interface: "org.freedesktop.DBus.Properties", member: "Get", signature: "ss");
        writer.WriteString(Interface);
        writer.WriteString("version");
        return writer.CreateMessage();
    }

    /// <summary>
    /// Every call starts with the session path, and the switch appends that member's extra
    /// arguments. The signature must match what the branch writes, and SetSelection and
    /// SelectionRead need non-null mimeTypes or mime.
    /// </summary>
    private MessageBuffer Message(string member, string signature, string? mime = null, uint serial = 0,
        bool success = false, string[]? mimeTypes = null)
    {
        using var writer = Connection.GetMessageWriter();
        writer.WriteMethodCallHeader(destination: Service, path: PortalSessionBus.DesktopPath,
            @interface: Interface, member: member, signature: signature);
        writer.WriteObjectPath(_session);
        switch (member)
        {
            case "RequestClipboard":
                writer.WriteDictionary(new Dictionary<string, VariantValue>());
                break;
            case "SetSelection":
                writer.WriteDictionary(new Dictionary<string, VariantValue>
                    { ["mime_types"] = VariantValue.Array(mimeTypes!) });
                break;
            case "SelectionRead":
                writer.WriteString(mime!);
                break;
            case "SelectionWrite":
                writer.WriteUInt32(serial);
                break;
            case "SelectionWriteDone":
                writer.WriteUInt32(serial);
                writer.WriteBool(success);
                break;
        }
        return writer.CreateMessage();
    }

    public Task RequestAsync(CancellationToken cancellationToken) =>
        Connection.CallMethodAsync(Message("RequestClipboard", "oa{sv}")).WaitAsync(cancellationToken);

    public Task SetSelectionAsync(string[] mimeTypes, CancellationToken cancellationToken) =>
        Connection.CallMethodAsync(Message("SetSelection", "oa{sv}", mimeTypes: mimeTypes)).WaitAsync(cancellationToken);

    public Task WriteDoneAsync(uint serial, bool success, CancellationToken cancellationToken) =>
        Connection.CallMethodAsync(Message("SelectionWriteDone", "oub", serial: serial, success: success)).WaitAsync(cancellationToken);

    public Task<System.IO.Stream> ReadAsync(string mimeType, CancellationToken cancellationToken) =>
        OpenAsync(Message("SelectionRead", "os", mime: mimeType), System.IO.FileAccess.Read, cancellationToken);

    public Task<System.IO.Stream> WriteAsync(uint serial, CancellationToken cancellationToken) =>
        OpenAsync(Message("SelectionWrite", "ou", serial: serial), System.IO.FileAccess.Write, cancellationToken);

    private async Task<System.IO.Stream> OpenAsync(MessageBuffer message, System.IO.FileAccess access,
        CancellationToken cancellationToken)
    {
        var pending = Connection.CallMethodAsync(message, static (reply, _) => reply.GetBodyReader().ReadHandle<SafeFileHandle>());
        SafeFileHandle handle;
        // A descriptor may still arrive after the wait is abandoned, and DisposeLateAsync closes
        // it then.
        try { handle = await pending.WaitAsync(cancellationToken).ConfigureAwait(false); }
        catch { DisposeLateAsync(pending); throw; }
        try
        {
            // Once the handle is held here, cancellation or a constructor failure closes it before
            // rethrowing.
            cancellationToken.ThrowIfCancellationRequested();
            return new ClipboardPortalFdStream(handle, access);
        }
        catch { handle.Dispose(); throw; }
    }

    private static async Task DisposeLateAsync(Task<SafeFileHandle> pending)
    {
        try { (await pending.ConfigureAwait(false)).Dispose(); }
        catch { }
    }

    public async Task SubscribeAsync(Action<ObjectPath, string[], bool> ownerChanged,
        Action<ObjectPath, string, uint> transfer, Action closed, Action<Exception> error, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Registrations are added in turn, and a failure at any of them disposes the set,
            // removing the earlier ones as well.
            await _observers.AddAsync(Connection.AddMatchAsync(Rule("SelectionOwnerChanged"),
                static (message, _) =>
                {
                    var body = message.GetBodyReader();
                    return (path: body.ReadObjectPath(), options: body.ReadDictionaryOfStringToVariantValue());
                },
                (ex, data, _, _) =>
                {
                    if (ex is not null) { error(ex); return; }
                    try
                    {
                        var (path, options) = data;
                        // A missing mime_types gives an empty array and a missing session_is_owner
                        // gives false. Parse errors go to the error callback.
                        var mimeTypes = options.TryGetValue("mime_types", out var value)
                            ? PortalRequestResponse.Unwrap(value).GetArray<string>()
                            : Array.Empty<string>();
                        var owner = options.TryGetValue("session_is_owner", out var owned) && PortalRequestResponse.Unwrap(owned).GetBool();
                        ownerChanged(path, mimeTypes, owner);
                    }
                    catch (Exception failure) { error(failure); }
                }, ObserverFlags.None, emitOnCapturedContext: false), cancellationToken).ConfigureAwait(false);
            await _observers.AddAsync(Connection.AddMatchAsync(Rule("SelectionTransfer"),
                static (message, _) =>
                {
                    var body = message.GetBodyReader();
                    return (session: body.ReadObjectPath(), mime: body.ReadString(), serial: body.ReadUInt32());
                },
                (ex, data, _, _) => { if (ex is not null) error(ex); else transfer(data.session, data.mime, data.serial); },
                ObserverFlags.None, emitOnCapturedContext: false), cancellationToken)
                .ConfigureAwait(false);
            // Matches Closed only from the portal service on this session's path.
            await _observers.AddAsync(Connection.AddMatchAsync(new MatchRule
            {
                Type = MessageType.Signal,
                Sender = Service,
                Path = _session.ToString(),
                Interface = "org.freedesktop.portal.Session",
                Member = "Closed"
            }, static (_, _) => true, (ex, _, _, _) =>
            {
                // closed still runs after an error is reported.
                if (ex is not null)
                    error(ex);
                closed();
            }, ObserverFlags.None, emitOnCapturedContext: false), cancellationToken).ConfigureAwait(false);
            // A cancellation after the last registration still reaches the catch, which removes
            // all three.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            _observers.Dispose();
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Releases only the subscriptions, not the bus connection.
        _observers.Dispose();
        return ValueTask.CompletedTask;
    }
}
