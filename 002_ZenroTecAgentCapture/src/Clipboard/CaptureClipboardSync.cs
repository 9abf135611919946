using System.Collections.Concurrent;
using System.Windows.Forms;
using ZenroTec.AuditLog;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent.Capture.Clipboard;

/// <summary>
/// Helper-side text clipboard: local changes are sent as <see cref="CaptureMessageType.Clipboard"/>
/// frames, the viewer's are put on the local clipboard. The Windows clipboard needs an STA thread, so
/// both directions run on one; <see cref="ClipboardSyncState"/> keeps each side from echoing the other.
/// Files and images in a manifest are not staged here; only text is applied.
/// </summary>
internal sealed class CaptureClipboardSync : IDisposable
{
    private const int PollMs = 500;

    private readonly Func<bool> _permission;
    private readonly Action<byte[]> _send;
    private readonly ClipboardSyncState _state = new();
    private readonly BlockingCollection<ClipboardManifest> _remote = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly Thread _thread;
    private volatile bool _requested = true;

    public CaptureClipboardSync(Func<bool> permission, Action<byte[]> send)
    {
        _permission = permission;
        _send = send;
        _thread = new Thread(Run) { IsBackground = true, Name = "ZenroTecClipboard" };
        _thread.SetApartmentState(ApartmentState.STA);
    }

    public void Start() => _thread.Start();

    /// <summary>The viewer turned sync on or off (<see cref="CaptureMessageType.ClipboardSync"/>).</summary>
    public void SetRequested(bool requested)
    {
        _requested = requested;
        if (!requested)
        {
            _state.Reset();
        }
    }

    /// <summary>A clipboard body from the viewer; refused while sync is off or not permitted.</summary>
    public void ApplyRemote(ReadOnlySpan<byte> body)
    {
        if (!_requested || !_permission() || !ClipboardPayload.TryParseBody(body, out var manifest))
        {
            return;
        }

        _remote.Add(manifest);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _remote.CompleteAdding();
        if (_thread.IsAlive)
        {
            _thread.Join(1000);
        }
    }

    private void Run()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                if (_remote.TryTake(out var manifest, PollMs, _stop.Token))
                {
                    ApplyOnThread(manifest);
                    continue;
                }

                PollLocal();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (InvalidOperationException)
        {
            // CompleteAdding during shutdown.
        }
    }

    private void ApplyOnThread(ClipboardManifest manifest)
    {
        var isClear = string.Equals(manifest.Kind, "clear", StringComparison.OrdinalIgnoreCase);
        if (!isClear && !string.Equals(manifest.Kind, "text", StringComparison.OrdinalIgnoreCase))
        {
            _ = GlobalLogger.Instance.LogAsync($"clipboard: '{manifest.Kind}' content from the viewer is not applied (text only).", ZenroTecAuditLogLevel.Debug);
            return;
        }

        try
        {
            _state.ApplyRemote(manifest);
            if (isClear || string.IsNullOrEmpty(manifest.Text))
            {
                System.Windows.Forms.Clipboard.Clear();
            }
            else
            {
                System.Windows.Forms.Clipboard.SetText(manifest.Text);
            }
        }
        catch (Exception ex)
        {
            _ = GlobalLogger.Instance.LogAsync("clipboard: setting the local clipboard failed: " + ex.Message, ZenroTecAuditLogLevel.Warning);
        }
    }

    private void PollLocal()
    {
        if (!_requested || !_permission())
        {
            return;
        }

        string text;
        try
        {
            if (!System.Windows.Forms.Clipboard.ContainsText())
            {
                return;
            }

            text = System.Windows.Forms.Clipboard.GetText();
        }
        catch
        {
            // The clipboard is open in another process; the next poll tries again.
            return;
        }

        if (!_state.ShouldSendLocal(text)
            || System.Text.Encoding.UTF8.GetByteCount(text) > ClipboardPayload.MaxClipboardTextUtf8Bytes)
        {
            return;
        }

        _send(CaptureProtocol.BuildClipboardFrame(ClipboardPayload.BuildTextBody(text)));
        _state.MarkLocalSendCommitted(text);
    }
}
