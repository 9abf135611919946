/*
 * Wraps a Concentus Opus decoder that turns each packet into interleaved int16 PCM in one reused
 * buffer sized for 960 samples per channel. TryDecode returns false for an empty packet or a
 * non-positive sample count. Otherwise the returned span views that shared buffer, so the next
 * call overwrites it.
 */
using Concentus;

namespace ZenroTec.Agent.Capture.Audio;

/// <summary>
/// Client 侧 Opus 解码封装（与 Host 编码参数一致）。
/// </summary>
internal sealed class OpusAudioDecoder : IDisposable
{
    private readonly IOpusDecoder _decoder;
    private readonly short[] _pcm;

    public OpusAudioDecoder(int sampleRate, int channels)
    {
        _decoder = OpusCodecFactory.CreateDecoder(sampleRate, channels);
        SampleRate = sampleRate;
        Channels = channels;
        FrameSizeSamples = 960;
        _pcm = new short[FrameSizeSamples * channels];
    }

    public int SampleRate { get; }

    public int Channels { get; }

    /// <summary>每通道样本数（20 ms = <c>960</c>）。</summary>
    public int FrameSizeSamples { get; }

    public bool TryDecode(ReadOnlySpan<byte> packet, out ReadOnlySpan<short> pcm)
    {
        pcm = default;
        if (packet.IsEmpty)
        {
            return false;
        }

        var n = _decoder.Decode(packet, _pcm, FrameSizeSamples, false);
        if (n <= 0)
        {
            return false;
        }

        // n counts samples per channel, so 960 stereo samples give a span of 1920 shorts.
        pcm = _pcm.AsSpan(0, n * Channels);
        return true;
    }

    public void Dispose()
    {
        _decoder.Dispose();
    }
}
