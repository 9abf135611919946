using System.Text;
using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

internal enum ClipboardPortalState
{
    /// <summary>Created; RequestClipboard not yet sent.</summary>
    Idle,
    /// <summary>RequestClipboard sent before Start; waiting for the Start results.</summary>
    Requested,
    /// <summary>The portal granted clipboard access.</summary>
    Active,
    /// <summary>Unsupported, refused, failed or disposed. Latched.</summary>
    Closed,
}

/// <summary>
/// Text clipboard exchange of one portal session through org.freedesktop.portal.Clipboard. The
/// local selection is read only while permission is granted, and only text/plain;charset=utf-8 is
/// transferred (1 MiB at most).
/// </summary>
internal sealed class ClipboardPortal : IAsyncDisposable
{
    internal const string TextMime = "text/plain;charset=utf-8";
    private const int MaxTextBytes = 1048512;
    private static readonly string[] PublishedMimeTypes = [TextMime, "text/plain"];

    /// <summary>Strict UTF-8 without a byte order mark; malformed input throws.</summary>
    internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);

    private readonly IClipboardPortalTransport _transport;
    private readonly ObjectPath _session;
    private readonly CancellationTokenSource _shutdown = new();
    private readonly object _gate = new();
    private byte[]? _published;
    private bool _allowed;
    private int _state = (int)ClipboardPortalState.Idle;

    internal ClipboardPortal(IClipboardPortalTransport transport, ObjectPath session)
    {
        _transport = transport;
        _session = session;
    }

    internal event Action<ClipboardPortalContent>? ContentReceived;
    internal event Action<ClipboardPortalError>? Failed;

    internal ClipboardPortalError? LastError { get; private set; }

    internal ClipboardPortalState State => (ClipboardPortalState)Volatile.Read(ref _state);

    internal static void Diagnostic(string message) => Console.Error.WriteLine("clipboard: " + message);

    internal void SetPermission(bool allowed)
    {
        lock (_gate)
        {
            _allowed = allowed;
            // A revoked permission withdraws what was published, so later transfers are refused.
            if (!allowed) _published = null;
        }
    }

    /// <summary>
    /// Runs before Start. The clipboard needs RemoteDesktop version 2 and the Clipboard interface;
    /// without either the session goes on without a clipboard (State Closed, LastError set).
    /// </summary>
    internal async Task PrepareAsync(uint version, CancellationToken cancellationToken)
    {
        if (version < 2)
        {
            Fail("clipboard_unsupported", "The desktop portal does not offer clipboard sharing.");
            return;
        }
        try
        {
            await _transport.GetVersionAsync(cancellationToken).ConfigureAwait(false);
            await _transport.SubscribeAsync(OnOwnerChanged, OnTransfer, OnClosed, OnTransportError, cancellationToken).ConfigureAwait(false);
            await _transport.RequestAsync(cancellationToken).ConfigureAwait(false);
            Interlocked.CompareExchange(ref _state, (int)ClipboardPortalState.Requested, (int)ClipboardPortalState.Idle);
        }
        catch (DBusErrorReplyException exception)
        {
            Fail("clipboard_unsupported", exception.Message);
        }
    }

    /// <summary>
    /// Takes the Start results: the portal reports clipboard_enabled when the user allowed it.
    /// </summary>
    internal void Activate(PortalRequestResponse start)
    {
        if (State != ClipboardPortalState.Requested) return;
        var enabled = start.Results.TryGetValue("clipboard_enabled", out var value)
            && PortalRequestResponse.Unwrap(value) is { Type: VariantValueType.Bool } flag && flag.GetBool();
        if (enabled) Interlocked.CompareExchange(ref _state, (int)ClipboardPortalState.Active, (int)ClipboardPortalState.Requested);
        else Fail("clipboard_not_granted", "Clipboard sharing was not granted by the desktop portal.");
    }

    /// <summary>
    /// Offers the text as the session's selection; the bytes go out when an application asks
    /// for them (SelectionTransfer).
    /// </summary>
    internal async Task PublishTextAsync(string text, CancellationToken cancellationToken)
    {
        if (State != ClipboardPortalState.Active) throw new InvalidOperationException("Clipboard portal is not active.");
        var bytes = Utf8.GetBytes(text);
        if (bytes.Length > MaxTextBytes) throw new InvalidDataException("Clipboard text exceeds the limit.");
        lock (_gate)
        {
            if (!_allowed) throw new InvalidOperationException("Clipboard permission is not granted.");
            _published = bytes;
        }
        await _transport.SetSelectionAsync(PublishedMimeTypes, cancellationToken).ConfigureAwait(false);
    }

    private void OnOwnerChanged(ObjectPath session, string[] mimeTypes, bool sessionIsOwner)
    {
        // Our own SetSelection comes back as owner change with session_is_owner set.
        if (session != _session || sessionIsOwner || State != ClipboardPortalState.Active) return;
        lock (_gate) if (!_allowed) return;
        if (mimeTypes.Contains(TextMime, StringComparer.Ordinal))
        {
            _ = ReadSelectionAsync();
            return;
        }
        // Anything else is reported by its first type so the relay can refuse it.
        var other = mimeTypes.FirstOrDefault(type => type.StartsWith("image/", StringComparison.Ordinal));
        if (other is not null) ContentReceived?.Invoke(new ClipboardPortalContent(other, []));
    }

    private async Task ReadSelectionAsync()
    {
        try
        {
            await using var stream = await _transport.ReadAsync(TextMime, _shutdown.Token).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, _shutdown.Token).ConfigureAwait(false)) > 0)
            {
                buffer.Write(chunk, 0, read);
                if (buffer.Length > MaxTextBytes)
                {
                    Report(new ClipboardPortalError("clipboard_too_large", "Clipboard text exceeds the limit."));
                    return;
                }
            }
            ContentReceived?.Invoke(new ClipboardPortalContent(TextMime, buffer.ToArray()));
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception exception)
        {
            Report(new ClipboardPortalError("clipboard_read_failed", exception.Message));
        }
    }

    private void OnTransfer(ObjectPath session, string mimeType, uint serial)
    {
        if (session != _session) return;
        _ = WriteSelectionAsync(mimeType, serial);
    }

    private async Task WriteSelectionAsync(string mimeType, uint serial)
    {
        byte[]? bytes;
        lock (_gate) bytes = _allowed && PublishedMimeTypes.Contains(mimeType, StringComparer.Ordinal) ? _published : null;
        var success = false;
        try
        {
            if (bytes is not null)
            {
                await using (var stream = await _transport.WriteAsync(serial, _shutdown.Token).ConfigureAwait(false))
                    await stream.WriteAsync(bytes, _shutdown.Token).ConfigureAwait(false);
                success = true;
            }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            Report(new ClipboardPortalError("clipboard_write_failed", exception.Message));
        }
        try { await _transport.WriteDoneAsync(serial, success, _shutdown.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception exception) { Report(new ClipboardPortalError("clipboard_write_failed", exception.Message)); }
    }

    private void OnClosed()
    {
        if (State == ClipboardPortalState.Closed) return;
        Fail("clipboard_closed", "The desktop portal session ended.");
    }

    private void OnTransportError(Exception exception) =>
        Report(new ClipboardPortalError("clipboard_portal_error", exception.Message));

    private void Fail(string code, string message)
    {
        Volatile.Write(ref _state, (int)ClipboardPortalState.Closed);
        lock (_gate) _published = null;
        Report(new ClipboardPortalError(code, message));
    }

    private void Report(ClipboardPortalError error)
    {
        LastError = error;
        Diagnostic(error.Code + ": " + error.Message);
        Failed?.Invoke(error);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _state, (int)ClipboardPortalState.Closed) == (int)ClipboardPortalState.Closed
            && _shutdown.IsCancellationRequested) return;
        _shutdown.Cancel();
        lock (_gate) _published = null;
        await _transport.DisposeAsync().ConfigureAwait(false);
    }
}
