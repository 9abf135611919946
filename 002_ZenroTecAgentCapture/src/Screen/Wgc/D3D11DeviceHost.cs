using System;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.DirectX.Direct3D11;

namespace ZenroTec.Agent.Capture.Screen.Wgc;

/// <summary>
/// Process-wide D3D11 device shared by capture, scaling and readback. It is created lazily and
/// recreated after ResetShared.
/// </summary>
internal sealed class D3D11DeviceHost : IDisposable
{
    private static readonly object SharedLock = new();
    private static D3D11DeviceHost? _shared;
    private readonly bool _ownsDevice;

    private D3D11DeviceHost()
    {
        var (device, dxgi, winrt) = WgcCaptureInterop.CreateDevices();
        dxgi.Dispose();
        Device = device;
        WinRtDevice = winrt;
        _ownsDevice = true;
        // Multithread protection is best effort; if it is unavailable, callers still serialize
        // through ImmediateContextLock.
        try
        {
            using var multithread = Device.QueryInterface<ID3D11Multithread>();
            multithread.SetMultithreadProtected(true);
        }
        catch
        {
        }
    }

    public static D3D11DeviceHost Shared
    {
        get
        {
            lock (SharedLock)
            {
                _shared ??= new D3D11DeviceHost();
                return _shared;
            }
        }
    }

    public ID3D11Device Device { get; }
    public IDirect3DDevice WinRtDevice { get; }
    public object ImmediateContextLock { get; } = new();

    /// <summary>
    /// Devices other than the shared one are locked on the device object itself, so every user of
    /// the same device takes the same lock.
    /// </summary>
    public static object GetImmediateContextLock(ID3D11Device device)
        => ReferenceEquals(device, Shared.Device) ? Shared.ImmediateContextLock : device;

    public void Dispose()
    {
        if (!_ownsDevice) return;
        WinRtDevice.Dispose();
        Device.Dispose();
    }

    /// <summary>
    /// Later calls to Shared build a new device, so references taken from the old host must not be
    /// used after this call.
    /// </summary>
    public static void ResetShared()
    {
        lock (SharedLock)
        {
            _shared?.Dispose();
            _shared = null;
        }
    }
}
