/*
 * Relays plain-text clipboard content in both directions between a clipboard portal and a remote
 * peer, gated by a permission built from a remote request, a caller-supplied predicate and the
 * portal's state. Portal selections are queued in a one-slot channel, and RunAsync pumps them out
 * as clipboard frames while a 250 ms timer re-evaluates permission. Remote bodies go through
 * ApplyInputAsync, which parses them and publishes the text to the portal. All shared state sits
 * under _gate. An epoch and a cancellation source are replaced on each permission change. The last
 * text's fingerprint stops identical text from being sent or published again.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using ZenroTec.Agent.Linux.SessionHost.Portal;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

internal sealed class PortalClipboardRelay : IDisposable
{
    private readonly object _gate = new();
    /// <summary>
    /// The capacity of one with DropOldest keeps only the newest unsent selection. Each entry
    /// records the epoch at queue time, so PumpOutgoingAsync can discard it after a permission
    /// change.
    /// </summary>
    private readonly Channel<(ClipboardPortalContent Content, int Epoch)> _pending = Channel.CreateBounded<(ClipboardPortalContent Content, int Epoch)>(new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = false });
    private readonly ClipboardPortal _portal;
    private readonly Func<bool> _permission;
    private readonly Func<byte[], CancellationToken, Task> _send;
    private readonly Action<ClipboardPortalError> _report;
    /// <summary>
    /// Operations capture this source's token, so replacing and cancelling it on a permission
    /// change stops in-flight sends and publishes.
    /// </summary>
    private CancellationTokenSource _revoked = new();
    private bool _requested, _allowed, _disposed, _portalClosed;
    private int _epoch;
    internal int PendingContentCount => _pending.Reader.Count;
    /// <summary>
    /// SHA-256 hex of the last text claimed by either direction. Text that matches it is skipped,
    /// so text received from the peer and then reported by the portal is not sent back.
    /// </summary>
    private string? _currentFingerprint;
    /// <summary>
    /// Lets a failing operation clear the fingerprint only when no later operation has claimed a
    /// newer one.
    /// </summary>
    private long _contentGeneration;

    internal PortalClipboardRelay(ClipboardPortal portal, Func<bool> permission, Func<byte[], CancellationToken, Task> send, Action<ClipboardPortalError> report)
    { _portal = portal; _permission = permission; _send = send; _report = report; portal.ContentReceived += OnContent; portal.Failed += OnError; if (portal.LastError is { } error) OnError(error); }
    private void OnError(ClipboardPortalError error)
    {
        // A closed portal latches _portalClosed, so permission stays blocked even if State later
        // reads otherwise.
        if (_portal.State == ClipboardPortalState.Closed) { lock (_gate) _portalClosed = true; RefreshPermission(); }
        _report(error);
    }
    private void Error(string code, string message) { _report(new ClipboardPortalError(code, message)); }

    internal void HandleSyncCommand(byte[] body)
    {
        if (CaptureProtocol.TryParseRemoteOperatorCursorInput(body, out var requested, out _))
        { ClipboardPortal.Diagnostic(requested ? "sync-command=enabled" : "sync-command=disabled"); SetRequested(requested); return; }
        Error("clipboard_malformed", "Invalid clipboard sync command.");
    }
    internal void SetRequested(bool requested) { lock (_gate) _requested = requested; RefreshPermission(); }
    internal void RefreshPermission()
    {
        lock (_gate)
        {
            // Permission requires all of these: not disposed, the portal not latched or currently
            // closed, the remote requested it, and the predicate returns true. The predicate runs
            // under the lock.
            var next = !_disposed && !_portalClosed && _portal.State != ClipboardPortalState.Closed && _requested && _permission();
            // The method returns when nothing changed, so the 250 ms polling normally does nothing
            // else.
            if (_allowed == next) return;
            _allowed = next;
            // On revocation, queued selections are dropped rather than sent later.
            if (!next) while (_pending.Reader.TryRead(out _)) { }
            // Bumping the epoch invalidates queued entries and the epochs held by running
            // operations.
            _epoch++; _currentFingerprint = null;
            _contentGeneration++;
            _revoked.Cancel(); _revoked.Dispose(); _revoked = new();
            _portal.SetPermission(next);
        }
        ClipboardPortal.Diagnostic(_allowed ? "permission=allowed" : "permission=blocked");
    }
    private void OnContent(ClipboardPortalContent content)
    {
        ClipboardPortal.Diagnostic("selection-transfer=received");
        // Permission is refreshed first so a change since the last tick applies before this
        // selection is judged.
        RefreshPermission();
        lock (_gate)
        {
            if (!_allowed) { ClipboardPortal.Diagnostic("selection-transfer=blocked"); return; }
            // Only this exact MIME type is relayed; any other type is reported and dropped.
            if (content.MimeType != "text/plain;charset=utf-8") { Error("clipboard_image_transfer_unsupported", "PNG requires Linux staging and transfer support, which is not available."); return; }
            // TryWrite fails once Dispose has completed the writer.
            if (_pending.Writer.TryWrite((content, _epoch))) ClipboardPortal.Diagnostic("selection-transfer=queued");
        }
    }
    private static string Fingerprint(string text) => Convert.ToHexString(SHA256.HashData(ClipboardPortal.Utf8.GetBytes(text)));
    internal async Task ApplyInputAsync(byte[] body, CancellationToken cancellationToken)
    {
        RefreshPermission(); CancellationToken revoked; int epoch;
        // The token and epoch are captured so later checks can detect a permission change that
        // happened while parsing.
        lock (_gate) { if (!_allowed) { ClipboardPortal.Diagnostic("input=blocked"); return; } revoked = _revoked.Token; epoch = _epoch; }
        try
        {
            var text = ParseText(body); var fingerprint = Fingerprint(text);
            long generation;
            // Example: if the peer sends "abc" twice, the second call matches _currentFingerprint
            // here and returns without publishing.
            lock (_gate) { if (!_allowed || epoch != _epoch || fingerprint == _currentFingerprint) return; _currentFingerprint = fingerprint; generation = ++_contentGeneration; }
            ClipboardPortal.Diagnostic("input=accepted");
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, revoked);
            try { await _portal.PublishTextAsync(text, linked.Token).ConfigureAwait(false); ClipboardPortal.Diagnostic("selection-write=ok"); }
            catch { lock (_gate) { if (epoch == _epoch && generation == _contentGeneration && _currentFingerprint == fingerprint) _currentFingerprint = null; } throw; }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) when (revoked.IsCancellationRequested) { }
        catch (NotSupportedException ex) { Error("clipboard_format_unsupported", ex.Message); }
        catch (Exception ex) { ClipboardPortal.Diagnostic("selection-write=failed"); Error("clipboard_input_failed", ex.Message); }
    }
    internal static string ParseText(byte[] body)
    {
        // The raw body length is checked before any decoding.
        if (body.Length > 1048573) throw new InvalidDataException("Clipboard input exceeds the wire limit.");
        var payload = ClipboardPortal.Utf8.GetString(body); string text;
        // A body that IsManifestBody accepts must be JSON with v equal to 2, kind "text" and a
        // string "text" property. Any other body is taken as raw UTF-8 text.
        if (ClipboardPayload.IsManifestBody(body))
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("v", out var version) || !version.TryGetInt32(out var v) || v != 2 || !root.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String) throw new InvalidDataException("Invalid clipboard manifest.");
            if (kind.GetString() != "text") throw new NotSupportedException("Only text clipboard manifests are supported; PNG staging and files/URIs are unavailable.");
            if (!root.TryGetProperty("text", out var textElement) || textElement.ValueKind != JsonValueKind.String) throw new InvalidDataException("Clipboard text is missing or invalid.");
            text = textElement.GetString()!;
        }
        else text = payload;
        // This decoded-text limit applies to both the manifest and the raw path.
        if (ClipboardPortal.Utf8.GetByteCount(text) > ClipboardPayload.MaxClipboardTextUtf8Bytes) throw new InvalidDataException("Clipboard text exceeds the limit.");
        return text;
    }

    internal async Task RunAsync(CancellationToken cancellationToken)
    {
        // The linked source lets the refresh loop stop however the pump ends, including by
        // exception.
        using var shutdown = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var refresh = RefreshLoopAsync(shutdown.Token);
        try { await PumpOutgoingAsync(shutdown.Token).ConfigureAwait(false); }
        finally { shutdown.Cancel(); try { await refresh.ConfigureAwait(false); } catch (OperationCanceledException) { } }
    }
    private async Task RefreshLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(250));
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false)) RefreshPermission();
    }
    private async Task PumpOutgoingAsync(CancellationToken cancellationToken)
    {
        // The loop ends when Dispose completes the writer or the token is cancelled.
        await foreach (var (content, epoch) in _pending.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            RefreshPermission(); CancellationToken revoked;
            // Entries queued under an earlier epoch are skipped.
            lock (_gate) { if (!_allowed || epoch != _epoch) continue; revoked = _revoked.Token; }
            try
            {
                var manifest = content.ToTextManifest();
                var fingerprint = Fingerprint(manifest.Text);
                var payload = ClipboardPayload.BuildBody(manifest);
                if (payload.Length > 1048573) throw new InvalidDataException("Serialized clipboard manifest exceeds the wire limit.");
                long generation;
                // Permission is checked again just before the fingerprint is claimed, since
                // building the payload took time.
                RefreshPermission();
                lock (_gate) { if (!_allowed || epoch != _epoch || fingerprint == _currentFingerprint) continue; _currentFingerprint = fingerprint; generation = ++_contentGeneration; }
                try
                {
                    // The 5-second limit is neither caller cancellation nor revocation, so a
                    // timeout lands in the generic catch and is reported as clipboard_send_failed.
                    using var sendCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, revoked); sendCts.CancelAfter(TimeSpan.FromSeconds(5));
                    await _send(CaptureProtocol.BuildClipboardFrame(payload), sendCts.Token).ConfigureAwait(false); ClipboardPortal.Diagnostic("frame=clipboard-sent");
                }
                catch { lock (_gate) { if (epoch == _epoch && generation == _contentGeneration && _currentFingerprint == fingerprint) _currentFingerprint = null; } throw; }
            }
            catch (CaptureFrameConnectionException) { throw; }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (OperationCanceledException) when (revoked.IsCancellationRequested) { }
            catch (Exception ex) { ClipboardPortal.Diagnostic("frame=clipboard-failed"); Error("clipboard_send_failed", ex.Message); }
        }
    }
    public void Dispose()
    {
        // Repeat calls return here.
        lock (_gate) { if (_disposed) return; _disposed = true; }
        // With _disposed set, a permission that was allowed flips off, which drains the queue,
        // cancels in-flight work and notifies the portal. Completing the writer then ends
        // PumpOutgoingAsync's loop.
        RefreshPermission(); _portal.ContentReceived -= OnContent; _portal.Failed -= OnError; _pending.Writer.TryComplete(); lock (_gate) _revoked.Dispose();
    }
}
