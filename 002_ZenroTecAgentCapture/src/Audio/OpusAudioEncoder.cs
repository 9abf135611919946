using Concentus;
using Concentus.Enums;

namespace ZenroTec.Agent.Capture.Audio;

/// <summary>
/// Host 侧音频 Opus 编码封装（依赖 Concentus）。
/// 输入固定为「48 kHz stereo int16」，20 ms 一帧 = 960 samples/channel = 1920 int16。
/// </summary>
internal sealed class OpusAudioEncoder : IDisposable
{
    private readonly IOpusEncoder _encoder;
    /// <summary>
    /// 4000 bytes is the size of the reusable output buffer; every returned packet points into it,
    /// so it is only valid until the next TryEncode.
    /// </summary>
    private readonly byte[] _packet = new byte[4000];

    public OpusAudioEncoder(int sampleRate, int channels, int bitrateBps)
    {
        _encoder = OpusCodecFactory.CreateEncoder(sampleRate, channels, OpusApplication.OPUS_APPLICATION_AUDIO);
        _encoder.Bitrate = bitrateBps;
        _encoder.Complexity = 5;
        _encoder.UseVBR = true;
        SampleRate = sampleRate;
        Channels = channels;
        FrameSizeSamples = 960; // 20 ms @ 48 kHz
    }

    public int SampleRate { get; }

    public int Channels { get; }

    /// <summary>
    /// 每通道样本数（20 ms @ 48 kHz = <c>960</c>）。
    /// </summary>
    public int FrameSizeSamples { get; }

    /// <summary>
    /// stereo 交织总样本数（= <c>FrameSizeSamples * Channels</c>）。
    /// </summary>
    public int InterleavedFrameSamples => FrameSizeSamples * Channels;

    /// <summary>
    /// 编码一帧。<paramref name="interleavedPcm"/> 为 stereo 交织 int16、长度 <c>FrameSizeSamples * Channels</c>（固定 1920）。
    /// </summary>
    public bool TryEncode(ReadOnlySpan<short> interleavedPcm, out ArraySegment<byte> packet)
    {
        packet = default;
        // Shorter input is rejected; anything beyond one frame is ignored.
        if (interleavedPcm.Length < InterleavedFrameSamples)
        {
            return false;
        }

        // Concentus 公开签名要求 Span<byte>
        var n = _encoder.Encode(interleavedPcm[..InterleavedFrameSamples], FrameSizeSamples, _packet, _packet.Length);
        // A zero or negative count is treated as failure, so no packet is produced.
        if (n <= 0)
        {
            return false;
        }

        packet = new ArraySegment<byte>(_packet, 0, n);
        return true;
    }

    public void Dispose()
    {
        _encoder.Dispose();
    }
}
