/*
 * Decodes Opus audio packets to 16-bit PCM, plays them through a WASAPI player and hands each
 * decoded buffer to PcmDecoded subscribers. ApplyConfig builds a decoder and player pair for a
 * sample rate and channel count, SubmitPacket uses whatever pair is current, and Stop tears it
 * down. Shared fields are guarded by one lock, while decoding, player startup and disposal run
 * outside it.
 */
using System;
using ZenroTec.Agent.Capture.Audio;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.ViewModels;

internal sealed class CaptureAudioPlayer : IDisposable
{
    private const byte OpusCodec = 1;
    private readonly object _sync = new();
    private readonly ILogger _logger;
    private OpusAudioDecoder? _decoder;
    private WasapiPcmPlayer? _player;
    private bool _enabled;
    private int _sampleRate;
    private int _channels;

    /// <summary>
    /// Raised after each decoded packet with the samples, sample rate and channel count, on the
    /// thread that called SubmitPacket.
    /// </summary>
    public event Action<ReadOnlyMemory<short>, int, int>? PcmDecoded;

    public int SampleRate
    {
        get { lock (_sync) { return _sampleRate; } }
    }

    public int Channels
    {
        get { lock (_sync) { return _channels; } }
    }

    public CaptureAudioPlayer(ILogger logger)
    {
        _logger = logger;
    }

    public bool IsConfigured
    {
        get
        {
            lock (_sync)
            {
                return _decoder is not null;
            }
        }
    }

    /// <summary>
    /// Disabled, non-Opus, non-positive rate or zero-channel settings stop playback. Settings
    /// matching a running pair change nothing; any other settings replace the pair, and if startup
    /// throws, the warning is logged and the player ends stopped.
    /// </summary>
    public void ApplyConfig(bool enabled, byte codec, int sampleRate, byte channels)
    {
        if (!enabled || codec != OpusCodec || sampleRate <= 0 || channels == 0)
        {
            Stop();
            return;
        }

        lock (_sync)
        {
            if (_decoder is not null &&
                _decoder.SampleRate == sampleRate &&
                _decoder.Channels == channels &&
                _enabled)
            {
                return;
            }
        }

        Stop();

        try
        {
            var decoder = new OpusAudioDecoder(sampleRate, channels);
            var player = new WasapiPcmPlayer(sampleRate, channels);
            player.Start();

            lock (_sync)
            {
                _decoder = decoder;
                _player = player;
                _enabled = true;
                _sampleRate = sampleRate;
                _channels = channels;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to start capture audio playback");
            Stop();
        }
    }

    public void SubmitPacket(ReadOnlySpan<byte> packet)
    {
        try
        {
            OpusAudioDecoder? decoder;
            WasapiPcmPlayer? player;
            lock (_sync)
            {
                if (!_enabled)
                {
                    return;
                }

                decoder = _decoder;
                player = _player;
            }

            if (decoder is null || player is null)
            {
                return;
            }

            // Packets that fail to decode are skipped without logging.
            if (!decoder.TryDecode(packet, out var pcm))
            {
                return;
            }

            // A single array copy of the decoded samples is shared by the player and the event
            // subscribers.
            var samples = pcm.ToArray();
            player.Submit(samples);
            PcmDecoded?.Invoke(samples, decoder.SampleRate, decoder.Channels);
        }
        catch (Exception ex)
        {
            // An exception from decoding, playback or a subscriber drops only this packet and is
            // logged at Debug level.
            _logger.LogDebug(ex, "Dropped a capture audio packet");
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _player?.Reset();
        }
    }

    public void Stop()
    {
        WasapiPcmPlayer? player;
        OpusAudioDecoder? decoder;

        // Fields are detached under the lock and disposed after it, so disposal never runs while
        // the lock is held.
        lock (_sync)
        {
            _enabled = false;
            player = _player;
            decoder = _decoder;
            _player = null;
            _decoder = null;
            _sampleRate = 0;
            _channels = 0;
        }

        player?.Dispose();
        decoder?.Dispose();
    }

    public void Dispose()
    {
        Stop();
    }
}
