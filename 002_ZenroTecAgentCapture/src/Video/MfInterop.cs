using System.Runtime.InteropServices;

namespace ZenroTec.Agent.Capture.Video;

/// <summary>
/// Media Foundation declarations for <see cref="MfH264VideoEncoder"/> (x64 only): GUIDs, constants,
/// the mfplat functions and the COM interfaces below. Interface slots that are never called are kept
/// as placeholders so the vtable order stays right.
/// </summary>
internal static class MfInterop
{
    public static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    public static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    public static readonly Guid MFVideoFormat_NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
    public static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    public static readonly Guid MFVideoFormat_ARGB32 = new("00000015-0000-0010-8000-00AA00389B71");
    public static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");

    public static readonly Guid MF_TRANSFORM_ASYNC = new("f81a699a-649a-497d-8c73-29f8fed6ad7a");
    public static readonly Guid MF_TRANSFORM_ASYNC_UNLOCK = new("e5666d6b-3422-4eb6-a421-da7db1f8e207");
    public static readonly Guid MF_SA_D3D11_AWARE = new("206b4fc8-fcf9-4c51-afe3-9764369e33a0");
    public static readonly Guid MFT_FRIENDLY_NAME_Attribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    public static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid MF_MT_MAX_KEYFRAME_SPACING = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    public static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

    public static readonly Guid CODECAPI_AVLowLatencyMode = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
    /// <summary>CODECAPI_AVEncCommonRealTime: the encoder's own real-time (low latency) switch.</summary>
    public static readonly Guid CODECAPI_AVEncCommonLowLatency = new("143a0ff6-a131-43da-b81e-98fbb8ec378e");
    public static readonly Guid CODECAPI_AVEncMPVDefaultBPictureCount = new("8d390aac-dc5c-4200-b57f-814d04babab2");
    public static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
    public static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
    public static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
    public static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");

    public static readonly Guid IID_IMFTransform = new("bf94c121-5b05-4e6f-8000-ba598961414d");
    public static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
    public static readonly Guid IID_ID3D11Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    public const int MFT_ENUM_FLAG_SYNCMFT = 0x1;
    public const int MFT_ENUM_FLAG_ASYNCMFT = 0x2;
    public const int MFT_ENUM_FLAG_HARDWARE = 0x4;
    public const int MFT_ENUM_FLAG_SORTANDFILTER = 0x40;

    public const int MFT_MESSAGE_COMMAND_DRAIN = 0x1;
    public const int MFT_MESSAGE_SET_D3D_MANAGER = 0x2;
    public const int MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000;
    public const int MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001;
    public const int MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002;
    public const int MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003;

    public const int MF_E_NOTACCEPTING = unchecked((int)0xC00D36B5);
    public const int MF_E_NO_EVENTS_AVAILABLE = unchecked((int)0xC00D3E80);
    public const int MF_E_TRANSFORM_NEED_MORE_INPUT = unchecked((int)0xC00D6D72);
    public const int MF_E_TRANSFORM_STREAM_CHANGE = unchecked((int)0xC00D6D61);

    public const uint MF_EVENT_FLAG_NO_WAIT = 0x1;
    public const uint METransformNeedInput = 601;
    public const uint METransformHaveOutput = 602;
    public const uint METransformDrainComplete = 603;
    public const uint MFT_OUTPUT_DATA_BUFFER_FORMAT_CHANGE = 0x100;

    public static string Hex(int hr) => "0x" + hr.ToString("X8");

    /// <summary>Drops this wrapper's reference; null and non-COM objects are ignored.</summary>
    public static void Release(object? comObject)
    {
        if (comObject is not null && Marshal.IsComObject(comObject))
        {
            Marshal.ReleaseComObject(comObject);
        }
    }

    public static void ReleaseActivate(IMFActivate? activate) => Release(activate);

    /// <summary>MFTEnumEx for one input and output subtype; the caller releases every activate object.</summary>
    public static unsafe IMFActivate[] EnumerateTransforms(
        Guid category,
        Guid inputSubtype,
        Guid outputSubtype,
        int flags,
        out int hr,
        out int count)
    {
        var input = new MftRegisterTypeInfo { MajorType = MFMediaType_Video, Subtype = inputSubtype };
        var output = new MftRegisterTypeInfo { MajorType = MFMediaType_Video, Subtype = outputSubtype };
        hr = MFTEnumEx(category, (uint)flags, &input, &output, out var array, out var found);
        count = (int)found;
        if (hr < 0 || array == nint.Zero)
        {
            count = 0;
            return [];
        }

        try
        {
            var result = new IMFActivate[count];
            for (var i = 0; i < count; i++)
            {
                var pointer = Marshal.ReadIntPtr(array, i * nint.Size);
                result[i] = (IMFActivate)Marshal.GetObjectForIUnknown(pointer);
                // The wrapper took its own reference.
                Marshal.Release(pointer);
            }

            return result;
        }
        finally
        {
            Marshal.FreeCoTaskMem(array);
        }
    }

    public static string FriendlyName(IMFActivate activate)
    {
        var key = MFT_FRIENDLY_NAME_Attribute;
        if (activate.GetAllocatedString(ref key, out var text, out _) < 0 || text == nint.Zero)
        {
            return "hardware MFT";
        }

        try
        {
            return Marshal.PtrToStringUni(text) ?? "hardware MFT";
        }
        finally
        {
            Marshal.FreeCoTaskMem(text);
        }
    }

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFStartup(int version, int flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateDXGIDeviceManager(out uint resetToken, out nint deviceManager);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMediaType(out IMFMediaType? mediaType);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateMemoryBuffer(uint maxLength, out IMFMediaBuffer? buffer);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateSample(out IMFSample? sample);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    public static extern int MFCreateDXGISurfaceBuffer(ref Guid riid, nint surface, uint subresourceIndex, bool bottomUpWhenLinear, out IMFMediaBuffer? buffer);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern unsafe int MFTEnumEx(Guid category, uint flags, MftRegisterTypeInfo* input, MftRegisterTypeInfo* output, out nint activates, out uint count);

    private struct MftRegisterTypeInfo
    {
        public Guid MajorType;
        public Guid Subtype;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_OUTPUT_STREAM_INFO
    {
        public uint dwFlags;
        public uint cbSize;
        public uint cbAlignment;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MFT_OUTPUT_DATA_BUFFER
    {
        public uint dwStreamID;
        [MarshalAs(UnmanagedType.Interface)]
        public IMFSample? pSample;
        public uint dwStatus;
        public nint pEvents;
    }

    /// <summary>A VARIANT holding a UI4 or a BOOL, as ICodecAPI::SetValue takes it.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public struct NativeVariant
    {
        private const ushort VtBool = 11;
        private const ushort VtUi4 = 19;

        [FieldOffset(0)] public ushort vt;
        [FieldOffset(8)] public uint ulVal;
        [FieldOffset(8)] public short boolVal;

        public static NativeVariant FromUInt(uint value) => new() { vt = VtUi4, ulVal = value };

        public static NativeVariant FromBool(bool value) => new() { vt = VtBool, boolVal = value ? (short)-1 : (short)0 };
    }
}

[ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    [PreserveSig] int GetItem();
    [PreserveSig] int GetItemType();
    [PreserveSig] int CompareItem();
    [PreserveSig] int Compare();
    [PreserveSig] int GetUINT32(ref Guid key, out uint value);
    [PreserveSig] int GetUINT64(ref Guid key, out ulong value);
    [PreserveSig] int GetDouble();
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] int GetStringLength();
    [PreserveSig] int GetString();
    [PreserveSig] int GetAllocatedString(ref Guid key, out nint value, out uint length);
    [PreserveSig] int GetBlobSize();
    [PreserveSig] int GetBlob();
    [PreserveSig] int GetAllocatedBlob();
    [PreserveSig] int GetUnknown();
    [PreserveSig] int SetItem();
    [PreserveSig] int DeleteItem();
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(ref Guid key, uint value);
    [PreserveSig] int SetUINT64(ref Guid key, ulong value);
    [PreserveSig] int SetDouble();
    [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    [PreserveSig] int SetString();
    [PreserveSig] int SetBlob();
    [PreserveSig] int SetUnknown();
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount();
    [PreserveSig] int GetItemByIndex();
    [PreserveSig] int CopyAllItems();
}

[ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType : IMFAttributes
{
    [PreserveSig] new int GetItem();
    [PreserveSig] new int GetItemType();
    [PreserveSig] new int CompareItem();
    [PreserveSig] new int Compare();
    [PreserveSig] new int GetUINT32(ref Guid key, out uint value);
    [PreserveSig] new int GetUINT64(ref Guid key, out ulong value);
    [PreserveSig] new int GetDouble();
    [PreserveSig] new int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] new int GetStringLength();
    [PreserveSig] new int GetString();
    [PreserveSig] new int GetAllocatedString(ref Guid key, out nint value, out uint length);
    [PreserveSig] new int GetBlobSize();
    [PreserveSig] new int GetBlob();
    [PreserveSig] new int GetAllocatedBlob();
    [PreserveSig] new int GetUnknown();
    [PreserveSig] new int SetItem();
    [PreserveSig] new int DeleteItem();
    [PreserveSig] new int DeleteAllItems();
    [PreserveSig] new int SetUINT32(ref Guid key, uint value);
    [PreserveSig] new int SetUINT64(ref Guid key, ulong value);
    [PreserveSig] new int SetDouble();
    [PreserveSig] new int SetGUID(ref Guid key, ref Guid value);
    [PreserveSig] new int SetString();
    [PreserveSig] new int SetBlob();
    [PreserveSig] new int SetUnknown();
    [PreserveSig] new int LockStore();
    [PreserveSig] new int UnlockStore();
    [PreserveSig] new int GetCount();
    [PreserveSig] new int GetItemByIndex();
    [PreserveSig] new int CopyAllItems();
    [PreserveSig] int GetMajorType();
    [PreserveSig] int IsCompressedFormat();
    [PreserveSig] int IsEqual();
    [PreserveSig] int GetRepresentation();
    [PreserveSig] int FreeRepresentation();
}

[ComImport, Guid("7FEE9E9A-4A89-47a6-899C-B6A53A70FB67"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFActivate : IMFAttributes
{
    [PreserveSig] new int GetItem();
    [PreserveSig] new int GetItemType();
    [PreserveSig] new int CompareItem();
    [PreserveSig] new int Compare();
    [PreserveSig] new int GetUINT32(ref Guid key, out uint value);
    [PreserveSig] new int GetUINT64(ref Guid key, out ulong value);
    [PreserveSig] new int GetDouble();
    [PreserveSig] new int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] new int GetStringLength();
    [PreserveSig] new int GetString();
    [PreserveSig] new int GetAllocatedString(ref Guid key, out nint value, out uint length);
    [PreserveSig] new int GetBlobSize();
    [PreserveSig] new int GetBlob();
    [PreserveSig] new int GetAllocatedBlob();
    [PreserveSig] new int GetUnknown();
    [PreserveSig] new int SetItem();
    [PreserveSig] new int DeleteItem();
    [PreserveSig] new int DeleteAllItems();
    [PreserveSig] new int SetUINT32(ref Guid key, uint value);
    [PreserveSig] new int SetUINT64(ref Guid key, ulong value);
    [PreserveSig] new int SetDouble();
    [PreserveSig] new int SetGUID(ref Guid key, ref Guid value);
    [PreserveSig] new int SetString();
    [PreserveSig] new int SetBlob();
    [PreserveSig] new int SetUnknown();
    [PreserveSig] new int LockStore();
    [PreserveSig] new int UnlockStore();
    [PreserveSig] new int GetCount();
    [PreserveSig] new int GetItemByIndex();
    [PreserveSig] new int CopyAllItems();
    [PreserveSig] int ActivateObject(ref Guid riid, out nint instance);
    [PreserveSig] int ShutdownObject();
    [PreserveSig] int DetachObject();
}

[ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample : IMFAttributes
{
    [PreserveSig] new int GetItem();
    [PreserveSig] new int GetItemType();
    [PreserveSig] new int CompareItem();
    [PreserveSig] new int Compare();
    [PreserveSig] new int GetUINT32(ref Guid key, out uint value);
    [PreserveSig] new int GetUINT64(ref Guid key, out ulong value);
    [PreserveSig] new int GetDouble();
    [PreserveSig] new int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] new int GetStringLength();
    [PreserveSig] new int GetString();
    [PreserveSig] new int GetAllocatedString(ref Guid key, out nint value, out uint length);
    [PreserveSig] new int GetBlobSize();
    [PreserveSig] new int GetBlob();
    [PreserveSig] new int GetAllocatedBlob();
    [PreserveSig] new int GetUnknown();
    [PreserveSig] new int SetItem();
    [PreserveSig] new int DeleteItem();
    [PreserveSig] new int DeleteAllItems();
    [PreserveSig] new int SetUINT32(ref Guid key, uint value);
    [PreserveSig] new int SetUINT64(ref Guid key, ulong value);
    [PreserveSig] new int SetDouble();
    [PreserveSig] new int SetGUID(ref Guid key, ref Guid value);
    [PreserveSig] new int SetString();
    [PreserveSig] new int SetBlob();
    [PreserveSig] new int SetUnknown();
    [PreserveSig] new int LockStore();
    [PreserveSig] new int UnlockStore();
    [PreserveSig] new int GetCount();
    [PreserveSig] new int GetItemByIndex();
    [PreserveSig] new int CopyAllItems();
    [PreserveSig] int GetSampleFlags();
    [PreserveSig] int SetSampleFlags();
    [PreserveSig] int GetSampleTime();
    [PreserveSig] int SetSampleTime(long time);
    [PreserveSig] int GetSampleDuration();
    [PreserveSig] int SetSampleDuration(long duration);
    [PreserveSig] int GetBufferCount();
    [PreserveSig] int GetBufferByIndex();
    [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer? buffer);
    [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
}

[ComImport, Guid("DF598932-F10C-4E39-BBA2-C308F101DAA3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEvent : IMFAttributes
{
    [PreserveSig] new int GetItem();
    [PreserveSig] new int GetItemType();
    [PreserveSig] new int CompareItem();
    [PreserveSig] new int Compare();
    [PreserveSig] new int GetUINT32(ref Guid key, out uint value);
    [PreserveSig] new int GetUINT64(ref Guid key, out ulong value);
    [PreserveSig] new int GetDouble();
    [PreserveSig] new int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] new int GetStringLength();
    [PreserveSig] new int GetString();
    [PreserveSig] new int GetAllocatedString(ref Guid key, out nint value, out uint length);
    [PreserveSig] new int GetBlobSize();
    [PreserveSig] new int GetBlob();
    [PreserveSig] new int GetAllocatedBlob();
    [PreserveSig] new int GetUnknown();
    [PreserveSig] new int SetItem();
    [PreserveSig] new int DeleteItem();
    [PreserveSig] new int DeleteAllItems();
    [PreserveSig] new int SetUINT32(ref Guid key, uint value);
    [PreserveSig] new int SetUINT64(ref Guid key, ulong value);
    [PreserveSig] new int SetDouble();
    [PreserveSig] new int SetGUID(ref Guid key, ref Guid value);
    [PreserveSig] new int SetString();
    [PreserveSig] new int SetBlob();
    [PreserveSig] new int SetUnknown();
    [PreserveSig] new int LockStore();
    [PreserveSig] new int UnlockStore();
    [PreserveSig] new int GetCount();
    [PreserveSig] new int GetItemByIndex();
    [PreserveSig] new int CopyAllItems();
    [PreserveSig] int GetType(out uint type);
    [PreserveSig] int GetExtendedType();
    [PreserveSig] int GetStatus(out int status);
}

[ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    [PreserveSig] int Lock(out nint buffer, out uint maxLength, out uint currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength(out uint length);
    [PreserveSig] int SetCurrentLength(uint length);
}

[ComImport, Guid("2CD0BD52-BCD5-4B89-B62C-EADC0C031E7D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaEventGenerator
{
    [PreserveSig] int GetEvent(uint flags, out IMFMediaEvent? mediaEvent);
}

[ComImport, Guid("eb533d5d-2db6-40f8-97a9-494692014f07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFDXGIDeviceManager
{
    [PreserveSig] int CloseDeviceHandle();
    [PreserveSig] int GetVideoService();
    [PreserveSig] int LockDevice();
    [PreserveSig] int OpenDeviceHandle();
    [PreserveSig] int ResetDevice(nint device, uint resetToken);
}

[ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFTransform
{
    [PreserveSig] int GetStreamLimits();
    [PreserveSig] int GetStreamCount();
    [PreserveSig] int GetStreamIDs();
    [PreserveSig] int GetInputStreamInfo();
    [PreserveSig] int GetOutputStreamInfo(uint streamId, out MfInterop.MFT_OUTPUT_STREAM_INFO info);
    [PreserveSig] int GetAttributes(out IMFAttributes? attributes);
    [PreserveSig] int GetInputStreamAttributes();
    [PreserveSig] int GetOutputStreamAttributes();
    [PreserveSig] int DeleteInputStream();
    [PreserveSig] int AddInputStreams();
    [PreserveSig] int GetInputAvailableType(uint streamId, uint typeIndex, out IMFMediaType? type);
    [PreserveSig] int GetOutputAvailableType(uint streamId, uint typeIndex, out IMFMediaType? type);
    [PreserveSig] int SetInputType(uint streamId, IMFMediaType? type, uint flags);
    [PreserveSig] int SetOutputType(uint streamId, IMFMediaType? type, uint flags);
    [PreserveSig] int GetInputCurrentType();
    [PreserveSig] int GetOutputCurrentType();
    [PreserveSig] int GetInputStatus();
    [PreserveSig] int GetOutputStatus();
    [PreserveSig] int SetOutputBounds();
    [PreserveSig] int ProcessEvent();
    [PreserveSig] int ProcessMessage(int message, nint param);
    [PreserveSig] int ProcessInput(uint streamId, IMFSample sample, uint flags);
    [PreserveSig] int ProcessOutput(uint flags, uint bufferCount, [In, Out] MfInterop.MFT_OUTPUT_DATA_BUFFER[] buffers, out uint status);
}

[ComImport, Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface ICodecAPI
{
    [PreserveSig] int IsSupported(ref Guid api);
    [PreserveSig] int IsModifiable();
    [PreserveSig] int GetParameterRange();
    [PreserveSig] int GetParameterValues();
    [PreserveSig] int GetDefaultValue();
    [PreserveSig] int GetValue();
    [PreserveSig] int SetValue(ref Guid api, ref MfInterop.NativeVariant value);
}
