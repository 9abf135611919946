/*
 * Captures what the default render device plays through WASAPI loopback, on its own MTA background
 * thread. Each captured chunk is converted to stereo int16 at the target rate and collected in a
 * pending list, then cut into fixed-size frames that are passed to the callback on the capture
 * thread. Start blocks until the thread has started the client, and it rethrows an early error or
 * times out after 3 s. Dispose cancels the token that wakes the loop and waits up to 1.5 s for the
 * thread to end.
 */
using System.Threading;

namespace ZenroTec.Agent.Capture.Audio;

/// <summary>
/// WASAPI 默认输出设备 Loopback 捕获。专用 MTA 线程，事件驱动。
/// 输出：<c>targetSampleRate</c> Hz 的 stereo 交织 int16 PCM（float 混音格式同步转换；
/// 设备采样率与目标不同时线性重采样）。
/// </summary>
internal sealed class WasapiLoopbackCapture : IDisposable
{
    private readonly int _targetSampleRate;
    private readonly int _targetChannels;
    private readonly int _frameSizeSamples;
    private readonly Action<short[]> _onFrame;
    private Thread? _thread;
    private readonly CancellationTokenSource _cts = new();

    public WasapiLoopbackCapture(int targetSampleRate, int targetChannels, int frameSizeSamples, Action<short[]> onFrame)
    {
        _targetSampleRate = targetSampleRate;
        _targetChannels = targetChannels;
        _frameSizeSamples = frameSizeSamples;
        _onFrame = onFrame;
    }

    public void Start()
    {
        // Calling Start while the thread is alive does nothing, so the running capture keeps its
        // pending samples and resample state.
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
                // Setting the event here lets Start rethrow at once instead of waiting out the
                // timeout.
                try { started.Set(); } catch { }
            }
        })
        {
            IsBackground = true,
            Name = "ZenroTecWasapiLoopback"
        };
        // The apartment must be set before the thread starts, or the runtime throws.
        _thread.SetApartmentState(ApartmentState.MTA);
        _thread.Start();
        if (!started.Wait(TimeSpan.FromSeconds(3)))
        {
            throw new TimeoutException("WASAPI loopback did not start.");
        }

        if (startError is not null)
        {
            throw startError;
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
            // The join is bounded, so the token source below is disposed even if the thread has
            // not ended.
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
        using var mix = client.GetMixFormat();
        // The device's own mix format is used for loopback, and mix.Info later tells the converter
        // how to read every chunk.
        client.InitializeLoopback(mix.Pointer);
        using var capture = client.GetCaptureClient();
        using var evt = new EventWaitHandle(false, EventResetMode.AutoReset);
        client.SetEventHandle(evt.SafeWaitHandle.DangerousGetHandle());

        var frameSamples = _frameSizeSamples * _targetChannels;
        // Holds converted samples that do not yet fill a frame; with 960 samples and 2 channels, a
        // frame is 1920 shorts.
        var pending = new List<short>(frameSamples * 2);
        // One state lives for the whole session, so resampling runs on across chunk boundaries.
        var resample = new AudioPcmConvert.ResampleState();

        client.Start();
        started.Set();
        var handles = new WaitHandle[] { evt, _cts.Token.WaitHandle };

        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // The 50 ms timeout makes the loop poll even when no event arrives; the token's
                // handle wakes it on cancellation.
                WaitHandle.WaitAny(handles, 50);
                if (_cts.IsCancellationRequested)
                {
                    break;
                }

                while (capture.TryReadRaw(mix.Info, out var bytes))
                {
                    var stereo = AudioPcmConvert.ToStereo48kS16(bytes.AsSpan(), mix.Info, _targetSampleRate, ref resample);
                    pending.AddRange(stereo);
                    while (pending.Count >= frameSamples)
                    {
                        // Each callback gets its own array. For example, 2500 pending shorts give
                        // one 1920-short frame and leave 580 for the next chunk.
                        var frame = pending.GetRange(0, frameSamples).ToArray();
                        pending.RemoveRange(0, frameSamples);
                        _onFrame(frame);
                    }
                }
            }
        }
        finally
        {
            try
            {
                // Stop runs on every exit and its errors are ignored, so the using-declared COM
                // objects are still released.
                client.Stop();
            }
            catch
            {
            }
        }
    }
}
