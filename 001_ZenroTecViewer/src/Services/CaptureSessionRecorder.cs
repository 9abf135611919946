/*
 * Records a capture session to a file: producer threads queue copies of video and PCM frames, each
 * stamped with time since Start, and a dedicated background thread drains them into a sink from an
 * injected factory, by default an MP4 sink. Start launches the worker, waits up to 8 seconds for
 * the sink to start, and turns a startup failure into an exception. Stop raises the stop flag,
 * waits up to 15 seconds for the worker to finish, then discards leftover frames. The _sync lock
 * guards the state and the counters that bound each queue. Write failures after startup are logged
 * and raised through Failed.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Viewer.Services;

internal sealed class CaptureSessionRecorder : IDisposable
{
    /// <summary>
    /// When this many video frames are waiting, further frames are dropped and counted in
    /// DroppedVideoFrames instead of blocking the caller.
    /// </summary>
    internal const int MaxQueuedVideoFrames = 3;
    /// <summary>
    /// Audio frames beyond this backlog are discarded without being counted.
    /// </summary>
    internal const int MaxQueuedAudioFrames = 8;

    private readonly ILogger _logger;
    private readonly Func<ICaptureSessionRecordingSink> _createSink;
    private readonly ConcurrentQueue<PendingVideoFrame> _videoFrames = new();
    private readonly ConcurrentQueue<PendingAudioFrame> _audioFrames = new();
    private readonly object _sync = new();
    /// <summary>
    /// Set on every enqueue and on stop requests; the worker also wakes every 250 ms without it.
    /// </summary>
    private readonly AutoResetEvent _workAvailable = new(false);
    /// <summary>
    /// Set by the worker once the sink has started, or from its finally block if startup failed, so
    /// the wait in Start ends in both cases.
    /// </summary>
    private readonly ManualResetEventSlim _started = new(false);
    /// <summary>
    /// Set after the worker has disposed the sink; Stop and a failed Start wait on it.
    /// </summary>
    private readonly ManualResetEventSlim _completed = new(false);

    private Thread? _worker;
    private volatile bool _stopRequested;
    private volatile bool _isRecording;
    private bool _includeAudio;
    private long _startedAtTicks;
    private string? _outputPath;
    private Exception? _writeFailure;
    private Exception? _finalizeFailure;
    /// <summary>
    /// Queue lengths kept under _sync: incremented on enqueue, decremented in Drain, and reset by
    /// Start and ClearQueues.
    /// </summary>
    private int _queuedVideo;
    private int _queuedAudio;
    private int _droppedVideoFrames;

    public CaptureSessionRecorder(ILogger logger)
        : this(logger, static () => new MfMp4CaptureSessionRecordingSink())
    {
    }

    internal CaptureSessionRecorder(ILogger logger, Func<ICaptureSessionRecordingSink> createSink)
    {
        _logger = logger;
        _createSink = createSink;
    }

    /// <summary>
    /// Raised on the worker thread, only for failures after the sink started; exceptions from
    /// handlers are logged and swallowed.
    /// </summary>
    public event Action<Exception>? Failed;

    public bool IsRecording
    {
        get { lock (_sync) return _isRecording; }
    }

    public string? OutputPath
    {
        get { lock (_sync) return _outputPath; }
    }

    public int DroppedVideoFrames => Volatile.Read(ref _droppedVideoFrames);

    public void Start(
        string outputPath,
        int width,
        int height,
        bool includeAudio,
        int audioSampleRate,
        int audioChannels)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        // A size below 2x2 means no screen image has arrived yet, so recording is refused.
        if (width < 2 || height < 2)
        {
            throw new InvalidOperationException("Дождитесь изображения экрана, затем включите запись.");
        }

        var request = new CaptureSessionRecordingRequest(
            outputPath,
            width,
            height,
            includeAudio,
            audioSampleRate,
            audioChannels);
        lock (_sync)
        {
            // _worker stays set until Stop clears it, so after a worker ends on its own, a new
            // Start still throws until Stop is called.
            if (_worker is not null || _isRecording)
            {
                throw new InvalidOperationException("Запись уже идёт.");
            }

            _outputPath = outputPath;
            _includeAudio = includeAudio;
            // Timestamps of all queued frames are measured from this point.
            _startedAtTicks = StopwatchTicks();
            _writeFailure = null;
            _finalizeFailure = null;
            _stopRequested = false;
            _isRecording = true;
            Volatile.Write(ref _droppedVideoFrames, 0);
            _queuedVideo = 0;
            _queuedAudio = 0;
            _started.Reset();
            _completed.Reset();
            _worker = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "ZenroTec.CaptureSessionRecorder"
            };
            _worker.Start(request);
        }

        // On timeout the worker is told to stop, but _isRecording and _worker are left for the
        // worker and a later Stop to clear.
        if (!_started.Wait(TimeSpan.FromSeconds(8)))
        {
            RequestStop();
            throw new InvalidOperationException("Не удалось запустить запись сессии.");
        }

        Exception? startupFailure;
        lock (_sync)
        {
            // Before the sink starts, only creation or Start can fail, and the worker stores that
            // in _writeFailure.
            startupFailure = _writeFailure ?? _finalizeFailure;
        }

        if (startupFailure is not null)
        {
            // Waits for the worker to dispose the sink before clearing state.
            _completed.Wait(TimeSpan.FromSeconds(8));
            lock (_sync)
            {
                _isRecording = false;
                _worker = null;
            }

            throw new InvalidOperationException("Не удалось начать запись сессии.", startupFailure);
        }
    }

    public void SubmitVideoFrame(byte[] bgra, int width, int height)
    {
        // Empty buffers and non-positive sizes are ignored without error.
        if (bgra.Length == 0 || width <= 0 || height <= 0)
        {
            return;
        }

        lock (_sync)
        {
            if (!_isRecording)
            {
                return;
            }

            if (_queuedVideo >= MaxQueuedVideoFrames)
            {
                _droppedVideoFrames++;
                return;
            }

            // The caller's array is queued by reference, not copied, so the caller must leave it
            // unchanged until the worker has written it.
            _videoFrames.Enqueue(new PendingVideoFrame(bgra, width, height, Elapsed()));
            _queuedVideo++;
        }

        _workAvailable.Set();
    }

    /// <summary>
    /// Returns true only if a frame was queued. The callback fills a pooled buffer using a stride
    /// of width*4 bytes; 1920x1080, for example, needs 8,294,400 bytes.
    /// </summary>
    public bool TrySubmitComposedFrame(
        int width,
        int height,
        Action<byte[], int> compose)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // checked makes an overflowing size throw instead of yielding a buffer that is too small.
        int required = checked(width * height * 4);
        byte[] temporary = ArrayPool<byte>.Shared.Rent(required);
        bool queued = false;
        try
        {
            // Composition runs outside the lock so it never holds up other submitters; its result
            // is thrown away if recording has stopped or the queue is full.
            compose(temporary, width * 4);
            lock (_sync)
            {
                if (!_isRecording)
                {
                    return false;
                }

                if (_queuedVideo >= MaxQueuedVideoFrames)
                {
                    _droppedVideoFrames++;
                    return false;
                }

                // The rented array may be larger than required and goes back to the pool, so an
                // exact-size copy is queued.
                var owned = new byte[required];
                Buffer.BlockCopy(temporary, 0, owned, 0, required);
                _videoFrames.Enqueue(new PendingVideoFrame(owned, width, height, Elapsed()));
                _queuedVideo++;
                queued = true;
            }
        }
        finally
        {
            // Runs on every exit, including the returns inside the lock and an exception from
            // compose.
            ArrayPool<byte>.Shared.Return(temporary);
        }

        if (queued)
        {
            _workAvailable.Set();
        }

        return queued;
    }

    public void SubmitPcm(ReadOnlySpan<short> pcm)
    {
        if (pcm.IsEmpty)
        {
            return;
        }

        lock (_sync)
        {
            if (!_isRecording || !_includeAudio)
            {
                return;
            }

            if (_queuedAudio >= MaxQueuedAudioFrames)
            {
                return;
            }

            // A span cannot be kept after the call, so the samples are copied as bytes; 960
            // samples become 1,920 bytes.
            byte[] copy = new byte[pcm.Length * sizeof(short)];
            System.Runtime.InteropServices.MemoryMarshal.AsBytes(pcm).CopyTo(copy);
            _audioFrames.Enqueue(new PendingAudioFrame(copy, Elapsed()));
            _queuedAudio++;
        }

        _workAvailable.Set();
    }

    /// <summary>
    /// Returns the output path, or null if nothing is recording. Only a finalize failure is
    /// rethrown, after state has been cleared; a write failure was already raised through Failed.
    /// </summary>
    public string? Stop()
    {
        string? path;
        Exception? failure;
        lock (_sync)
        {
            path = _outputPath;
            // Null is returned only when both flags show idle, so a worker that ended on its own
            // is still cleaned up here.
            if (!_isRecording && _worker is null)
            {
                return null;
            }
        }

        RequestStop();
        // After 15 seconds state is cleared whether or not the worker has finished.
        _completed.Wait(TimeSpan.FromSeconds(15));
        lock (_sync)
        {
            failure = _finalizeFailure;
            _isRecording = false;
            _worker = null;
            _outputPath = null;
        }
        // Discards frames the worker never wrote and resets the counters.
        ClearQueues();
        if (failure is not null)
        {
            throw new InvalidOperationException("Не удалось сохранить запись сессии.", failure);
        }

        return path;
    }

    public void Dispose()
    {
        try
        {
            Stop();
        }
        catch
        {
            // Disposal must not throw during shutdown.
        }

        // Runs after Stop's wait, whose exceptions are swallowed above.
        _workAvailable.Dispose();
        _started.Dispose();
        _completed.Dispose();
    }

    private void RequestStop()
    {
        // The volatile flag is set before the signal, so a woken worker sees it.
        _stopRequested = true;
        _workAvailable.Set();
    }

    /// <summary>
    /// Order matters: the sink starts, _started is set, queued frames are drained until stop, then
    /// one final Drain writes frames queued just before the stop, and Complete finalizes the file.
    /// On failure the sink is still completed if it had started, to finalize what was written.
    /// </summary>
    private void WorkerLoop(object? state)
    {
        var request = (CaptureSessionRecordingRequest)state!;
        ICaptureSessionRecordingSink? sink = null;
        bool started = false;
        try
        {
            sink = _createSink();
            sink.Start(request);
            started = true;
            _started.Set();
            while (!_stopRequested)
            {
                _workAvailable.WaitOne(250);
                Drain(sink);
            }
            Drain(sink);
            sink.Complete();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture recording worker failed");
            lock (_sync)
            {
                _writeFailure = ex;
            }

            // Failures before the sink started reach the caller through Start's exception, not
            // Failed.
            if (started)
            {
                NotifyFailed(ex);
            }

            if (sink is not null && started)
            {
                try { sink.Complete(); }
                catch (Exception finalizeFailure)
                {
                    // Stored so that Stop rethrows it.
                    lock (_sync) { _finalizeFailure = finalizeFailure; }
                }
            }
        }
        finally
        {
            try
            {
                sink?.Dispose();
            }
            catch
            {
            }
            lock (_sync)
            {
                // With _isRecording cleared, later submissions do nothing.
                _isRecording = false;
            }
            if (!started)
            {
                // Releases a Start that is still waiting when startup failed.
                _started.Set();
            }

            _completed.Set();
        }
    }

    /// <summary>
    /// Drains all queued video before audio. Each counter is decremented before the write so
    /// producers can queue again meanwhile; Math.Max keeps it at zero or above if ClearQueues reset
    /// it while the worker was still draining.
    /// </summary>
    private void Drain(ICaptureSessionRecordingSink sink)
    {
        while (_videoFrames.TryDequeue(out PendingVideoFrame video))
        {
            lock (_sync)
            {
                _queuedVideo = Math.Max(0, _queuedVideo - 1);
            }

            sink.WriteVideo(video.Bgra, video.Width, video.Height, video.Timestamp);
        }

        while (_audioFrames.TryDequeue(out PendingAudioFrame audio))
        {
            lock (_sync)
            {
                _queuedAudio = Math.Max(0, _queuedAudio - 1);
            }

            sink.WriteAudio(audio.Pcm, audio.Timestamp);
        }
    }

    private void ClearQueues()
    {
        while (_videoFrames.TryDequeue(out _)) { }
        while (_audioFrames.TryDequeue(out _)) { }
        lock (_sync)
        {
            _queuedVideo = 0;
            _queuedAudio = 0;
        }
    }

    private void NotifyFailed(Exception ex)
    {
        try
        {
            Failed?.Invoke(ex);
        }
        catch (Exception callbackFailure)
        {
            _logger.LogDebug(callbackFailure, "Capture recording Failed callback threw");
        }
    }

    private TimeSpan Elapsed()
    {
        // Clamped so the timestamp is never negative.
        return TimeSpan.FromTicks(Math.Max(0, StopwatchTicks() - Volatile.Read(ref _startedAtTicks)));
    }

    private static long StopwatchTicks()
    {
        // Converts stopwatch ticks to 100 ns TimeSpan ticks through a double: at a frequency of
        // 3,000,000, a reading of 3,000,000 becomes 10,000,000, one second.
        return (long)(Stopwatch.GetTimestamp() * (10_000_000.0 / Stopwatch.Frequency));
    }

    private readonly record struct PendingVideoFrame(byte[] Bgra, int Width, int Height, TimeSpan Timestamp);

    private readonly record struct PendingAudioFrame(byte[] Pcm, TimeSpan Timestamp);
}

internal static class CaptureSessionRecordingNames
{
    public static string BuildFileName(string hostName, DateTime timestamp, string extension = "mp4")
    {
        string safeHost = SanitizeFilePart(hostName);
        // A blank extension gives "mp4", and ".mkv" becomes "mkv".
        string normalizedExtension = string.IsNullOrWhiteSpace(extension) ? "mp4" : extension.Trim().TrimStart('.');
        // Produces names like "ZenroTec-pc 01-yyyyMMdd-HHmmss.mp4" for the host "pc:01".
        return $"ZenroTec-{safeHost}-{timestamp:yyyyMMdd-HHmmss}.{normalizedExtension}";
    }

    public static string FormatElapsed(TimeSpan elapsed)
    {
        // Fractions are truncated and negative values become zero.
        int totalSeconds = Math.Max(0, (int)elapsed.TotalSeconds);
        int minutes = totalSeconds / 60;
        int seconds = totalSeconds % 60;
        if (minutes < 60)
        {
            // Under an hour gives minutes and seconds: 75 s becomes "01:15"; 3,725 s becomes
            // "01:02:05" below.
            return $"{minutes:00}:{seconds:00}";
        }

        int hours = minutes / 60;
        minutes %= 60;
        return $"{hours:00}:{minutes:00}:{seconds:00}";
    }

    /// <summary>
    /// Each run of whitespace or disallowed characters becomes one space, and leading or trailing
    /// runs vanish: " pc:01 " becomes "pc 01", while "::" or null give "host".
    /// </summary>
    private static string SanitizeFilePart(string? value)
    {
        string source = (value ?? "").Trim();
        if (source.Length == 0)
        {
            return "host";
        }

        var result = new System.Text.StringBuilder(source.Length);
        bool separatorPending = false;
        foreach (char c in source)
        {
            bool invalid = c is '<' or '>' or ':' or '"' or '/' or '\\' or '|' or '?' or '*' || c < ' ';
            if (invalid || char.IsWhiteSpace(c))
            {
                // Only set after kept text, so leading runs add no space, and a trailing run is
                // never written.
                separatorPending = result.Length > 0;
                continue;
            }

            if (separatorPending)
            {
                result.Append(' ');
                separatorPending = false;
            }

            result.Append(c);
        }

        return result.Length == 0 ? "host" : result.ToString();
    }
}
