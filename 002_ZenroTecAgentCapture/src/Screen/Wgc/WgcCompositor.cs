using System.Drawing;
using SkiaSharp;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace ZenroTec.Agent.Capture.Screen.Wgc;

/// <summary>
/// All monitors at once: one <see cref="WgcMonitorSession"/> per monitor, composed into the virtual
/// screen, as a bitmap or as one GPU texture (every session shares the same device).
/// </summary>
internal sealed class WgcCompositor : IDisposable
{
    private readonly List<WgcMonitorSession> _sessions = new();
    private readonly Rectangle _virtualBounds;
    private readonly SKBitmap?[] _lastBitmaps;
    private ID3D11Texture2D? _composite;
    private bool _desktopResetPending;

    public WgcCompositor(IReadOnlyList<CaptureDisplayTarget> monitors)
    {
        _virtualBounds = CaptureDisplayLayout.GetVirtualScreenBounds();
        try
        {
            foreach (var monitor in monitors)
            {
                if (!WgcMonitorSession.TryCreate(monitor, out var session, out var failure))
                {
                    throw new InvalidOperationException($"monitor {monitor.Id}: {failure}");
                }

                _sessions.Add(session!);
            }
        }
        catch
        {
            Dispose();
            throw;
        }

        _lastBitmaps = new SKBitmap?[_sessions.Count];
    }

    public bool RestartRequested => _sessions.Any(s => s.RestartRequested);

    public long GetLatestFrameTick() => _sessions.Count == 0 ? 0 : _sessions.Max(s => s.LastFrameTick);

    public void EnableBitmapDelivery(int fps)
    {
        foreach (var session in _sessions)
        {
            session.EnableBitmapDelivery(fps);
        }
    }

    /// <summary>The virtual screen with each monitor's newest bitmap (or its previous one) drawn in place.</summary>
    public SKBitmap? CaptureCompositeFrame()
    {
        var any = false;
        for (var i = 0; i < _sessions.Count; i++)
        {
            if (_sessions[i].TryCaptureFrame(out var bitmap, 0) && bitmap is not null)
            {
                _lastBitmaps[i]?.Dispose();
                _lastBitmaps[i] = bitmap;
                any = true;
            }
        }

        if (!any)
        {
            return null;
        }

        var composite = new SKBitmap(_virtualBounds.Width, _virtualBounds.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var canvas = new SKCanvas(composite);
        canvas.Clear(SKColors.Black);
        for (var i = 0; i < _sessions.Count; i++)
        {
            if (_lastBitmaps[i] is { } part)
            {
                var bounds = _sessions[i].Target.Bounds;
                using var image = SKImage.FromBitmap(part);
                canvas.DrawImage(image, bounds.Left - _virtualBounds.Left, bounds.Top - _virtualBounds.Top, SKSamplingOptions.Default);
            }
        }

        return composite;
    }

    /// <summary>A virtual-screen texture owned by the compositor, refreshed from every session.</summary>
    public ID3D11Texture2D? TryGetLastD3DTexture()
    {
        var device = D3D11DeviceHost.Shared.Device;
        _composite ??= D3D11TextureReader.CreateDefaultTexture(device, _virtualBounds.Width, _virtualBounds.Height, Format.B8G8R8A8_UNorm);
        if (_composite is null)
        {
            return null;
        }

        lock (D3D11DeviceHost.GetImmediateContextLock(device))
        {
            foreach (var session in _sessions)
            {
                var texture = session.TryGetLastD3DTexture();
                if (texture is null)
                {
                    continue;
                }

                var bounds = session.Target.Bounds;
                var desc = texture.Description;
                var x = bounds.Left - _virtualBounds.Left;
                var y = bounds.Top - _virtualBounds.Top;
                var width = Math.Min((int)desc.Width, _virtualBounds.Width - x);
                var height = Math.Min((int)desc.Height, _virtualBounds.Height - y);
                if (width <= 0 || height <= 0)
                {
                    continue;
                }

                device.ImmediateContext.CopySubresourceRegion(
                    _composite, 0, (uint)x, (uint)y, 0, texture, 0, new Box(0, 0, 0, width, height, 1));
            }
        }

        return _composite;
    }

    public bool TryConsumeDesktopReset()
    {
        foreach (var session in _sessions)
        {
            if (session.ResetPending)
            {
                session.ClearResetPending();
                _desktopResetPending = true;
            }
        }

        var pending = _desktopResetPending;
        _desktopResetPending = false;
        return pending;
    }

    public bool TryConsumeDesktopRestartRequest() => RestartRequested;

    public void Dispose()
    {
        foreach (var session in _sessions)
        {
            session.Dispose();
        }

        _sessions.Clear();
        if (_lastBitmaps is not null)
        {
            foreach (var bitmap in _lastBitmaps)
            {
                bitmap?.Dispose();
            }
        }

        _composite?.Dispose();
        _composite = null;
    }
}
