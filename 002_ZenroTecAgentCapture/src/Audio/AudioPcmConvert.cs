namespace ZenroTec.Agent.Capture.Audio;

/// <summary>
/// 把 WASAPI（设备原生 16/48k 等）的 PCM 转换为 Opus 需要的「48 kHz stereo int16 交织」。
/// </summary>
internal static class AudioPcmConvert
{
    /// <summary>
    /// Carried from one chunk of a stream to the next: the source position of the next output
    /// frame, counted from the next chunk's first frame (-1 is the last frame of the chunk before),
    /// and that last frame.
    /// </summary>
    internal struct ResampleState
    {
        public double Position;
        public short Left, Right;
    }

    /// <summary>
    /// 将设备侧混音格式的原始字节转换为 48 kHz stereo int16 交织 PCM。
    /// </summary>
    public static short[] ToStereo48kS16(ReadOnlySpan<byte> raw, in WasapiMixFormatInfo mix, int targetRate, ref ResampleState state)
    {
        // Channel layout is reduced to stereo first, then resampled only when the device rate
        // differs from the target.
        var s = ToInterleavedS16Stereo(raw, mix);
        return mix.SampleRate == targetRate ? s : ResampleStereoS16(s, mix.SampleRate, targetRate, ref state);
    }

    /// <summary>
    /// 把 PCM 块（float32/int16 等，取决于 WASAPI 混音格式）转成 stereo int16 交织数组。
    /// </summary>
    public static short[] ToInterleavedS16Stereo(ReadOnlySpan<byte> raw, in WasapiMixFormatInfo mix)
    {
        if (mix.Channels <= 0 || mix.BlockAlign <= 0 || mix.BitsPerSample <= 0)
        {
            return Array.Empty<short>();
        }

        // A trailing partial frame (raw.Length not a multiple of BlockAlign) is dropped, so its
        // bytes are lost rather than carried over.
        var frames = raw.Length / mix.BlockAlign;
        if (frames <= 0)
        {
            return Array.Empty<short>();
        }

        var outS = new short[frames * 2];
        var chBytes = Math.Max(1, mix.BitsPerSample / 8);
        for (var f = 0; f < frames; f++)
        {
            var o = f * mix.BlockAlign;
            ReadSample(raw, o, chBytes, mix.IsFloat, out var l);
            // Mono sources duplicate the single channel into both left and right; channels beyond
            // the second are ignored.
            short r = l;
            if (mix.Channels > 1)
            {
                ReadSample(raw, o + chBytes, chBytes, mix.IsFloat, out r);
            }

            outS[f * 2] = l;
            outS[f * 2 + 1] = r;
        }

        return outS;
    }

    private static void ReadSample(ReadOnlySpan<byte> raw, int offset, int bytesPerSample, bool isFloat, out short sample)
    {
        sample = 0;
        // A short read yields silence for that sample instead of reading past the span.
        if (offset + bytesPerSample > raw.Length)
        {
            return;
        }

        if (isFloat && bytesPerSample >= 4)
        {
            var f = BitConverter.ToSingle(raw.Slice(offset, 4));
            // Float samples are scaled by 32767 and clamped, so values outside [-1, 1] saturate
            // instead of wrapping.
            sample = (short)Math.Clamp((int)Math.Round(f * short.MaxValue), short.MinValue, short.MaxValue);
            return;
        }

        switch (bytesPerSample)
        {
            case 1:
                // 8-bit PCM is unsigned with 128 as zero; subtracting and shifting maps 0..255 to
                // -32768..32512.
                sample = (short)((raw[offset] - 128) << 8);
                break;
            case 2:
                sample = (short)(raw[offset] | (raw[offset + 1] << 8));
                break;
            case 3:
                // 24-bit and 32-bit integer samples keep only their top two little-endian bytes,
                // which truncates the low bits.
                sample = (short)(raw[offset + 1] | (raw[offset + 2] << 8));
                break;
            case >= 4:
                sample = (short)(raw[offset + 2] | (raw[offset + 3] << 8));
                break;
            default:
                sample = 0;
                break;
        }
    }

    /// <summary>
    /// 线性重采样（立体声交织 int16）。采样率相同时直接复制。
    /// </summary>
    public static short[] ResampleStereoS16(ReadOnlySpan<short> interleaved, int sourceRate, int targetRate, ref ResampleState state)
    {
        if (sourceRate <= 0 || targetRate <= 0 || interleaved.Length < 2)
        {
            return Array.Empty<short>();
        }

        if (sourceRate == targetRate)
        {
            return interleaved.ToArray();
        }

        var srcFrames = interleaved.Length / 2;
        // Output frames lie one source step apart from the carried position up to the last source
        // frame; the fraction left over moves on to the next chunk, so 441 frames at 44100 give
        // 480 frames at 48000 on average and no time is lost between chunks.
        var step = (double)sourceRate / targetRate;
        var dstFrames = Math.Max(0, (int)Math.Floor((srcFrames - 1 - state.Position) / step) + 1);
        var outS = new short[dstFrames * 2];
        for (var i = 0; i < dstFrames; i++)
        {
            var po = state.Position + i * step;
            var i0 = (int)Math.Floor(po);
            var frac = po - i0;
            // Clamping i1 keeps the last output frame from reading past the source.
            var i1 = Math.Min(i0 + 1, srcFrames - 1);
            // Before the first frame, the previous chunk's last frame is the left neighbour.
            outS[i * 2] = Lerp(i0 < 0 ? state.Left : interleaved[i0 * 2], interleaved[i1 * 2], frac);
            outS[i * 2 + 1] = Lerp(i0 < 0 ? state.Right : interleaved[i0 * 2 + 1], interleaved[i1 * 2 + 1], frac);
        }

        state.Position += dstFrames * step - srcFrames;
        state.Left = interleaved[(srcFrames - 1) * 2];
        state.Right = interleaved[(srcFrames - 1) * 2 + 1];
        return outS;
    }

    private static short Lerp(short a, short b, double t)
    {
        return (short)Math.Clamp((int)Math.Round(a + (b - a) * t), short.MinValue, short.MaxValue);
    }
}
