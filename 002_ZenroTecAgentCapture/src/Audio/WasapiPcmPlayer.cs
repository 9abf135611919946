/*
 * Plays PCM frames that other threads submit, through the default render device on a dedicated MTA
 * thread. Submit and Reset share a queue guarded by _sync. The render loop is woken by the device
 * event, a 50 ms timeout or cancellation, and fills the free part of the device buffer from that
 * queue. Playback first waits until three frames have been queued, pads any shortfall with
 * silence, and carries a frame's unused tail into the next cycle. Start and Dispose use the same
 * startup and shutdown handshake as the loopback capture.
 */
using System.Threading;

namespace ZenroTec.Agent.Capture.Audio;

/// <summary>
/// WASAPI 简单输出（默认渲染设备）。把解码后的 PCM 喂给 IAudioRenderClient。
/// 专用 MTA 线程 + 事件驱动。
/// </summary>
internal sealed class WasapiPcmPlayer : IDisposable
{
    private readonly int _sampleRate;
    private readonly int _channels;
    private Thread? _thread;
    private readonly object _sync = new();
    /// <summary>
    /// Submit stores the caller's array without copying it, so that array must not be changed after
    /// submission.
    /// </summary>
    private readonly Queue<short[]> _queue = [];
    private readonly CancellationTokenSource _cts = new();

    public WasapiPcmPlayer(int sampleRate, int channels)
    {
        _sampleRate = sampleRate;
        _channels = channels;
    }

    public void Start()
    {
        if (_thread is { IsAlive: true })
        {
            return;
        }

        var started = new ManualResetEventSlim(false);
        Exception? startError = null;
        _thread = new Thread(() =>
        {
            try
            {
                Run(started);
            }
            catch (Exception ex)
            {
                startError ??= ex;
                try { started.Set(); } catch { }
            }
        })
        {
            IsBackground = true,
            Name = "ZenroTecWasapiPlayback"
        };
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        if (!started.Wait(TimeSpan.FromSeconds(3)))
        {
            throw new TimeoutException("WASAPI playback did not start.");
        }

        if (startError is not null)
        {
            throw startError;
        }
    }

    public void Submit(short[] frame)
    {
        lock (_sync)
        {
            if (_queue.Count > 25)
            {
                // The check runs before the enqueue, so the queue holds at most 26 frames.
                _queue.Dequeue(); // 丢最旧帧，吸收抖动
            }

            _queue.Enqueue(frame);
        }
    }

    /// <summary>清空缓冲。</summary>
    public void Reset()
    {
        lock (_sync)
        {
            // Only the queue is cleared; the render thread's primed flag and any leftover tail
            // survive, so playback does not wait again for three frames.
            _queue.Clear();
        }
    }

    public void Dispose()
    {
        try
        {
            _cts.Cancel();
        }
        catch
        {
        }

        var t = _thread;
        if (t is not null && t.IsAlive)
        {
            // The join is bounded, so the token source is disposed even if the render thread is
            // still running.
            _thread!.Join(1500);
        }

        try
        {
            _cts.Dispose();
        }
        catch
        {
        }
    }

    private void Run(ManualResetEventSlim started)
    {
        WasapiNative.EnsureCom();
        using var device = WasapiNative.GetDefaultRenderDevice();
        using var client = device.ActivateAudioClient();
        // Queued frames are copied raw into the device buffer, so they must already match this
        // rate and channel count.
        var fmt = WasapiNative.CreatePcmFormat(_sampleRate, _channels);
        client.InitializeRender(fmt);
        using var render = client.GetRenderClient();
        using var evt = new EventWaitHandle(false, EventResetMode.AutoReset);
        client.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle());

        var bufferFrames = client.GetBufferSize();
        client.Start();
        started.Set();
        var handles = new WaitHandle[] { evt, _cts.Token.WaitHandle };
        // Silence covers the whole device buffer, so any gap in one cycle can be padded from it.
        var silence = new short[Math.Max(1, (int)bufferFrames * _channels)];
        var primed = false;
        short[]? leftover = null;

        try
        {
            while (!_cts.IsCancellationRequested)
            {
                WaitHandle.WaitAny(handles, 50);
                if (_cts.IsCancellationRequested)
                {
                    break;
                }

                var padding = client.GetCurrentPadding();
                // Padding is frames still waiting in the device; with a 960-frame buffer and 480
                // pending, 480 frames are free, which is 960 shorts for stereo.
                var available = (int)bufferFrames - padding;
                if (available <= 0)
                {
                    continue;
                }

                var needed = available * _channels;
                var buffer = new short[needed];
                var written = 0;
                while (written < needed)
                {
                    short[]? f = leftover;
                    leftover = null;
                    lock (_sync)
                    {
                        if (!primed && _queue.Count >= 3)
                        {
                            // Priming happens once and is never undone, so until three frames have
                            // queued every cycle writes silence.
                            primed = true;
                        }

                        // A leftover tail is used before the queue so samples stay in order.
                        if (f is null && primed && _queue.Count > 0)
                        {
                            f = _queue.Dequeue();
                        }
                    }

                    if (f is null)
                    {
                        // Once the queue runs dry, the rest of this cycle is silence even if a
                        // frame arrives meanwhile.
                        silence.AsSpan(0, needed - written).CopyTo(buffer.AsSpan(written));
                        break;
                    }

                    // When a frame is longer than the remaining space, its tail is kept
                    // for the next cycle.
                    var n = Math.Min(f.Length, needed - written);
                    f.AsSpan(0, n).CopyTo(buffer.AsSpan(written));
                    written += n;
                    if (n < f.Length)
                    {
                        // For example, a 1920-short frame with 600 shorts of space left keeps its
                        // last 1320 for the next cycle.
                        leftover = f[n..];
                    }
                }

                // Exactly the free frame count is written, and the buffer is always full because
                // shortfalls were padded.
                render.Write(buffer, available, fmt);
            }
        }
        finally
        {
            try
            {
                // Stop runs on every exit and its errors are ignored, so the render client and
                // device are still disposed.
                client.Stop();
            }
            catch
            {
            }
        }
    }
}
