using System.Runtime.InteropServices;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Writes a recording to MP4 with the Media Foundation sink writer (Windows): BGRA frames in,
/// H.264 out; 16-bit PCM in, AAC out when the request includes audio. The COM interfaces are
/// called through their vtables (only the slots used here).
/// </summary>
internal sealed unsafe class MfMp4CaptureSessionRecordingSink : ICaptureSessionRecordingSink
{
    private const uint MfVersion = 0x00020070;
    private const int FrameRate = 30;
    private const int VideoBitrate = 8_000_000;
    private const uint ProgressiveInterlace = 2;

    private static readonly Guid MfMtMajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid MfMtSubtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid MfMtAvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid MfMtInterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid MfMtFrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid MfMtFrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid MfMtPixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    private static readonly Guid MfMtDefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid MfMtAudioChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    private static readonly Guid MfMtAudioSampleRate = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    private static readonly Guid MfMtAudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    private static readonly Guid MfMtAudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
    private static readonly Guid MfMtAudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    private static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid MediaTypeAudio = new("73647561-0000-0010-8000-00aa00389b71");
    private static readonly Guid VideoFormatH264 = new("34363248-0000-0010-8000-00aa00389b71");
    private static readonly Guid VideoFormatRgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    private static readonly Guid AudioFormatAac = new("00001610-0000-0010-8000-00aa00389b71");
    private static readonly Guid AudioFormatPcm = new("00000001-0000-0010-8000-00aa00389b71");

    private IntPtr _writer;
    private uint _videoStream;
    private uint _audioStream;
    private bool _hasAudio;
    private int _width;
    private int _height;
    private int _audioBlockAlign;
    private int _audioBytesPerSecond;
    private bool _started;

    public void Start(CaptureSessionRecordingRequest request)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Запись MP4 доступна только в Windows.");
        }

        Check(MFStartup(MfVersion, 0), "MFStartup");
        _started = true;
        _width = request.Width & ~1;
        _height = request.Height & ~1;
        Check(MFCreateSinkWriterFromURL(request.OutputPath, IntPtr.Zero, IntPtr.Zero, out _writer), "MFCreateSinkWriterFromURL");

        var output = CreateMediaType();
        var input = CreateMediaType();
        try
        {
            SetGuid(output, MfMtMajorType, MediaTypeVideo);
            SetGuid(output, MfMtSubtype, VideoFormatH264);
            SetUInt32(output, MfMtAvgBitrate, VideoBitrate);
            SetUInt32(output, MfMtInterlaceMode, ProgressiveInterlace);
            SetUInt64(output, MfMtFrameSize, Pack(_width, _height));
            SetUInt64(output, MfMtFrameRate, Pack(FrameRate, 1));
            SetUInt64(output, MfMtPixelAspectRatio, Pack(1, 1));
            uint stream;
            Check(Call<IntPtr, IntPtr>(_writer, 3, output, (IntPtr)(&stream)), "AddStream(video)");
            _videoStream = stream;

            SetGuid(input, MfMtMajorType, MediaTypeVideo);
            SetGuid(input, MfMtSubtype, VideoFormatRgb32);
            SetUInt32(input, MfMtInterlaceMode, ProgressiveInterlace);
            SetUInt32(input, MfMtDefaultStride, (uint)(_width * 4));
            SetUInt64(input, MfMtFrameSize, Pack(_width, _height));
            SetUInt64(input, MfMtFrameRate, Pack(FrameRate, 1));
            SetUInt64(input, MfMtPixelAspectRatio, Pack(1, 1));
            Check(Call(_writer, 4, _videoStream, input, IntPtr.Zero), "SetInputMediaType(video)");
        }
        finally
        {
            Marshal.Release(output);
            Marshal.Release(input);
        }

        if (request.IncludeAudio && request.AudioSampleRate > 0 && request.AudioChannels > 0)
        {
            AddAudioStream(request.AudioSampleRate, request.AudioChannels);
        }

        Check(Call(_writer, 5), "BeginWriting");
    }

    public void WriteVideo(ReadOnlySpan<byte> bgra, int width, int height, TimeSpan timestamp)
    {
        if (_writer == IntPtr.Zero || width < _width || height < _height)
        {
            return;
        }

        // Rows are copied one by one, so a source wider than the (even) output keeps its layout.
        WriteSample(_videoStream, timestamp, TimeSpan.FromTicks(TimeSpan.TicksPerSecond / FrameRate), bgra, width * 4, _width * 4, _height);
    }

    public void WriteAudio(ReadOnlySpan<byte> pcm, TimeSpan timestamp)
    {
        if (_writer == IntPtr.Zero || !_hasAudio || pcm.Length < _audioBlockAlign)
        {
            return;
        }

        var length = pcm.Length - pcm.Length % _audioBlockAlign;
        var duration = TimeSpan.FromTicks(length * TimeSpan.TicksPerSecond / _audioBytesPerSecond);
        WriteSample(_audioStream, timestamp, duration, pcm, length, length, 1);
    }

    public void Complete()
    {
        if (_writer != IntPtr.Zero)
        {
            Check(Call(_writer, 11), "Finalize");
        }
    }

    public void Dispose()
    {
        if (_writer != IntPtr.Zero)
        {
            Marshal.Release(_writer);
            _writer = IntPtr.Zero;
        }

        if (_started)
        {
            MFShutdown();
            _started = false;
        }
    }

    private void AddAudioStream(int sampleRate, int channels)
    {
        _audioBlockAlign = channels * 2;
        _audioBytesPerSecond = sampleRate * _audioBlockAlign;
        var output = CreateMediaType();
        var input = CreateMediaType();
        try
        {
            SetGuid(output, MfMtMajorType, MediaTypeAudio);
            SetGuid(output, MfMtSubtype, AudioFormatAac);
            SetUInt32(output, MfMtAudioBitsPerSample, 16);
            SetUInt32(output, MfMtAudioSampleRate, (uint)sampleRate);
            SetUInt32(output, MfMtAudioChannels, (uint)channels);
            SetUInt32(output, MfMtAudioAvgBytesPerSecond, 24000);
            uint stream;
            Check(Call<IntPtr, IntPtr>(_writer, 3, output, (IntPtr)(&stream)), "AddStream(audio)");
            _audioStream = stream;

            SetGuid(input, MfMtMajorType, MediaTypeAudio);
            SetGuid(input, MfMtSubtype, AudioFormatPcm);
            SetUInt32(input, MfMtAudioBitsPerSample, 16);
            SetUInt32(input, MfMtAudioSampleRate, (uint)sampleRate);
            SetUInt32(input, MfMtAudioChannels, (uint)channels);
            SetUInt32(input, MfMtAudioBlockAlignment, (uint)_audioBlockAlign);
            SetUInt32(input, MfMtAudioAvgBytesPerSecond, (uint)_audioBytesPerSecond);
            Check(Call(_writer, 4, _audioStream, input, IntPtr.Zero), "SetInputMediaType(audio)");
            _hasAudio = true;
        }
        finally
        {
            Marshal.Release(output);
            Marshal.Release(input);
        }
    }

    private void WriteSample(uint stream, TimeSpan timestamp, TimeSpan duration, ReadOnlySpan<byte> source, int sourceStride, int rowBytes, int rows)
    {
        var length = rowBytes * rows;
        Check(MFCreateMemoryBuffer((uint)length, out var buffer), "MFCreateMemoryBuffer");
        IntPtr sample = IntPtr.Zero;
        try
        {
            byte* data;
            uint max, current;
            Check(Call<IntPtr, IntPtr, IntPtr>(buffer, 3, (IntPtr)(&data), (IntPtr)(&max), (IntPtr)(&current)), "IMFMediaBuffer.Lock");
            try
            {
                var destination = new Span<byte>(data, length);
                for (var row = 0; row < rows; row++)
                {
                    source.Slice(row * sourceStride, rowBytes).CopyTo(destination.Slice(row * rowBytes, rowBytes));
                }
            }
            finally
            {
                Call(buffer, 4);
            }

            Check(Call(buffer, 6, (uint)length), "SetCurrentLength");
            Check(MFCreateSample(out sample), "MFCreateSample");
            Check(Call(sample, 42, buffer), "AddBuffer");
            Check(Call(sample, 36, timestamp.Ticks), "SetSampleTime");
            Check(Call(sample, 38, duration.Ticks), "SetSampleDuration");
            Check(Call(_writer, 6, stream, sample), "WriteSample");
        }
        finally
        {
            if (sample != IntPtr.Zero)
            {
                Marshal.Release(sample);
            }

            Marshal.Release(buffer);
        }
    }

    private static IntPtr CreateMediaType()
    {
        Check(MFCreateMediaType(out var type), "MFCreateMediaType");
        return type;
    }

    private static void SetGuid(IntPtr attributes, Guid key, Guid value)
    {
        var k = key;
        var v = value;
        Check(Call<IntPtr, IntPtr>(attributes, 24, (IntPtr)(&k), (IntPtr)(&v)), "SetGUID");
    }

    private static void SetUInt32(IntPtr attributes, Guid key, uint value)
    {
        var k = key;
        Check(Call(attributes, 21, (IntPtr)(&k), value), "SetUINT32");
    }

    private static void SetUInt64(IntPtr attributes, Guid key, ulong value)
    {
        var k = key;
        Check(Call(attributes, 22, (IntPtr)(&k), value), "SetUINT64");
    }

    private static ulong Pack(int high, int low) => ((ulong)(uint)high << 32) | (uint)low;

    private static void Check(int hr, string what)
    {
        if (hr < 0)
        {
            throw new InvalidOperationException($"Media Foundation {what} failed: 0x{hr:X8}.", Marshal.GetExceptionForHR(hr));
        }
    }

    private static IntPtr Slot(IntPtr com, int index) => (*(IntPtr**)com)[index];

    private static int Call(IntPtr com, int index) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, int>)Slot(com, index))(com);

    private static int Call(IntPtr com, int index, uint a) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, int>)Slot(com, index))(com, a);

    private static int Call(IntPtr com, int index, long a) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, long, int>)Slot(com, index))(com, a);

    private static int Call(IntPtr com, int index, IntPtr a) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)Slot(com, index))(com, a);

    private static int Call(IntPtr com, int index, uint a, IntPtr b) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, int>)Slot(com, index))(com, a, b);

    private static int Call(IntPtr com, int index, IntPtr a, uint b) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, uint, int>)Slot(com, index))(com, a, b);

    private static int Call(IntPtr com, int index, IntPtr a, ulong b) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, ulong, int>)Slot(com, index))(com, a, b);

    private static int Call(IntPtr com, int index, uint a, IntPtr b, IntPtr c) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, IntPtr, IntPtr, int>)Slot(com, index))(com, a, b, c);

    private static int Call<TA, TB>(IntPtr com, int index, IntPtr a, IntPtr b) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, int>)Slot(com, index))(com, a, b);

    private static int Call<TA, TB, TC>(IntPtr com, int index, IntPtr a, IntPtr b, IntPtr c) =>
        ((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, IntPtr, IntPtr, int>)Slot(com, index))(com, a, b, c);

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out IntPtr mediaType);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateSample(out IntPtr sample);

    [DllImport("mfplat.dll")]
    private static extern int MFCreateMemoryBuffer(uint maxLength, out IntPtr buffer);

    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string outputUrl, IntPtr byteStream, IntPtr attributes, out IntPtr sinkWriter);
}
