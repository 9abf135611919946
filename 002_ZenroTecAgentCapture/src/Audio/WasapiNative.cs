using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Capture.Audio;

/// <summary>
/// Core Audio (WASAPI) over COM for the loopback capture and the PCM player: the default render
/// endpoint, its shared-mode audio client, and the capture and render services.
/// </summary>
internal static class WasapiNative
{
    private const int CoinitMultithreaded = 0x0;
    private const int ClsctxAll = 0x17;
    private const int EDataFlowRender = 0;
    private const int ERoleConsole = 0;
    private const uint StreamFlagsLoopback = 0x00020000;
    private const uint StreamFlagsEventCallback = 0x00040000;
    private const uint BufferFlagsSilent = 0x2;
    private const long BufferDuration100Ns = 2_000_000; // 200 ms
    private const ushort WaveFormatPcm = 1;
    private const ushort WaveFormatIeeeFloat = 3;
    private const ushort WaveFormatExtensible = 0xFFFE;

    private static readonly Guid ClsidMmDeviceEnumerator = new("BCDE0395-E52F-467C-8E3D-C4579291692E");
    private static readonly Guid IidAudioClient = new("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
    private static readonly Guid IidAudioCaptureClient = new("C8ADBD64-E71E-48a0-A4DE-185C395CD317");
    private static readonly Guid IidAudioRenderClient = new("F294ACFC-3146-4483-A7BF-ADDCA7C260E2");
    private static readonly Guid SubtypeIeeeFloat = new("00000003-0000-0010-8000-00aa00389b71");

    public static void EnsureCom()
    {
        // S_FALSE (already initialised) and RPC_E_CHANGED_MODE both leave COM usable on this thread.
        _ = CoInitializeEx(nint.Zero, CoinitMultithreaded);
    }

    public static AudioDevice GetDefaultRenderDevice()
    {
        var type = Type.GetTypeFromCLSID(ClsidMmDeviceEnumerator, throwOnError: true)!;
        var enumerator = (IMMDeviceEnumerator)Activator.CreateInstance(type)!;
        try
        {
            Marshal.ThrowExceptionForHR(enumerator.GetDefaultAudioEndpoint(EDataFlowRender, ERoleConsole, out var device));
            return new AudioDevice(device);
        }
        finally
        {
            Marshal.ReleaseComObject(enumerator);
        }
    }

    /// <summary>16-bit PCM at the given rate and channel count.</summary>
    public static PcmFormat CreatePcmFormat(int sampleRate, int channels)
    {
        var blockAlign = (ushort)(channels * 2);
        return new PcmFormat(new WaveFormatEx
        {
            wFormatTag = WaveFormatPcm,
            nChannels = (ushort)channels,
            nSamplesPerSec = (uint)sampleRate,
            nAvgBytesPerSec = (uint)(sampleRate * blockAlign),
            nBlockAlign = blockAlign,
            wBitsPerSample = 16,
            cbSize = 0,
        });
    }

    internal sealed class AudioDevice(IMMDevice device) : IDisposable
    {
        public AudioClient ActivateAudioClient()
        {
            var iid = IidAudioClient;
            Marshal.ThrowExceptionForHR(device.Activate(ref iid, ClsctxAll, nint.Zero, out var client));
            return new AudioClient((IAudioClient)client);
        }

        public void Dispose() => Marshal.ReleaseComObject(device);
    }

    internal sealed class AudioClient(IAudioClient client) : IDisposable
    {
        public MixFormat GetMixFormat()
        {
            Marshal.ThrowExceptionForHR(client.GetMixFormat(out var pointer));
            return new MixFormat(pointer);
        }

        /// <summary>Shared-mode loopback of the render endpoint, in its own mix format.</summary>
        public void InitializeLoopback(nint format) =>
            Marshal.ThrowExceptionForHR(client.Initialize(0, StreamFlagsLoopback | StreamFlagsEventCallback, BufferDuration100Ns, 0, format, nint.Zero));

        public unsafe void InitializeRender(PcmFormat format)
        {
            var wave = format.Format;
            Marshal.ThrowExceptionForHR(client.Initialize(0, StreamFlagsEventCallback, BufferDuration100Ns, 0, (nint)(&wave), nint.Zero));
        }

        public CaptureClient GetCaptureClient()
        {
            var iid = IidAudioCaptureClient;
            Marshal.ThrowExceptionForHR(client.GetService(ref iid, out var service));
            return new CaptureClient((IAudioCaptureClient)service);
        }

        public RenderClient GetRenderClient()
        {
            var iid = IidAudioRenderClient;
            Marshal.ThrowExceptionForHR(client.GetService(ref iid, out var service));
            return new RenderClient((IAudioRenderClient)service);
        }

        public void SetEventHandle(nint handle) => Marshal.ThrowExceptionForHR(client.SetEventHandle(handle));

        public uint GetBufferSize()
        {
            Marshal.ThrowExceptionForHR(client.GetBufferSize(out var frames));
            return frames;
        }

        public int GetCurrentPadding()
        {
            Marshal.ThrowExceptionForHR(client.GetCurrentPadding(out var frames));
            return (int)frames;
        }

        public void Start() => Marshal.ThrowExceptionForHR(client.Start());

        public void Stop() => Marshal.ThrowExceptionForHR(client.Stop());

        public void Dispose() => Marshal.ReleaseComObject(client);
    }

    /// <summary>The mix format the audio engine allocated (freed on dispose) and its parsed fields.</summary>
    internal sealed class MixFormat : IDisposable
    {
        public MixFormat(nint pointer)
        {
            Pointer = pointer;
            var wave = Marshal.PtrToStructure<WaveFormatEx>(pointer);
            var isFloat = wave.wFormatTag == WaveFormatIeeeFloat;
            if (wave.wFormatTag == WaveFormatExtensible && wave.cbSize >= 22)
            {
                isFloat = Marshal.PtrToStructure<Guid>(pointer + 24) == SubtypeIeeeFloat;
            }

            Info = new WasapiMixFormatInfo((int)wave.nSamplesPerSec, wave.nChannels, wave.wBitsPerSample, wave.nBlockAlign, isFloat);
        }

        public nint Pointer { get; private set; }

        public WasapiMixFormatInfo Info { get; }

        public void Dispose()
        {
            if (Pointer != nint.Zero)
            {
                Marshal.FreeCoTaskMem(Pointer);
                Pointer = nint.Zero;
            }
        }
    }

    internal sealed class PcmFormat(WaveFormatEx format)
    {
        public WaveFormatEx Format { get; } = format;
    }

    internal sealed class CaptureClient(IAudioCaptureClient capture) : IDisposable
    {
        /// <summary>The next packet as raw bytes of the mix format (silence as zeros); false when none is queued.</summary>
        public bool TryReadRaw(in WasapiMixFormatInfo format, out byte[] bytes)
        {
            bytes = [];
            if (capture.GetNextPacketSize(out var packetFrames) < 0 || packetFrames == 0)
            {
                return false;
            }

            if (capture.GetBuffer(out var data, out var frames, out var flags, out _, out _) < 0)
            {
                return false;
            }

            try
            {
                bytes = new byte[(int)frames * format.BlockAlign];
                if ((flags & BufferFlagsSilent) == 0 && data != nint.Zero)
                {
                    Marshal.Copy(data, bytes, 0, bytes.Length);
                }
            }
            finally
            {
                capture.ReleaseBuffer(frames);
            }

            return true;
        }

        public void Dispose() => Marshal.ReleaseComObject(capture);
    }

    internal sealed class RenderClient(IAudioRenderClient render) : IDisposable
    {
        /// <summary>Writes <paramref name="frames"/> frames of interleaved 16-bit samples.</summary>
        public void Write(short[] samples, int frames, PcmFormat format)
        {
            if (frames <= 0 || render.GetBuffer((uint)frames, out var data) < 0)
            {
                return;
            }

            var count = Math.Min(samples.Length, frames * format.Format.nChannels);
            Marshal.Copy(samples, 0, data, count);
            render.ReleaseBuffer((uint)frames, 0);
        }

        public void Dispose() => Marshal.ReleaseComObject(render);
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    internal struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public uint nSamplesPerSec;
        public uint nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    [DllImport("ole32.dll")]
    private static extern int CoInitializeEx(nint reserved, int coInit);

    [ComImport, Guid("A95664D2-9614-4F35-A746-DE8DB63617E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMMDeviceEnumerator
    {
        [PreserveSig] int EnumAudioEndpoints();
        [PreserveSig] int GetDefaultAudioEndpoint(int dataFlow, int role, out IMMDevice device);
    }

    [ComImport, Guid("D666063F-1587-4E43-81F1-B948E807363F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMMDevice
    {
        [PreserveSig] int Activate(ref Guid iid, int clsCtx, nint activationParams, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
    }

    [ComImport, Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioClient
    {
        [PreserveSig] int Initialize(int shareMode, uint streamFlags, long bufferDuration, long periodicity, nint format, nint sessionGuid);
        [PreserveSig] int GetBufferSize(out uint frames);
        [PreserveSig] int GetStreamLatency(out long latency);
        [PreserveSig] int GetCurrentPadding(out uint frames);
        [PreserveSig] int IsFormatSupported();
        [PreserveSig] int GetMixFormat(out nint format);
        [PreserveSig] int GetDevicePeriod(out long defaultPeriod, out long minimumPeriod);
        [PreserveSig] int Start();
        [PreserveSig] int Stop();
        [PreserveSig] int Reset();
        [PreserveSig] int SetEventHandle(nint handle);
        [PreserveSig] int GetService(ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object service);
    }

    [ComImport, Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioCaptureClient
    {
        [PreserveSig] int GetBuffer(out nint data, out uint frames, out uint flags, out ulong devicePosition, out ulong qpcPosition);
        [PreserveSig] int ReleaseBuffer(uint frames);
        [PreserveSig] int GetNextPacketSize(out uint frames);
    }

    [ComImport, Guid("F294ACFC-3146-4483-A7BF-ADDCA7C260E2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IAudioRenderClient
    {
        [PreserveSig] int GetBuffer(uint frames, out nint data);
        [PreserveSig] int ReleaseBuffer(uint frames, uint flags);
    }
}
