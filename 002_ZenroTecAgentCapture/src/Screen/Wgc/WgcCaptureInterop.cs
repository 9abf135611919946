using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace ZenroTec.Agent.Capture.Screen.Wgc;

/// <summary>
/// The COM seams between D3D11 (Vortice) and Windows.Graphics.Capture (WinRT): a WinRT device over a
/// D3D11 device, capture items for monitors, and the D3D11 texture behind a capture surface.
/// </summary>
internal static unsafe class WgcCaptureInterop
{
    private static readonly Guid IidGraphicsCaptureItemInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IidGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IidDxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    private static readonly Guid IidD3D11Texture2D = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

    /// <summary>A hardware BGRA-capable device, its DXGI view and the WinRT wrapper WGC needs.</summary>
    public static (ID3D11Device Device, IDXGIDevice DxgiDevice, IDirect3DDevice WinRtDevice) CreateDevices()
    {
        FeatureLevel[] levels = [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0, FeatureLevel.Level_10_1];
        var hr = D3D11.D3D11CreateDevice(
            null,
            DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            levels,
            out ID3D11Device? device);
        if (hr.Failure || device is null)
        {
            // Some drivers refuse the video flag; capture and readback work without it.
            hr = D3D11.D3D11CreateDevice(null, DriverType.Hardware, DeviceCreationFlags.BgraSupport, levels, out device);
        }

        if (hr.Failure || device is null)
        {
            throw new InvalidOperationException($"D3D11CreateDevice failed hr=0x{hr.Code:X8}");
        }

        var dxgi = device.QueryInterface<IDXGIDevice>();
        var result = CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var inspectable);
        if (result < 0 || inspectable == nint.Zero)
        {
            dxgi.Dispose();
            device.Dispose();
            throw new InvalidOperationException($"CreateDirect3D11DeviceFromDXGIDevice failed hr=0x{result:X8}");
        }

        try
        {
            return (device, dxgi, MarshalInterface<IDirect3DDevice>.FromAbi(inspectable));
        }
        finally
        {
            Marshal.Release(inspectable);
        }
    }

    public static GraphicsCaptureItem CreateItemForMonitor(nint monitor)
    {
        using var factory = ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        var iidInterop = IidGraphicsCaptureItemInterop;
        Marshal.ThrowExceptionForHR(Marshal.QueryInterface(factory.ThisPtr, in iidInterop, out var interop));
        try
        {
            var iidItem = IidGraphicsCaptureItem;
            nint item;
            // IGraphicsCaptureItemInterop: IUnknown (3 slots), CreateForWindow, CreateForMonitor.
            var createForMonitor = (delegate* unmanaged[Stdcall]<nint, nint, Guid*, nint*, int>)(*(nint**)interop)[4];
            Marshal.ThrowExceptionForHR(createForMonitor(interop, monitor, &iidItem, &item));
            try
            {
                return GraphicsCaptureItem.FromAbi(item);
            }
            finally
            {
                Marshal.Release(item);
            }
        }
        finally
        {
            Marshal.Release(interop);
        }
    }

    /// <summary>The caller owns the returned texture.</summary>
    public static ID3D11Texture2D GetTextureFromSurface(IDirect3DSurface surface)
    {
        var surfacePointer = MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            var iidAccess = IidDxgiInterfaceAccess;
            Marshal.ThrowExceptionForHR(Marshal.QueryInterface(surfacePointer, in iidAccess, out var access));
            try
            {
                var iidTexture = IidD3D11Texture2D;
                nint texture;
                // IDirect3DDxgiInterfaceAccess: IUnknown (3 slots), GetInterface.
                var getInterface = (delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)(*(nint**)access)[3];
                Marshal.ThrowExceptionForHR(getInterface(access, &iidTexture, &texture));
                return new ID3D11Texture2D(texture);
            }
            finally
            {
                Marshal.Release(access);
            }
        }
        finally
        {
            Marshal.Release(surfacePointer);
        }
    }

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);
}
