using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Extensions.Logging;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Text clipboard sync of a screen view while the operator has control: a local clipboard change
/// (WM_CLIPBOARDUPDATE on the bound window) goes to the remote side as a clipboard frame, remote
/// clipboard text is put on the local clipboard. <see cref="ClipboardSyncState"/> keeps an applied
/// remote text from being sent back. Files and images are not taken over; the status says so.
/// </summary>
internal sealed class CaptureClipboardService : IDisposable
{
    private const int WmClipboardUpdate = 0x031D;

    private readonly CaptureClientService _client;
    private readonly ILogger _logger;
    private readonly ClipboardSyncState _state = new();
    private HwndSource? _source;
    private bool _enabled;

    public CaptureClipboardService(CaptureClientService client, ILogger logger)
    {
        _client = client;
        _logger = logger;
    }

    public event Action<string>? StatusChanged;

    public void BindWindow(Window window)
    {
        Unbind();
        var handle = new WindowInteropHelper(window).EnsureHandle();
        _source = HwndSource.FromHwnd(handle);
        _source?.AddHook(WndProc);
        AddClipboardFormatListener(handle);
    }

    public void SetEnabled(bool enabled) => _enabled = enabled;

    public void Reset() => _state.Reset();

    public Task ApplyRemoteManifestAsync(ClipboardManifest manifest)
    {
        if (!_enabled)
        {
            return Task.CompletedTask;
        }

        if (!string.Equals(manifest.Kind, "text", StringComparison.OrdinalIgnoreCase) || manifest.Text is null)
        {
            StatusChanged?.Invoke("Буфер обмена удалённого ПК содержит файлы или изображение: передаётся только текст.");
            return Task.CompletedTask;
        }

        _state.ApplyRemote(manifest);
        var dispatcher = Application.Current?.Dispatcher;
        return dispatcher is null
            ? Task.CompletedTask
            : dispatcher.InvokeAsync(() =>
            {
                try
                {
                    Clipboard.SetText(manifest.Text);
                }
                catch (COMException ex)
                {
                    _logger.LogDebug(ex, "Local clipboard busy");
                }
            }).Task;
    }

    public void Dispose() => Unbind();

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmClipboardUpdate && _enabled)
        {
            _ = SendLocalTextAsync();
        }

        return IntPtr.Zero;
    }

    private async Task SendLocalTextAsync()
    {
        try
        {
            if (!Clipboard.ContainsText())
            {
                return;
            }

            var text = Clipboard.GetText();
            if (!_state.ShouldSendLocal(text))
            {
                return;
            }

            await _client.SendInputAsync(CaptureProtocol.BuildClipboardFrame(ClipboardPayload.BuildTextBody(text))).ConfigureAwait(true);
            _state.MarkLocalSendCommitted(text);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard send failed");
        }
    }

    private void Unbind()
    {
        if (_source is null)
        {
            return;
        }

        RemoveClipboardFormatListener(_source.Handle);
        _source.RemoveHook(WndProc);
        _source = null;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
}
