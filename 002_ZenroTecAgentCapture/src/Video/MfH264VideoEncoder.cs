/*
 * Encodes captured frames to H.264 through a Media Foundation hardware transform, taking NV12
 * memory frames or D3D11 textures and returning AVCC access units. Configure, SetDevice and
 * UseBitmapInput build the transform through RecreateLocked, which enumerates and activates an
 * encoder, reads its attributes, may attach a DXGI device manager, negotiates the output type and
 * then the input type, starts streaming and applies codec properties. EncodeFrame and
 * TryEncodeD3DTexture turn each frame into a sample and pass it to EncodeSample, which either
 * calls ProcessInput directly or polls the transform's events. Finished outputs wait in _ready and
 * take their timestamps from the FIFO _submitted queue. Every public entry point locks _sync, and
 * a failure clears _healthy so that later frames return null until the next Configure builds a new
 * transform.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZenroTec.AuditLog;
using ZenroTec.Agent.Capture.Screen.Wgc;
using ZenroTec.Protocol.Capture;
using Vortice.Direct3D11;

using Vortice.DXGI;

namespace ZenroTec.Agent.Capture.Video;

/// <summary>
/// A hardware H.264 encoder built on a Media Foundation hardware transform. Frames are handed over either
/// as D3D11 textures or as NV12 memory buffers and come back as AVCC access units.
/// </summary>
/// <remarks>
/// <para>
/// Input is NV12 memory, or, when the transform is D3D11-aware and accepts an RGB input type, BGRA D3D11
/// textures of the stream size. Textures of another size are scaled on the GPU into a pool of stream-sized
/// surfaces; when that is not possible they are read back on the CPU and encoded as NV12 memory input,
/// for which the transform is recreated. The encoder properties are constant bitrate at the negotiated
/// bitrate, an IDR every GOP, no B-frames and, when requested, low latency.
/// </para>
/// <para>
/// An asynchronous transform is driven by polling its event generator without waiting until a deadline,
/// handling METransformNeedInput and METransformHaveOutput events from inside each frame call. Outputs
/// are paired with their input's timestamp in submission order.
/// </para>
/// </remarks>
internal sealed class MfH264VideoEncoder : IVideoEncoder, IDisposable
{
    /// <summary>
    /// Polling budgets in milliseconds; MsToTicks turns them into Stopwatch ticks before they are
    /// compared with Stopwatch.GetTimestamp values.
    /// </summary>
    private const int InputWaitMs = 20;
    /// <summary>
    /// Bounds the wait for a METransformNeedInput event when none is pending, and also the wait for
    /// a pooled scaled surface to come back before its frame is skipped.
    /// </summary>
    private const int BusyInputWaitMs = 50;
    /// <summary>
    /// Steady-state wait for output after an input. It is also the wait for input when output is
    /// already queued, since that output can be returned at once.
    /// </summary>
    private const int SteadyOutputWaitMs = 20;
    /// <summary>
    /// A gap longer than IdleGapMs between two submissions counts as a paused pipeline, and the
    /// frame after it waits up to IdleOutputWaitMs for its output.
    /// </summary>
    private const int IdleGapMs = 500;
    private const int IdleOutputWaitMs = 250;
    /// <summary>
    /// Upper bound for draining an asynchronous transform during teardown, so that releasing an
    /// encoder never blocks longer than this.
    /// </summary>
    private const int TeardownBudgetMs = 50;
    /// <summary>
    /// During the first SpinMs of a poll the thread spins; after that it sleeps one millisecond per
    /// empty poll.
    /// </summary>
    private const int SpinMs = 2;
    /// <summary>
    /// Failing ProcessInput or ProcessOutput calls in a row that make the encoder fail; any
    /// successful input or output resets the count to zero.
    /// </summary>
    private const int MaxConsecutiveFailures = 3;
    /// <summary>
    /// Consecutive asynchronous calls in which the transform asked for no input at all; reaching
    /// this count fails the encoder.
    /// </summary>
    private const int MaxBusyCalls = 30;
    /// <summary>
    /// Caller-allocated output buffers are multiplied by four after a failing ProcessOutput only
    /// while they are below this 16 MiB cap.
    /// </summary>
    private const uint MaxCallerOutputBuffer = 16 * 1024 * 1024;

    /// <summary>
    /// Guards all transform and queue state. Methods whose names end in Locked expect the caller to
    /// hold it. Monitor locks are reentrant, so TryEncodeD3DTexture can call Configure, EncodeFrame
    /// and UseBitmapInput while already inside the lock.
    /// </summary>
    private readonly object _sync = new object();
    /// <summary>
    /// Access units pulled from the transform wait here. Each encode call returns at most one,
    /// oldest first, so any surplus is handed out by later calls.
    /// </summary>
    private readonly Queue<H264EncodedAccessUnit> _ready = new Queue<H264EncodedAccessUnit>();
    /// <summary>
    /// Timestamps of submitted inputs in submission order. ToAccessUnit dequeues one per output,
    /// which is how outputs are paired with their inputs.
    /// </summary>
    private readonly Queue<SubmittedInput> _submitted = new Queue<SubmittedInput>();

    // Initial output sample size; grown when a transform's stream info asks for more.
    private uint _outputSampleBytes = 1024 * 1024;
    /// <summary>
    /// Replaced by the friendly name of the activated transform. It is used in log lines and
    /// failure texts.
    /// </summary>
    private string _encoderName = "hardware MFT";

    /// <summary>
    /// The texture and pooled surface of the frame being encoded. NoteSubmitted copies them into
    /// the SubmittedInput record and clears them, and the encode paths clear them in finally
    /// blocks, so a frame that is never submitted does not leak into the next record.
    /// </summary>
    private Vortice.Direct3D11.ID3D11Texture2D? _pendingTexture;
    private EncoderSurfacePool.Surface? _pendingPooled;
    /// <summary>
    /// Not reset by RecreateLocked, so the backlog warning is logged once per encoder instance.
    /// </summary>
    private bool _backlogReported;

    // Outputs are paired with their input's timestamp by arrival order; a transform that has fallen
    // this many inputs behind has lost track, and the queue is trimmed.
    private const int MaxSubmittedBacklog = 64;

    /// <summary>
    /// The active transform. _activatedPointer is an extra IUnknown reference to it, and _activate
    /// is the activation object kept for ShutdownObject at teardown. _events is set only for
    /// asynchronous transforms and is the transform itself seen as an event generator.
    /// </summary>
    private IMFTransform? _transform;
    private nint _activatedPointer;
    private IMFActivate? _activate;
    private IMFMediaEventGenerator? _events;
    /// <summary>
    /// Non-zero only after the transform accepted the DXGI device manager. Its reference is owned
    /// here and released by ReleaseTransformLocked.
    /// </summary>
    private nint _dxgiManagerPointer;
    private Vortice.Direct3D11.ID3D11Device? _device;

    /// <summary>
    /// The input subtype the transform accepted. NV12 means memory input; ARGB32 or RGB32 means D3D
    /// surface input.
    /// </summary>
    private Guid _inputSubtype;
    private uint _h264Profile;
    /// <summary>
    /// True when an RGB input type was accepted, meaning BGRA textures of the stream size can be
    /// passed straight to the transform.
    /// </summary>
    private bool _acceptsD3DSurfaces;
    private bool _isAsync;
    private bool _mfStarted;
    private bool _d3dAware;
    /// <summary>
    /// Set by UseBitmapInput and never cleared in this class. While it is set,
    /// ReadTransformAttributesLocked reports the transform as not D3D-aware, so every later
    /// transform negotiates NV12 memory input.
    /// </summary>
    private bool _bitmapInputOnly;
    private bool _shortFrameReported;
    /// <summary>
    /// When true the transform allocates its own output samples; otherwise TryPullOutputLocked
    /// creates a memory sample of _outputSampleBytes for each ProcessOutput call.
    /// </summary>
    private bool _providesOutputSamples;
    /// <summary>
    /// Whether ICodecAPI offers the force-keyframe property. RequestKeyframeLocked does nothing
    /// without it and relies on the clean-point flag alone.
    /// </summary>
    private bool _forceKeyframeSupported;

    /// <summary>
    /// Stream parameters as last passed to Configure or SetBitrateKbps. The media types and codec
    /// properties are built from these fields.
    /// </summary>
    private int _width;
    private int _height;
    private int _bitrateKbps;
    private int _targetFps;
    private int _gopFrames;
    private bool _lowLatency;

    /// <summary>
    /// Null until the first Configure. RecreateLocked is only reached from SetDevice and
    /// UseBitmapInput once it is set.
    /// </summary>
    private CaptureNegotiatedPayload? _negotiated;
    /// <summary>
    /// The last logged property summary, so that reapplying the same properties does not log again.
    /// </summary>
    private string? _appliedProperties;

    /// <summary>
    /// Both start true, so the first frame after creation or recreation is stamped as a clean point
    /// with a keyframe request.
    /// </summary>
    private bool _forceKeyframe = true;
    private bool _firstFrame = true;
    /// <summary>
    /// The decoder configuration built from the latest keyframe's SPS and PPS, together with the
    /// stream size it was built at. It is attached to every access unit.
    /// </summary>
    private byte[]? _avcC;
    private int _avcCWidth;
    private int _avcCHeight;

    /// <summary>
    /// The count of METransformNeedInput events not yet answered with ProcessInput. Each event adds
    /// one and each asynchronous submission takes one.
    /// </summary>
    private int _needInput;
    /// <summary>
    /// The timestamp used for an output when _submitted is empty, for example after FailLocked or a
    /// backlog trim emptied it.
    /// </summary>
    private ulong _lastSubmittedTimestamp;
    /// <summary>
    /// Stopwatch ticks of the latest and the previous submission. Their difference tells
    /// EncodeSample whether the pipeline was idle; zero means no earlier frame.
    /// </summary>
    private long _lastEncodeTick;
    private long _previousEncodeTick;
    private int _consecutiveFailures;
    private int _busyCalls;

    private int _healthy; // 0/1, published for cross-thread reads without taking _sync
    /// <summary>
    /// _unavailableReason explains why no transform could be created. _failureReason explains why a
    /// working transform was given up.
    /// </summary>
    private string? _unavailableReason;
    private string? _failureReason;

    // GPU scaling from the capture size to the stream size. A scaler that could not be created is
    // remembered with its reason and retried every ScalerRetryMs instead of on every frame.
    private D3D11GpuScaler? _scaler;
    /// <summary>
    /// _scalerUnavailableReason is about creating the scaler on this device and survives
    /// recreation. _scalingUnavailableReason is about the GPU path for the current stream and is
    /// cleared by RecreateLocked.
    /// </summary>
    private string? _scalerUnavailableReason;
    private EncoderSurfacePool? _scaledSurfaces;
    private string? _scalingUnavailableReason;
    /// <summary>
    /// Makes sure the first successful GPU scale of a stream is logged once.
    /// </summary>
    private bool _gpuScaleAnnounced;

    // Non-zero while scaled frames are waiting on surface availability, not on the scaler: since when the
    // encoder has held every surface of the pool without returning one, and how many frames were skipped for it.
    private long _busyStallSince;
    private int _busySkips;
    private const int BusyStallMs = 2000;
    private const int MaxBusySkips = 300;

    // Consecutive scaler refusals. ScaleRefusalStreak of them disable the GPU path, so a transient
    // refusal costs one frame, not the whole path.
    private int _scaleRefusals;
    private const int ScaleRefusalStreak = 3;

    // When the GPU scaler is retried after it has been declared unavailable.
    private long _scalerRetryAt;
    private const int ScalerRetryMs = 5000;

    // What the input diagnostics report. Published under _sync as one snapshot and read through the
    // volatile reference without taking the lock.
    private MfH264InputPath _inputPath;
    private int _inputWidth;
    private int _inputHeight;
    /// <summary>
    /// Counts successful scales. It rises together with _scaleCalls.
    /// </summary>
    private long _scaledFrames;

    private long _acceptedScaledFrames; //             frames the encoder took on a scaled surface
    private long _skippedBusy; //                        frames dropped because no surface was free
    private long _refusedScale; //                       scaler refusals, including the fatal ones
    private long _scaleCalls; //                         completed scaler calls, the ones the average is over
    /// <summary>
    /// The sum of the durations of completed scaler calls. Dividing it by _scaleCalls gives the
    /// average, so 300 ms over 100 calls is 3 ms.
    /// </summary>
    private double _totalScaleMs;
    /// <summary>
    /// Readback failures are counted, and only the first one of each stream is logged.
    /// </summary>
    private long _readbackFailures;
    private bool _readbackFailureAnnounced;
    /// <summary>
    /// An immutable snapshot that is replaced whole on each publish, so readers never see fields
    /// from two different moments.
    /// </summary>
    private MfH264InputStats? _inputStats;

    /// <summary>
    /// Stopwatch ticks per millisecond times ms. With a 10 MHz Stopwatch, 20 ms is 10_000 * 20 =
    /// 200_000 ticks.
    /// </summary>
    private static long MsToTicks(int ms) => ms * (Stopwatch.Frequency / 1000L);

    /// <summary>
    /// Zero means the default enumeration flags, hardware transforms sorted and filtered by
    /// MFTEnumEx; any other value replaces them as is.
    /// </summary>
    internal int EnumerationFlagsOverride { get; set; }

    /// <summary>Test seam: replaces D3D11GpuScaler.TryCreate. Returns a scaler or the reason there is none.</summary>
    internal Func<Vortice.Direct3D11.ID3D11Device, (D3D11GpuScaler? Scaler, string Reason)>? ScalerFactory { get; set; }

    /// <summary>Test seam: replaces the reference count a pooled surface's texture is measured with, so
    /// pool busy bookkeeping can be driven without a GPU.</summary>
    internal Func<Vortice.Direct3D11.ID3D11Texture2D, int>? ReferenceCountOverride { get; set; }

    /// <summary>May a GPU capture texture be copied back to system memory when it cannot be encoded as is?</summary>
    public bool AllowTextureReadback { get; set; } = true;

    /// <summary>
    /// Null until a keyframe yields SPS and PPS that TryBuildAvcC can turn into a configuration.
    /// </summary>
    public byte[]? AvcC => _avcC;
    /// <summary>
    /// True only while a device is set and UseBitmapInput has not switched to memory input. It does
    /// not tell whether the current transform actually takes surfaces.
    /// </summary>
    public bool SupportsD3DTextureInput => _device is not null && !_bitmapInputOnly;

    internal bool UsesD3DDeviceManager => _dxgiManagerPointer != IntPtr.Zero;

    internal bool TakesD3DSurfaces => _acceptsD3DSurfaces;
    /// <summary>
    /// Read without the lock. ReleaseTransformLocked, FailLocked and RecreateLocked write the flag
    /// with Volatile.Write.
    /// </summary>
    public bool IsRealHardwareEncoder => Volatile.Read(ref _healthy) == 1;
    public string EncoderName => _encoderName;
    public string? UnavailableReason => _unavailableReason;
    public string? FailureReason => _failureReason;

    /// <summary>The input diagnostics the most recent frame had.</summary>
    internal MfH264InputStats InputStats => Volatile.Read(ref _inputStats) ?? MfH264InputStats.Empty;

    /// <summary>
    /// Lets callers outside this class mark the encoder as failed. Like an internal failure, it
    /// drops queued output and scaled surfaces.
    /// </summary>
    internal void Fail(string reason)
    {
        lock (_sync)
        {
            FailLocked(reason);
        }
    }

    /// <summary>
    /// Switches the capture device. Because the DXGI manager and the scaler are tied to the old
    /// device, the transform is rebuilt when it exists and a stream is configured.
    /// </summary>
    public void SetDevice(Vortice.Direct3D11.ID3D11Device device)
    {
        lock (_sync)
        {
            // The same device object changes nothing, so the transform and the scaler are kept.
            if (ReferenceEquals(device, _device))
            {
                return;
            }

            _device = device;

            // A scaler and its failure reason belong to the previous device.
            ReleaseScalerLocked();
            _scalerUnavailableReason = null;
            // A retry time of zero lets TryEncodeScaledLocked try to create a scaler on the new
            // device at once.
            _scalerRetryAt = 0;

            // Without a transform or a negotiated stream there is nothing to rebuild; the next
            // Configure creates the transform with the new device.
            if (_transform is not null && _negotiated is not null)
            {
                RecreateLocked();
            }
        }
    }

    /// <summary>
    /// Applies a size and negotiated parameters. Changes that need a new media type rebuild the
    /// transform; bitrate and GOP changes are applied live through ICodecAPI where possible.
    /// </summary>
    public void Configure(int width, int height, CaptureNegotiatedPayload negotiated)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        lock (_sync)
        {
            // Zero or negative negotiated values fall back to 6000 kbps, 30 fps and a 30-frame
            // GOP.
            var bitrate = negotiated.MaxBitrateKbps > 0 ? negotiated.MaxBitrateKbps : 6_000;
            var fps = negotiated.TargetFps > 0 ? negotiated.TargetFps : 30;
            var gop = negotiated.GopFrames > 0 ? negotiated.GopFrames : 30;

            // Anything that alters the media types needs a new transform: size, frame rate, low
            // latency, no transform yet, or a failed one. A failed encoder is therefore rebuilt by
            // the next Configure even with unchanged parameters.
            var sizeChanged = _transform is null
                           || !IsRealHardwareEncoder
                           || width != _width
                           || height != _height
                           || fps != _targetFps
                           || negotiated.LowLatency != _lowLatency;
            var bitrateChanged = bitrate != _bitrateKbps;
            var gopChanged = gop != _gopFrames;

            // The fields are stored before RecreateLocked, because it builds the media types and
            // properties from them.
            _negotiated = negotiated;
            _width = width;
            _height = height;
            _bitrateKbps = bitrate;
            _targetFps = fps;
            _gopFrames = gop;
            _lowLatency = negotiated.LowLatency;

            if (sizeChanged)
            {
                RecreateLocked();
                return;
            }

            // Bitrate and GOP are reapplied live. Only a bitrate change that ICodecAPI did not
            // take forces a rebuild, since the output type carries the bitrate; a GOP-only change
            // is left as applied.
            if ((bitrateChanged || gopChanged) && !ApplyEncoderProperties() && bitrateChanged)
            {
                RecreateLocked();
            }
        }
    }

    /// <summary>
    /// Encodes one NV12 frame from memory. It returns the oldest finished access unit, which may
    /// belong to an earlier frame, or null when none is ready or the encoder is not usable.
    /// </summary>
    public H264EncodedAccessUnit? EncodeFrame(byte[] nv12, ulong timestampUs)
    {
        if (nv12 is null || nv12.Length == 0)
        {
            return null;
        }

        lock (_sync)
        {
            if (!IsRealHardwareEncoder)
            {
                return null;
            }

            // NV12 is a full-size luma plane plus a half-size interleaved chroma plane. At
            // 1920x1080 that is 1920 * 1080 * 3 / 2 = 3_110_400 bytes. Longer arrays pass and are
            // copied whole.
            var need = _width * _height * 3 / 2;
            if (nv12.Length < need)
            {
                // A short frame would make the encoder read past the end of the sample buffer.
                if (!_shortFrameReported)
                {
                    _shortFrameReported = true;
                    Log($"MfH264: {_encoderName}: a bitmap of {nv12.Length} bytes is smaller than the {_width}x{_height} NV12 frame ({need} bytes); such frames are dropped.", ZenroTecAuditLogLevel.Warning);
                }

                return null;
            }

            // NV12 frames need an NV12 input type. Sending them to a transform negotiated for RGB
            // surfaces fails the encoder instead of guessing.
            if (_inputSubtype != MfInterop.MFVideoFormat_NV12)
            {
                // An RGB input type cannot be fed NV12 memory frames.
                FailLocked("bitmap input arrived while the encoder was set up for D3D surface input");
                return null;
            }

            // After a readback frame TryEncodeD3DTexture publishes its own path again, so this
            // switch is seen only between calls.
            if (_inputPath != MfH264InputPath.MemoryNv12)
            {
                PublishInputPathLocked(MfH264InputPath.MemoryNv12, 0, 0);
            }

            // Memory frames carry no texture, and this also holds for frames read back from a
            // texture by TryEncodeD3DTexture.
            _pendingTexture = null;
            IMFSample? sample = null;
            try
            {
                // The sample holds its own reference to the memory buffer. The finally block
                // releases the sample whatever EncodeSample returns or throws.
                sample = CreateMemorySample(nv12, timestampUs);
                return EncodeSample(sample, timestampUs);
            }
            catch (Exception ex)
            {
                FailLocked("encoding threw " + FailureText(ex));
                return null;
            }
            finally
            {
                MfInterop.Release(sample);
            }
        }
    }

    // The exception type, its message and the first three frames of its stack.
    private static string FailureText(Exception ex)
    {
        // The result is formatted as "Type: message [Class.Method <- Class.Method <-
        // Class.Method]" for the innermost three frames. An exception without frames gives empty
        // brackets.
        var frames = new StackTrace(ex, false).GetFrames() ?? [];
        var names = frames.Take(3).Select(static f => f.GetMethod()?.DeclaringType?.Name + "." + f.GetMethod()?.Name);

        return $"{ex.GetType().Name}: {ex.Message} [{string.Join(" <- ", names)}]";
    }

    /// <summary>
    /// Encodes a D3D11 texture. Non-zero target dimensions give the stream size, and a size change
    /// reconfigures the stream. The texture is then passed directly, scaled on the GPU, or read
    /// back to NV12, in that order of preference.
    /// </summary>
    public H264EncodedAccessUnit? TryEncodeD3DTexture(
        Vortice.Direct3D11.ID3D11Texture2D texture,
        ulong timestampUs,
        int targetWidth = 0,
        int targetHeight = 0)
    {
        // Checked before taking the lock, so a frame that arrives before SetDevice is ignored.
        if (texture is null || _device is null)
        {
            return null;
        }

        lock (_sync)
        {
            if (!IsRealHardwareEncoder)
            {
                return null;
            }

            // Recorded so that NoteSubmitted can store the texture with this input; the finally
            // block clears it.
            _pendingTexture = texture;
            try
            {
                // Without explicit targets the stream follows the texture's own size.
                var scaledWidth = targetWidth > 0 ? (uint)targetWidth : texture.Description.Width;
                var scaledHeight = targetHeight > 0 ? (uint)targetHeight : texture.Description.Height;

                if ((int)scaledWidth != _width || (int)scaledHeight != _height)
                {
                    if (_negotiated is null)
                    {
                        return null;
                    }

                    // Configure runs with the lock already held. It may rebuild the transform,
                    // which leaves the encoder unusable when creation fails, hence the check that
                    // follows.
                    Configure((int)scaledWidth, (int)scaledHeight, _negotiated);
                    if (!IsRealHardwareEncoder)
                    {
                        return null;
                    }
                }

                var desc = texture.Description;
                var textureWidth = (int)desc.Width;
                var textureHeight = (int)desc.Height;
                // Only BGRA textures can be passed as surfaces or scaled. Other formats fall
                // through to readback.
                var formatAccepted = desc.Format == Vortice.DXGI.Format.B8G8R8A8_UNorm;
                var sizeMatches = textureWidth == _width && textureHeight == _height;

                // The cheapest path, where the capture texture itself becomes the sample's DXGI
                // buffer.
                if (_acceptsD3DSurfaces && sizeMatches && formatAccepted)
                {
                    PublishInputPathLocked(MfH264InputPath.DirectSurface, textureWidth, textureHeight);
                    return EncodeSurface(texture, timestampUs);
                }

                // Frames of another size are scaled on the GPU into a pool of stream-sized surfaces,
                // bypassing the readback path below.
                if (_acceptsD3DSurfaces && formatAccepted && _device is not null
                    && TryEncodeScaledLocked(texture, textureWidth, textureHeight, timestampUs, out var scaledResult))
                {
                    return scaledResult;
                }

                // When readback is forbidden, the exception carries one reason: the transform
                // takes memory input, the format is not BGRA, or the size differs and GPU scaling
                // failed. The exception is not caught by the handler below, so the caller sees it.
                if (!AllowTextureReadback)
                {
                    var formatReason = !_acceptsD3DSurfaces ? "it takes NV12 memory input, not capture textures"
                        : sizeMatches ? $"capture textures are {desc.Format}, which the encoder does not take as a surface"
                        : $"capture textures are {textureWidth}x{textureHeight} but the stream is {_width}x{_height}, "
                          + $"scaling on the GPU is unavailable ({_scalingUnavailableReason ?? "not attempted"}) and scaling on the CPU is not allowed";

                    throw new BitmapInputRequiredException($"the hardware encoder cannot take this frame as is: {formatReason}");
                }

                // The transform is restarted with memory input; later textures take the readback path directly.
                if (_acceptsD3DSurfaces)
                {
                    var scalingReason = _scalingUnavailableReason ?? "not attempted";

                    Log($"capture: capture textures of {textureWidth}x{textureHeight} are read back on the CPU from now on "
                        + $"and handed to '{_encoderName}' as NV12 memory input (scaling on the GPU is unavailable: {scalingReason}).", ZenroTecAuditLogLevel.Warning);
                    UseBitmapInput();

                    if (!IsRealHardwareEncoder)
                    {
                        return null;
                    }

                    // The restart cleared the reason; it is kept for the input diagnostics.
                    _scalingUnavailableReason = scalingReason;
                }

                // An empty result marks a failed readback, and reason explains it. The frame is
                // dropped and counted, and the encoder keeps running.
                var nv12 = D3D11TextureReader.ReadToNv12(_device, texture, _width, _height, out var reason);
                if (nv12.Length == 0)
                {
                    _readbackFailures++;
                    PublishInputStatsLocked();

                    if (!_readbackFailureAnnounced)
                    {
                        _readbackFailureAnnounced = true;
                        Log("capture: a capture texture could not be read back for the hardware encoder and its frame is dropped (" + reason + "); further such frames are counted in 'capture encoded stats'.", ZenroTecAuditLogLevel.Warning);
                    }

                    return null;
                }

                // EncodeFrame publishes MemoryNv12 at size 0x0 because its path differs, so the
                // readback path is published again afterwards to describe this frame correctly in
                // the diagnostics.
                PublishInputPathLocked(MfH264InputPath.TextureReadbackNv12, textureWidth, textureHeight);

                var accessUnit = EncodeFrame(nv12, timestampUs);

                PublishInputPathLocked(MfH264InputPath.TextureReadbackNv12, textureWidth, textureHeight);

                return accessUnit;
            }
            catch (Exception ex) when (ex is not BitmapInputRequiredException)
            {
                FailLocked("texture encoding threw " + FailureText(ex));
                return null;
            }
            finally
            {
                _pendingTexture = null;
                _pendingPooled = null;
            }
        }
    }

    /// <summary>
    /// Switches to NV12 memory input for good. The transform is rebuilt without D3D surface input
    /// and the GPU scaler is released.
    /// </summary>
    public void UseBitmapInput()
    {
        lock (_sync)
        {
            // Already on memory input: nothing to restart.
            if (_bitmapInputOnly)
            {
                return;
            }

            // Cleared before the rebuild, so ReadTransformAttributesLocked keeps _d3dAware false
            // and SetupMediaTypesLocked offers NV12 only.
            _bitmapInputOnly = true;
            _d3dAware = false;
            _acceptsD3DSurfaces = false;

            // The scaler only serves the surface path.
            ReleaseScalerLocked();

            // Without a negotiated stream the flags alone take effect when Configure first creates
            // the transform.
            if (_negotiated is not null)
            {
                RecreateLocked();
            }
        }
    }

    /// <summary>
    /// Takes effect on the next submitted frame, which StampInput marks as a clean point and, when
    /// supported, requests as a keyframe.
    /// </summary>
    public void ForceKeyframe()
    {
        lock (_sync)
        {
            _forceKeyframe = true;
        }
    }

    /// <summary>
    /// Zero, negative or unchanged values are ignored. A new bitrate is applied live, and the
    /// transform is rebuilt only if ICodecAPI rejects it.
    /// </summary>
    public void SetBitrateKbps(int bitrateKbps)
    {
        lock (_sync)
        {
            if (bitrateKbps <= 0 || bitrateKbps == _bitrateKbps)
            {
                return;
            }

            _bitrateKbps = bitrateKbps;
            // While the encoder is unusable the value is only stored, and the next creation puts
            // it into the output type.
            if (IsRealHardwareEncoder && !ApplyEncoderProperties())
            {
                RecreateLocked();
            }
        }
    }

    /// <summary>
    /// Releases the transform and the scaler. MFShutdown is called only when this instance's
    /// MFStartup succeeded, so each startup has one matching shutdown.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            ReleaseTransformLocked();
            ReleaseScalerLocked();

            if (!_mfStarted)
            {
                return;
            }

            MfInterop.MFShutdown();
            _mfStarted = false;
        }
    }

    /// <summary>
    /// Rebuilds the transform from the current stream fields and resets the per-stream state, so
    /// the new transform starts with a keyframe, empty failure counters and fresh GPU scaling
    /// decisions.
    /// </summary>
    private void RecreateLocked()
    {
        ReleaseTransformLocked();

        _forceKeyframe = true;
        _firstFrame = true;
        _consecutiveFailures = 0;
        _busyCalls = 0;
        _shortFrameReported = false;
        _previousEncodeTick = 0;
        _lastEncodeTick = 0;
        _failureReason = null;
        _scalingUnavailableReason = null;
        _gpuScaleAnnounced = false;
        _busySkips = 0;
        _busyStallSince = 0;
        _scaleRefusals = 0;
        _readbackFailureAnnounced = false;
        _pendingPooled = null;

        try
        {
            // Creation, media type negotiation and start of streaming run in order. Each sets
            // _unavailableReason on failure, and any failure releases what was built, leaving the
            // encoder unusable.
            if (!TryCreateTransformLocked() || !SetupMediaTypesLocked() || !StartStreamingLocked())
            {
                ReleaseTransformLocked();
                Log("capture: hardware H.264 encoder not used: " + _unavailableReason + ".", ZenroTecAuditLogLevel.Warning);
                return;
            }

            // The result is not checked here, because the output type already carries bitrate and
            // keyframe spacing, so an encoder without ICodecAPI still works.
            ApplyEncoderProperties();

            // The encoder counts as usable only after all steps succeeded, so frames arriving
            // earlier return null.
            Volatile.Write(ref _healthy, 1);
            _unavailableReason = null;

            Log($"capture video encoder selected: {_encoderName} "
                + $"(hardware MFT, {(_isAsync ? "asynchronous" : "synchronous")}, input={Describe(_inputSubtype)}"
                + $"{(_acceptsD3DSurfaces ? " from D3D surfaces" : " in memory")}, {_width}x{_height}, "
                + $"fps={_targetFps}, bitrate={_bitrateKbps}kbps, gop={_gopFrames}, lowLatency={_lowLatency})", ZenroTecAuditLogLevel.Information);
        }
        catch (Exception ex)
        {
            ReleaseTransformLocked();
            _unavailableReason = "unexpected error while creating the encoder: " + ex.GetType().Name + ": " + ex.Message;
            Log("capture: hardware H.264 encoder not used: " + _unavailableReason + ".", ZenroTecAuditLogLevel.Warning);
        }
    }

    /// <summary>
    /// Starts Media Foundation once per instance, enumerates hardware H.264 encoders that take
    /// NV12, and keeps the first one that activates. It then reads its attributes and, where
    /// possible, attaches the D3D device manager.
    /// </summary>
    private bool TryCreateTransformLocked()
    {
        // The pointer size is 8 only in a 64-bit process.
        if (nint.Size != 8)
        {
            // The interop declarations assume a 64-bit process.
            _unavailableReason = "the Media Foundation encoder requires a 64-bit process";
            return false;
        }

        // _mfStarted stays true across rebuilds, so MFStartup runs once until Dispose calls
        // MFShutdown.
        if (!_mfStarted)
        {
            var hr = MfInterop.MFStartup(0x00020070, 0); // MF_VERSION, MFSTARTUP_FULL
            if (hr < 0)
            {
                _unavailableReason = "MFStartup failed hr=" + MfInterop.Hex(hr);
                return false;
            }

            _mfStarted = true;
        }

        var flags = EnumerationFlagsOverride != 0
            ? EnumerationFlagsOverride
            : MfInterop.MFT_ENUM_FLAG_HARDWARE | MfInterop.MFT_ENUM_FLAG_SORTANDFILTER;
        // Asks for NV12-to-H.264 transforms in the video encoder category. The activation array is
        // released by the finally block below.
        var candidates = MfInterop.EnumerateTransforms(
            MfInterop.MFT_CATEGORY_VIDEO_ENCODER,
            MfInterop.MFVideoFormat_NV12,
            MfInterop.MFVideoFormat_H264,
            flags,
            out var enumerateHr,
            out _);

        try
        {
            if (enumerateHr < 0)
            {
                _unavailableReason = "MFTEnumEx failed hr=" + MfInterop.Hex(enumerateHr);
                return false;
            }

            if (candidates.Length == 0)
            {
                _unavailableReason = "MFTEnumEx found no hardware H.264 encoder that takes NV12 input "
                                   + "(the GPU has no encoder, its driver registers no Media Foundation encoder, "
                                   + "or hardware encoders are disabled by policy)";
                return false;
            }

            // The names are collected for the log line listing all candidates; the failures form
            // _unavailableReason when none activates.
            var names = new List<string>(candidates.Length);
            var failures = new List<string>(candidates.Length);
            for (var i = 0; i < candidates.Length; i++)
            {
                var candidate = candidates[i];
                var name = MfInterop.FriendlyName(candidate);
                names.Add(name);

                var iid = MfInterop.IID_IMFTransform;
                // The loop stops at the first success. Failing candidates are logged and skipped.
                var activateHr = candidate.ActivateObject(ref iid, out var unknown);
                if (activateHr < 0 || unknown == IntPtr.Zero)
                {
                    failures.Add($"{name} hr={MfInterop.Hex(activateHr)}");
                    Log($"MfH264: {name} could not be activated hr={MfInterop.Hex(activateHr)}.", ZenroTecAuditLogLevel.Warning);
                    continue;
                }

                try
                {
                    // The runtime callable wrapper takes its own reference, so the raw pointer
                    // from ActivateObject is released at once.
                    _transform = (IMFTransform)Marshal.GetObjectForIUnknown(unknown);
                }
                finally
                {
                    Marshal.Release(unknown);
                }

                // This extra IUnknown reference is released at teardown, and while it is non-zero
                // it also allows ShutdownObject to be called on the activation object.
                _activatedPointer = Marshal.GetIUnknownForObject(_transform);
                _activate = candidate;
                _encoderName = name;
                // The entry is cleared so that the finally loop, which releases every remaining
                // entry, leaves the activation kept in _activate alone.
                candidates[i] = null!;
                break;
            }

            if (_transform is null)
            {
                _unavailableReason = "none of the hardware encoders could be activated ("
                                   + string.Join(", ", failures) + ")";
                return false;
            }

            if (names.Count > 1)
            {
                // MFTEnumEx sorts the candidates; the first one that activates is used.
                Log($"MfH264: hardware H.264 encoders found: {string.Join("; ", names)}; using {_encoderName}.", ZenroTecAuditLogLevel.Information);
            }

            // The device manager is attached only when the transform is D3D11-aware and a device
            // is set. ConfigureD3DManagerLocked returns true even when it falls back to memory
            // input.
            return ReadTransformAttributesLocked() && (!_d3dAware || _device is null || ConfigureD3DManagerLocked());
        }
        finally
        {
            foreach (var candidate in candidates)
            {
                MfInterop.ReleaseActivate(candidate);
            }
        }
    }

    /// <summary>
    /// Reads the asynchronous and D3D11-aware flags. An asynchronous transform is unlocked and its
    /// event generator is kept for polling.
    /// </summary>
    private bool ReadTransformAttributesLocked()
    {
        IMFAttributes? attributes = null;
        try
        {
            var hr = _transform!.GetAttributes(out attributes);
            if (hr < 0 || attributes is null)
            {
                _unavailableReason = _encoderName + ": GetAttributes failed hr=" + MfInterop.Hex(hr);
                return false;
            }

            var asyncKey = MfInterop.MF_TRANSFORM_ASYNC;
            // A missing MF_TRANSFORM_ASYNC attribute makes GetUINT32 fail, which counts as
            // synchronous.
            _isAsync = attributes.GetUINT32(ref asyncKey, out var async) == 0 && async != 0;

            if (_isAsync)
            {
                // Asynchronous transforms must be unlocked before they accept any call.
                var unlockKey = MfInterop.MF_TRANSFORM_ASYNC_UNLOCK;
                hr = attributes.SetUINT32(ref unlockKey, 1);
                if (hr < 0)
                {
                    _unavailableReason = _encoderName + ": MF_TRANSFORM_ASYNC_UNLOCK failed hr=" + MfInterop.Hex(hr);
                    return false;
                }

                // The cast queries the transform's wrapper for IMFMediaEventGenerator; PumpLocked
                // and DrainLocked read events through it.
                _events = (IMFMediaEventGenerator)_transform;
            }

            // Whether surfaces are actually used is decided by the input type negotiated afterwards.
            var awareKey = MfInterop.MF_SA_D3D11_AWARE;
            // After UseBitmapInput the flag stays false even when the transform is D3D11-aware,
            // which keeps the surface input types out of negotiation.
            _d3dAware = !_bitmapInputOnly && attributes.GetUINT32(ref awareKey, out var aware) == 0 && aware != 0;
            return true;
        }
        finally
        {
            MfInterop.Release(attributes);
        }
    }

    /// <summary>
    /// Create an MF DXGI device manager, reset it to the capture device and hand it to the transform.
    /// Any refusal leaves the transform on memory input.
    /// </summary>
    private bool ConfigureD3DManagerLocked()
    {
        nint manager = IntPtr.Zero;
        nint devicePointer = IntPtr.Zero;
        IMFDXGIDeviceManager? deviceManager = null;
        try
        {
            // The reset token pairs this manager with the ResetDevice call below.
            var hr = MfInterop.MFCreateDXGIDeviceManager(out var resetToken, out manager);
            if (hr < 0 || manager == IntPtr.Zero)
            {
                Log("MfH264: MFCreateDXGIDeviceManager failed hr=" + MfInterop.Hex(hr) + "; encoding from memory.", ZenroTecAuditLogLevel.Warning);
                _d3dAware = false;
                return true;
            }

            deviceManager = (IMFDXGIDeviceManager)Marshal.GetObjectForIUnknown(manager);

            // The device's own native pointer is used with an added reference;
            // GetIUnknownForObject is the fallback. Either way the finally block releases exactly
            // one reference.
            devicePointer = _device!.NativePointer;
            if (devicePointer != IntPtr.Zero && Marshal.AddRef(devicePointer) <= 0)
            {
                devicePointer = IntPtr.Zero;
            }

            if (devicePointer == IntPtr.Zero)
            {
                devicePointer = Marshal.GetIUnknownForObject(_device);
            }

            // Binds the capture device to the manager. A refusal leaves _d3dAware false, so only
            // NV12 is offered as input.
            hr = deviceManager.ResetDevice(devicePointer, resetToken);
            if (hr < 0)
            {
                Log("MfH264: the device manager rejected the capture device hr=" + MfInterop.Hex(hr) + "; encoding from memory.", ZenroTecAuditLogLevel.Warning);
                _d3dAware = false;
                return true;
            }

            hr = _transform!.ProcessMessage(MfInterop.MFT_MESSAGE_SET_D3D_MANAGER, manager);
            if (hr < 0)
            {
                Log("MfH264: the encoder refused the D3D device manager hr=" + MfInterop.Hex(hr) + "; encoding from memory.", ZenroTecAuditLogLevel.Warning);
                _d3dAware = false;
                return true;
            }

            // Ownership of the manager's reference moves to the field. Zeroing the local keeps the
            // finally block from releasing it.
            _dxgiManagerPointer = manager;
            manager = IntPtr.Zero;
            return true;
        }
        finally
        {
            MfInterop.Release(deviceManager);

            if (devicePointer != IntPtr.Zero)
            {
                Marshal.Release(devicePointer);
            }

            if (manager != IntPtr.Zero)
            {
                Marshal.Release(manager);
            }
        }
    }

    /// <summary>
    /// Sets the output type first and then the first input type the transform accepts. Encoders
    /// commonly require an output type before they offer input types.
    /// </summary>
    private bool SetupMediaTypesLocked()
    {
        if (!SetOutputTypeLocked())
        {
            return false;
        }

        // With a device manager, RGB surface input is tried before NV12 memory input.
        var subtypes = _d3dAware && _device is not null
            ? new[] { MfInterop.MFVideoFormat_ARGB32, MfInterop.MFVideoFormat_RGB32, MfInterop.MFVideoFormat_NV12 }
            : new[] { MfInterop.MFVideoFormat_NV12 };
        var rejections = new List<string>(subtypes.Length);

        foreach (var subtype in subtypes)
        {
            var type = CreateVideoTypeLocked(subtype, false, 0);
            if (type is null)
            {
                rejections.Add(Describe(subtype) + ": MFCreateMediaType failed");
                // A type that cannot be created ends the attempts, since the following subtypes
                // would fail in the same way.
                break;
            }

            int hr;
            try
            {
                hr = SetTypeLocked(true, type);
            }
            finally
            {
                MfInterop.Release(type);
            }

            if (hr >= 0)
            {
                _inputSubtype = subtype;
                // Any accepted RGB subtype means frames arrive as D3D surfaces; NV12 means memory
                // frames.
                _acceptsD3DSurfaces = subtype != MfInterop.MFVideoFormat_NV12;
                return true;
            }

            rejections.Add(Describe(subtype) + " hr=" + MfInterop.Hex(hr));
        }

        _unavailableReason = _encoderName + " rejected every input type: " + string.Join("; ", rejections);
        return false;
    }

    /// <summary>
    /// Tries the requested H.264 profile and then the others, and as a last resort the type the
    /// transform offers with the stream's attributes filled in. It records the profile that was
    /// accepted.
    /// </summary>
    private bool SetOutputTypeLocked()
    {
        // H.264 profile_idc: 66 Baseline, 77 Main, 100 High.
        var requested = (_negotiated?.Profile ?? string.Empty).ToLowerInvariant() switch
        {
            "main" => 77u,
            "high" => 100u,
            _ => 66u,
        };
        var rejections = new List<string>();

        // Distinct keeps the first occurrence. "high" tries 100, 77, 66; the default tries 66, 77,
        // 100.
        foreach (var profile in new[] { requested, 77u, 100u, 66u }.Distinct())
        {
            var type = CreateVideoTypeLocked(MfInterop.MFVideoFormat_H264, true, profile);
            if (type is null)
            {
                break;
            }

            int hr;
            try
            {
                hr = SetTypeLocked(false, type);
            }
            finally
            {
                MfInterop.Release(type);
            }

            if (hr >= 0)
            {
                _h264Profile = profile;
                ReadOutputStreamInfoLocked();
                return true;
            }

            rejections.Add($"profile {profile} hr={MfInterop.Hex(hr)}");
        }

        // Otherwise the type the transform offers itself, with the stream's attributes filled in.
        var offered = FindMediaTypeLocked(false, MfInterop.MFVideoFormat_H264);
        if (offered is not null)
        {
            int hr;
            try
            {
                FillVideoAttributes(offered, true, 0);
                hr = SetTypeLocked(false, offered);

                // The offered type was filled with profile 0, so the profile is read from whatever
                // the transform put there, and _h264Profile is kept unchanged when it has none.
                var profileKey = MfInterop.MF_MT_MPEG2_PROFILE;
                if (hr >= 0 && offered.GetUINT32(ref profileKey, out var offeredProfile) >= 0)
                {
                    _h264Profile = offeredProfile;
                }
            }
            finally
            {
                MfInterop.Release(offered);
            }

            if (hr >= 0)
            {
                ReadOutputStreamInfoLocked();
                return true;
            }

            rejections.Add("offered type hr=" + MfInterop.Hex(hr));
        }

        _unavailableReason = _encoderName + " rejected the H.264 output type: " + string.Join("; ", rejections);
        return false;
    }

    /// <summary>
    /// Returns the first available type, input or output, on stream 0 that is video of the given
    /// subtype. The caller owns it, and every non-matching type is released.
    /// </summary>
    private IMFMediaType? FindMediaTypeLocked(bool isInput, Guid subtype)
    {
        var majorKey = MfInterop.MF_MT_MAJOR_TYPE;
        var subtypeKey = MfInterop.MF_MT_SUBTYPE;

        // At most 64 types are scanned. The first failing index ends the scan, since the transform
        // signals the end of its list that way.
        for (uint index = 0; index < 64; index++)
        {
            IMFMediaType? type;
            var hr = isInput
                ? _transform!.GetInputAvailableType(0, index, out type)
                : _transform!.GetOutputAvailableType(0, index, out type);
            if (hr < 0 || type is null)
            {
                MfInterop.Release(type);
                break;
            }

            if (type.GetGUID(ref majorKey, out var major) >= 0
                && major == MfInterop.MFMediaType_Video
                && type.GetGUID(ref subtypeKey, out var actual) >= 0
                && actual == subtype)
            {
                return type;
            }

            MfInterop.Release(type);
        }

        return null;
    }

    /// <summary>
    /// Builds a new video media type of the given subtype with the stream's attributes, or returns
    /// null when MFCreateMediaType fails.
    /// </summary>
    private IMFMediaType? CreateVideoTypeLocked(Guid subtype, bool isOutput, uint profile)
    {
        if (MfInterop.MFCreateMediaType(out var type) < 0 || type is null)
        {
            MfInterop.Release(type);
            return null;
        }

        var video = MfInterop.MFMediaType_Video;
        var majorKey = MfInterop.MF_MT_MAJOR_TYPE;
        type.SetGUID(ref majorKey, ref video);

        var subtypeKey = MfInterop.MF_MT_SUBTYPE;
        type.SetGUID(ref subtypeKey, ref subtype);

        FillVideoAttributes(type, isOutput, profile);
        return type;
    }

    private void FillVideoAttributes(IMFMediaType type, bool isOutput, uint profile)
    {
        var key = MfInterop.MF_MT_FRAME_SIZE;
        // Width goes into the upper 32 bits and height into the lower 32 bits: 1920x1080 becomes
        // (1920 << 32) | 1080. Math.Max keeps unset zero dimensions at 1.
        type.SetUINT64(ref key, ((ulong)(uint)Math.Max(1, _width) << 32) | (uint)Math.Max(1, _height));

        key = MfInterop.MF_MT_FRAME_RATE;
        // The frame rate is the fraction fps/1, so 30 fps is stored as (30 << 32) | 1.
        type.SetUINT64(ref key, ((ulong)(uint)Math.Max(1, _targetFps) << 32) | 1UL);

        key = MfInterop.MF_MT_PIXEL_ASPECT_RATIO;
        // Square pixels, 1:1.
        type.SetUINT64(ref key, (1UL << 32) | 1UL);

        key = MfInterop.MF_MT_INTERLACE_MODE;
        type.SetUINT32(ref key, 2); // MFVideoInterlace_Progressive

        // Zero leaves the profile unset, which allows an offered type to keep its own profile.
        if (profile != 0)
        {
            key = MfInterop.MF_MT_MPEG2_PROFILE;
            type.SetUINT32(ref key, profile);
        }

        // Bitrate and keyframe spacing belong only to the encoded output type.
        if (!isOutput)
        {
            return;
        }

        // The average bitrate is in bits per second: 6000 kbps becomes 6_000_000.
        key = MfInterop.MF_MT_AVG_BITRATE;
        type.SetUINT32(ref key, (uint)(Math.Max(1, _bitrateKbps) * 1000));

        // Keyframe spacing in frames equals the GOP, with at least 1.
        key = MfInterop.MF_MT_MAX_KEYFRAME_SPACING;
        type.SetUINT32(ref key, (uint)Math.Max(1, _gopFrames));
    }

    // The type is tested first (MFT_SET_TYPE_TEST_ONLY) and set only when the test passes.
    private int SetTypeLocked(bool isInput, IMFMediaType type)
    {
        // Flag 1 is the test-only call; flag 0 then applies the type. The result is the HRESULT of
        // whichever call failed, or of the final set.
        var hr = isInput ? _transform!.SetInputType(0, type, 1) : _transform!.SetOutputType(0, type, 1);
        if (hr >= 0)
        {
            hr = isInput ? _transform.SetInputType(0, type, 0) : _transform.SetOutputType(0, type, 0);
        }

        return hr;
    }

    /// <summary>
    /// Readable names for the three subtypes that can be negotiated; any other GUID is printed as
    /// is.
    /// </summary>
    private static string Describe(Guid subtype)
    {
        if (subtype == MfInterop.MFVideoFormat_NV12)
        {
            return "NV12";
        }

        if (subtype == MfInterop.MFVideoFormat_RGB32)
        {
            return "RGB32";
        }

        if (subtype == MfInterop.MFVideoFormat_ARGB32)
        {
            return "ARGB32";
        }

        return subtype.ToString();
    }

    /// <summary>
    /// Learns whether the transform supplies its own output samples and how large caller-allocated
    /// ones must be. A failure leaves the caller-allocated default.
    /// </summary>
    private void ReadOutputStreamInfoLocked()
    {
        _providesOutputSamples = false;

        var hr = _transform!.GetOutputStreamInfo(0, out var info);
        if (hr < 0)
        {
            Log($"MfH264: {_encoderName}: GetOutputStreamInfo failed hr={MfInterop.Hex(hr)}; allocating output samples ourselves.", ZenroTecAuditLogLevel.Warning);
            return;
        }

        // MFT_OUTPUT_STREAM_PROVIDES_SAMPLES | MFT_OUTPUT_STREAM_CAN_PROVIDE_SAMPLES
        _providesOutputSamples = (info.dwFlags & 0x300u) != 0;
        // At least 1 MiB. When the transform asks for 3 MiB, 3 MiB is used.
        _outputSampleBytes = Math.Max(1024u * 1024u, info.cbSize);
    }

    /// <summary>
    /// Called after a stream or format change. It sets the type the transform now offers, filled
    /// with the stream's attributes, or a fresh H.264 type with the last accepted profile when
    /// nothing is offered.
    /// </summary>
    private bool RenegotiateOutputTypeLocked()
    {
        var offered = FindMediaTypeLocked(false, MfInterop.MFVideoFormat_H264);
        var type = offered ?? CreateVideoTypeLocked(MfInterop.MFVideoFormat_H264, true, _h264Profile);
        if (type is null)
        {
            return false;
        }

        try
        {
            if (offered is not null)
            {
                // Only an offered type needs its attributes filled; a created type already has
                // them.
                FillVideoAttributes(type, true, 0);
            }

            if (SetTypeLocked(false, type) < 0)
            {
                return false;
            }

            ReadOutputStreamInfoLocked();
            return true;
        }
        finally
        {
            MfInterop.Release(type);
        }
    }

    /// <summary>
    /// Begin-streaming is sent before start-of-stream; the second message is sent only when the
    /// first succeeds.
    /// </summary>
    private bool StartStreamingLocked()
    {
        var hr = _transform!.ProcessMessage(MfInterop.MFT_MESSAGE_NOTIFY_BEGIN_STREAMING, IntPtr.Zero);
        if (hr >= 0)
        {
            hr = _transform.ProcessMessage(MfInterop.MFT_MESSAGE_NOTIFY_START_OF_STREAM, IntPtr.Zero);
        }

        if (hr >= 0)
        {
            return true;
        }

        _unavailableReason = _encoderName + " refused to start streaming hr=" + MfInterop.Hex(hr);
        return false;
    }

    /// <summary>
    /// Applies the encoder properties through ICodecAPI. Returns whether the bitrate was applied.
    /// </summary>
    private bool ApplyEncoderProperties()
    {
        if (!TryGetCodecApiLocked(out var codecApi, out var codecPointer, out var unknown))
        {
            return false;
        }

        try
        {
            var applied = new List<string>(6);

            // Both low-latency properties are tried, because encoders may support either one.
            if (_lowLatency)
            {
                if (TrySet(codecApi!, MfInterop.CODECAPI_AVLowLatencyMode, MfInterop.NativeVariant.FromBool(true)))
                {
                    applied.Add("lowLatency");
                }

                if (TrySet(codecApi!, MfInterop.CODECAPI_AVEncCommonLowLatency, MfInterop.NativeVariant.FromBool(true)))
                {
                    applied.Add("encoderLowLatency");
                }
            }

            // A B-picture count of zero keeps outputs in input order, which the FIFO timestamp
            // pairing in ToAccessUnit depends on.
            if (TrySet(codecApi!, MfInterop.CODECAPI_AVEncMPVDefaultBPictureCount, MfInterop.NativeVariant.FromUInt(0)))
            {
                applied.Add("noBFrames");
            }

            if (TrySet(codecApi!, MfInterop.CODECAPI_AVEncMPVGOPSize, MfInterop.NativeVariant.FromUInt((uint)Math.Max(1, _gopFrames))))
            {
                applied.Add("gop");
            }

            // eAVEncCommonRateControlMode_CBR
            if (TrySet(codecApi!, MfInterop.CODECAPI_AVEncCommonRateControlMode, MfInterop.NativeVariant.FromUInt(0)))
            {
                applied.Add("cbr");
            }

            // Mean bitrate in bits per second. Its success is the return value that decides
            // whether Configure or SetBitrateKbps must rebuild the transform.
            var bitrateApplied = TrySet(codecApi!, MfInterop.CODECAPI_AVEncCommonMeanBitRate, MfInterop.NativeVariant.FromUInt((uint)(Math.Max(1, _bitrateKbps) * 1000)));
            if (bitrateApplied)
            {
                applied.Add("bitrate");
            }

            // Only checks for support here. RequestKeyframeLocked sets the property per frame.
            var forceKeyframeKey = MfInterop.CODECAPI_AVEncVideoForceKeyFrame;
            _forceKeyframeSupported = codecApi!.IsSupported(ref forceKeyframeKey) == 0;
            if (_forceKeyframeSupported)
            {
                applied.Add("forceKeyframe");
            }

            // A summary equal to the last one is not logged again, so repeated bitrate changes do
            // not flood the log.
            var summary = applied.Count > 0 ? string.Join(",", applied) : "none offered";
            if (summary != _appliedProperties)
            {
                _appliedProperties = summary;
                Log("MfH264: encoder properties applied: " + summary + ".", ZenroTecAuditLogLevel.Information);
            }

            return bitrateApplied;
        }
        catch (Exception ex)
        {
            Log("MfH264: encoder properties could not be applied (" + ex.Message + ").", ZenroTecAuditLogLevel.Warning);
            return false;
        }
        finally
        {
            ReleaseCodecApi(codecApi, codecPointer, unknown);
        }
    }

    /// <summary>
    /// Asks the encoder for an IDR on the current frame through ICodecAPI, when that property is
    /// supported.
    /// </summary>
    private void RequestKeyframeLocked()
    {
        if (!_forceKeyframeSupported || !TryGetCodecApiLocked(out var codecApi, out var codecPointer, out var unknown))
        {
            return;
        }

        try
        {
            var key = MfInterop.CODECAPI_AVEncVideoForceKeyFrame;
            var value = MfInterop.NativeVariant.FromUInt(1);
            codecApi!.SetValue(ref key, ref value);
        }
        catch (Exception)
        {
            // A refused keyframe request is not fatal; the GOP still produces keyframes.
        }
        finally
        {
            ReleaseCodecApi(codecApi, codecPointer, unknown);
        }
    }

    /// <summary>
    /// Queries ICodecAPI from the transform. On success the caller holds three references, the
    /// wrapper, the interface pointer and the IUnknown, and must pass them all to ReleaseCodecApi.
    /// </summary>
    private bool TryGetCodecApiLocked(out ICodecAPI? codecApi, out nint codecPointer, out nint unknown)
    {
        codecApi = null;
        codecPointer = IntPtr.Zero;
        unknown = IntPtr.Zero;

        if (_transform is null)
        {
            return false;
        }

        // GetIUnknownForObject adds a reference, which is released here on failure or later by
        // ReleaseCodecApi.
        unknown = Marshal.GetIUnknownForObject(_transform);
        var iid = MfInterop.IID_ICodecAPI;
        if (Marshal.QueryInterface(unknown, in iid, out codecPointer) != 0 || codecPointer == IntPtr.Zero)
        {
            Marshal.Release(unknown);
            unknown = IntPtr.Zero;
            return false;
        }

        codecApi = (ICodecAPI)Marshal.GetObjectForIUnknown(codecPointer);
        return true;
    }

    /// <summary>
    /// Releases the three references in the reverse order of how TryGetCodecApiLocked took them;
    /// zero pointers are skipped.
    /// </summary>
    private static void ReleaseCodecApi(ICodecAPI? codecApi, nint codecPointer, nint unknown)
    {
        MfInterop.Release(codecApi);

        if (codecPointer != IntPtr.Zero)
        {
            Marshal.Release(codecPointer);
        }

        if (unknown != IntPtr.Zero)
        {
            Marshal.Release(unknown);
        }
    }

    /// <summary>
    /// A property is set only when IsSupported returns S_OK (0). Any other result, including
    /// S_FALSE, counts as not supported.
    /// </summary>
    private static bool TrySet(ICodecAPI codecApi, Guid property, MfInterop.NativeVariant value)
    {
        if (codecApi.IsSupported(ref property) != 0)
        {
            return false;
        }

        return codecApi.SetValue(ref property, ref value) >= 0;
    }

    /// <summary>
    /// Copy the NV12 frame into a new memory buffer, with the current length set to the NV12 size,
    /// and wrap it in a sample.
    /// </summary>
    private IMFSample CreateMemorySample(byte[] nv12, ulong timestampUs)
    {
        int hr;
        hr = MfInterop.MFCreateMemoryBuffer((uint)nv12.Length, out var buffer);
        if (hr < 0 || buffer is null)
        {
            throw new InvalidOperationException("MFCreateMemoryBuffer failed hr=" + MfInterop.Hex(hr));
        }

        try
        {
            hr = buffer.Lock(out var pointer, out _, out _);
            if (hr < 0)
            {
                throw new InvalidOperationException("the input buffer could not be locked hr=" + MfInterop.Hex(hr));
            }

            try
            {
                Marshal.Copy(nv12, 0, pointer, nv12.Length);
            }
            finally
            {
                buffer.Unlock();
            }

            // A failure is logged but not fatal; the sample is still submitted.
            hr = buffer.SetCurrentLength((uint)nv12.Length);
            if (hr < 0)
            {
                Log($"MfH264: {_encoderName}: SetCurrentLength failed hr={MfInterop.Hex(hr)}.", ZenroTecAuditLogLevel.Warning);
            }

            // The sample holds its own reference to the buffer, so this reference is released once
            // the sample exists.
            var sample = CreateSample(buffer, timestampUs);
            MfInterop.Release(buffer);
            return sample;
        }
        catch
        {
            MfInterop.Release(buffer);
            throw;
        }
    }

    /// An output sample whose buffer the transform fills; for transforms that do not allocate samples.
    private IMFSample CreateOutputSample(uint bytes)
    {
        int hr;
        hr = MfInterop.MFCreateMemoryBuffer(bytes, out var buffer);
        if (hr < 0 || buffer is null)
        {
            throw new InvalidOperationException("MFCreateMemoryBuffer (output) failed hr=" + MfInterop.Hex(hr));
        }

        try
        {
            // Output samples get no timestamp, since the timestamp comes from _submitted and not
            // from the sample.
            return CreateSample(buffer, 0);
        }
        finally
        {
            MfInterop.Release(buffer);
        }
    }

    /// <summary>
    /// Wraps one buffer in a new sample. On failure the sample is released and the exception
    /// rethrown.
    /// </summary>
    private static IMFSample CreateSample(IMFMediaBuffer buffer, ulong timestampUs)
    {
        int hr;
        hr = MfInterop.MFCreateSample(out var sample);
        if (hr < 0 || sample is null)
        {
            throw new InvalidOperationException("MFCreateSample failed hr=" + MfInterop.Hex(hr));
        }

        try
        {
            sample.AddBuffer(buffer);
            // A timestamp of 0 leaves the sample time unset.
            if (timestampUs != 0)
            {
                // Media Foundation counts time in 100-ns units: 33_333 µs becomes 333_330. Checked
                // arithmetic throws rather than wrapping for very large values.
                sample.SetSampleTime(checked((long)timestampUs * 10)); // 100 ns
            }

            return sample;
        }
        catch
        {
            MfInterop.Release(sample);
            throw;
        }
    }

    /// <summary>
    /// Encode a D3D11 texture of the stream size as a DXGI surface sample.
    /// </summary>
    private H264EncodedAccessUnit? EncodeSurface(Vortice.Direct3D11.ID3D11Texture2D texture, ulong timestampUs, EncoderSurfacePool.Surface? pooled = null)
    {
        var iid = MfInterop.IID_ID3D11Texture2D;
        var texturePointer = texture.NativePointer;
        if (texturePointer == IntPtr.Zero)
        {
            throw new InvalidOperationException("the capture texture has no native pointer");
        }

        // Hardware encoders read the surface asynchronously; resolve the device's pending GPU work
        // before handing over the texture.
        try
        {
            _device?.ImmediateContext.Flush();
        }
        catch (Exception ex) when (ex is ObjectDisposedException or InvalidOperationException)
        {
            // A refused flush does not keep the surface from being encoded.
        }

        // Subresource 0 of the texture, not bottom-up. The DXGI buffer references the texture and
        // does not copy it.
        var hr = MfInterop.MFCreateDXGISurfaceBuffer(ref iid, texturePointer, 0, false, out var buffer);
        if (hr < 0 || buffer is null)
        {
            throw new InvalidOperationException("MFCreateDXGISurfaceBuffer failed hr=" + MfInterop.Hex(hr));
        }

        IMFSample? sample = null;
        try
        {
            sample = CreateSample(buffer, timestampUs);
            return EncodeSample(sample, timestampUs);
        }
        finally
        {
            MfInterop.Release(sample);
            MfInterop.Release(buffer);

            // For a pooled surface, the reference count after submission shows whether the
            // transform still holds the texture; the pool's busy bookkeeping uses this to decide
            // when the surface can be reused.
            if (pooled is not null)
            {
                if (pooled.Busy && !pooled.Dropped)
                {
                    pooled.ObserveReferences(CountTextureReferences(pooled.Texture));
                }

                if (ReferenceEquals(_pendingPooled, pooled))
                {
                    _pendingPooled = null;
                }
            }
        }
    }

    /// <summary>
    /// Sets the duration of every input and marks the first frame and any forced frame as a clean
    /// point.
    /// </summary>
    private void StampInput(IMFSample sample)
    {
        // The duration is in 100-ns units: at 30 fps it is 10_000_000 / 30 = 333_333.
        sample.SetSampleDuration(10_000_000L / Math.Max(1, _targetFps));

        if (!_forceKeyframe && !_firstFrame)
        {
            return;
        }

        // The first frame and every requested one are encoded as keyframes and marked as clean points.
        _forceKeyframe = false;
        _firstFrame = false;

        // The keyframe request goes through ICodecAPI before ProcessInput, so it applies to this
        // sample.
        RequestKeyframeLocked();
        var cleanPoint = MfInterop.MFSampleExtension_CleanPoint;
        sample.SetUINT32(ref cleanPoint, 1);
    }

    /// <summary>
    /// Feed one input sample and return an access unit when the transform produced output for it.
    /// </summary>
    private H264EncodedAccessUnit? EncodeSample(IMFSample sample, ulong timestampUs)
    {
        StampInput(sample);

        // A synchronous transform takes input directly. When it is not accepting input, its pending
        // output is pulled and the input is offered once more; a second refusal drops the frame and
        // only output already queued is returned.
        if (!_isAsync)
        {
            // MF_E_NOTACCEPTING means the transform first wants its output drained. Pulling until
            // no output remains makes room for the same sample once more.
            var hr = _transform!.ProcessInput(0, sample, 0);
            if (hr == MfInterop.MF_E_NOTACCEPTING)
            {
                while (TryPullOutputLocked(_transform))
                {
                }

                hr = _transform.ProcessInput(0, sample, 0);
                if (hr == MfInterop.MF_E_NOTACCEPTING)
                {
                    return DequeueLocked();
                }
            }

            if (hr < 0)
            {
                RegisterFailureLocked("ProcessInput failed hr=" + MfInterop.Hex(hr));
                return DequeueLocked();
            }

            // Only a sample the transform accepted is recorded, so _submitted lines up with the
            // outputs.
            NoteSubmitted(timestampUs);
            // A synchronous transform gets one ProcessOutput per input; output it is not ready to
            // give is pulled after a later input.
            TryPullOutputLocked(_transform);
            return DequeueLocked();
        }

        // A deadline that has already passed makes PumpLocked handle only the events already
        // queued, without waiting, and stop once output is ready.
        var now = Stopwatch.GetTimestamp();
        PumpLocked(now, stopWhenOutput: true);
        if (!IsRealHardwareEncoder)
        {
            return null;
        }

        // Without an outstanding METransformNeedInput the transform must not receive input. The
        // wait is 20 ms when output is already queued and 50 ms otherwise.
        if (_needInput == 0)
        {
            // The encoder has not asked for input: wait for it briefly, shorter when output is already waiting.
            var wait = _ready.Count > 0 ? SteadyOutputWaitMs : BusyInputWaitMs;
            PumpLocked(Stopwatch.GetTimestamp() + MsToTicks(wait), stopWhenOutput: false);
            if (!IsRealHardwareEncoder)
            {
                return null;
            }

            if (_needInput == 0)
            {
                // The busy-call counter is reset only by a successful submission, so 30 frames in
                // a row without input requests fail the encoder.
                if (++_busyCalls >= MaxBusyCalls)
                {
                    FailLocked($"the encoder stopped requesting input for {MaxBusyCalls} consecutive frames");
                }

                return DequeueLocked();
            }
        }

        // Each submission answers one earlier METransformNeedInput event.
        _needInput--;
        var inputHr = _transform!.ProcessInput(0, sample, 0);
        if (inputHr < 0)
        {
            RegisterFailureLocked("ProcessInput failed hr=" + MfInterop.Hex(inputHr));
            return DequeueLocked();
        }

        _busyCalls = 0;
        _consecutiveFailures = 0;
        NoteSubmitted(timestampUs);

        // The first frame and every frame after a pause longer than IdleGapMs wait longer for their output;
        // other frames wait briefly, and not at all when output is already waiting.
        var pipelineIdle = _previousEncodeTick == 0 || _lastEncodeTick - _previousEncodeTick > MsToTicks(IdleGapMs);
        var outputWait = _ready.Count > 0 ? 0 : pipelineIdle ? IdleOutputWaitMs : SteadyOutputWaitMs;
        PumpLocked(Stopwatch.GetTimestamp() + MsToTicks(outputWait), stopWhenOutput: true);

        return DequeueLocked();
    }

    /// <summary>
    /// Records an accepted input: its timestamp, its texture and its pooled surface, in submission
    /// order. It also updates the ticks used for idle detection.
    /// </summary>
    private void NoteSubmitted(ulong timestampUs)
    {
        // At 64 pending entries the 32 oldest are dropped, leaving 32 before this one is added.
        // Later outputs then take the newer timestamps.
        if (_submitted.Count >= MaxSubmittedBacklog)
        {
            while (_submitted.Count > 32)
            {
                _submitted.Dequeue();
            }

            if (!_backlogReported)
            {
                _backlogReported = true;
                Log($"MfH264: {_encoderName}: outputs fell {MaxSubmittedBacklog} inputs behind; timestamps follow the newest inputs from now on.", ZenroTecAuditLogLevel.Warning);
            }
        }

        // The queued record keeps the texture and pooled surface referenced while the input is in
        // flight.
        _submitted.Enqueue(new SubmittedInput(timestampUs, _pendingTexture, _pendingPooled));
        var scaledSurface = _pendingPooled;
        if (scaledSurface is not null)
        {
            // Marks the surface as handed to the encoder, so the pool does not give it out again
            // until the encoder releases it.
            scaledSurface.MarkSubmitted();
            _acceptedScaledFrames++;
        }

        _pendingPooled = null;
        _pendingTexture = null;

        _lastSubmittedTimestamp = timestampUs;
        // The previous tick moves back one submission before the current tick is taken.
        _previousEncodeTick = _lastEncodeTick;
        _lastEncodeTick = Stopwatch.GetTimestamp();
    }

    /// <summary>
    /// Returns the oldest ready access unit, or null when none is queued.
    /// </summary>
    private H264EncodedAccessUnit? DequeueLocked()
    {
        return _ready.Count > 0 ? _ready.Dequeue() : null;
    }

    /// <summary>
    /// Polls the transform's events without blocking until the deadline. It counts input requests
    /// and pulls output, and optionally returns as soon as an output is queued. Synchronous
    /// transforms have no events and return at once.
    /// </summary>
    private void PumpLocked(long deadline, bool stopWhenOutput)
    {
        if (_events is null)
        {
            return;
        }

        var start = Stopwatch.GetTimestamp();
        // Ends when a failure clears the usable flag, such as an error event or a failing pull.
        while (IsRealHardwareEncoder)
        {
            // MF_EVENT_FLAG_NO_WAIT returns MF_E_NO_EVENTS_AVAILABLE instead of blocking. Waiting
            // is done by the spin-then-sleep loop below, which keeps checking the deadline.
            var hr = _events.GetEvent(MfInterop.MF_EVENT_FLAG_NO_WAIT, out var ev);
            if (hr == MfInterop.MF_E_NO_EVENTS_AVAILABLE)
            {
                var now = Stopwatch.GetTimestamp();
                if (now >= deadline)
                {
                    return;
                }

                // Spin during the first polls, then yield the time slice.
                if (now - start < MsToTicks(SpinMs))
                {
                    Thread.SpinWait(200);
                }
                else
                {
                    Thread.Sleep(1);
                }

                continue;
            }

            if (hr < 0 || ev is null)
            {
                FailLocked("reading encoder events failed hr=" + MfInterop.Hex(hr));
                return;
            }

            try
            {
                if (ev.GetType(out var type) < 0)
                {
                    continue;
                }

                // Input requests are only counted here and answered by EncodeSample, one
                // ProcessInput per request.
                if (type == MfInterop.METransformNeedInput)
                {
                    _needInput++;
                }
                else if (type == MfInterop.METransformHaveOutput)
                {
                    // Pulls the output that the event announced. With stopWhenOutput set, the loop
                    // returns as soon as something can be returned to the caller.
                    var pulled = TryPullOutputLocked(_transform!);
                    if (pulled && stopWhenOutput && _ready.Count > 0)
                    {
                        return;
                    }
                }
                else if (type == 0)
                {
                    ev.GetStatus(out var status);
                    FailLocked("the encoder reported an error hr=" + MfInterop.Hex(status));
                }
            }
            finally
            {
                MfInterop.Release(ev);
            }
        }
    }

    /// <summary>
    /// ProcessOutput once, queueing the resulting access unit. Returns false when no output exists.
    /// A stream change renegotiates the output type and tries again.
    /// </summary>
    private bool TryPullOutputLocked(IMFTransform transform)
    {
        // Up to four attempts, so that stream changes and one buffer enlargement can be followed
        // by a retry.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var buffers = new MfInterop.MFT_OUTPUT_DATA_BUFFER[1];
            var sample = default(IMFSample);

            try
            {
                // Transforms that do not supply samples need a fresh caller-allocated sample for
                // each ProcessOutput call.
                if (!_providesOutputSamples)
                {
                    sample = CreateOutputSample(_outputSampleBytes);
                    buffers[0].pSample = sample;
                }

                var hr = transform.ProcessOutput(0, 1, buffers, out _);

                // The sample the transform produced, either the one passed in or its own. The
                // events collection is released right away, since it is not used.
                var produced = buffers[0].pSample;
                var events = buffers[0].pEvents;
                buffers[0].pEvents = IntPtr.Zero;

                if (events != IntPtr.Zero)
                {
                    Marshal.Release(events);
                }

                // No output is pending. This is the normal end of a pull loop and does not count
                // as a failure.
                if (hr == MfInterop.MF_E_TRANSFORM_NEED_MORE_INPUT)
                {
                    return false;
                }

                // The output type must be set again before output can flow, and after that the
                // pull is retried.
                if (hr == MfInterop.MF_E_TRANSFORM_STREAM_CHANGE)
                {
                    if (!RenegotiateOutputTypeLocked())
                    {
                        RegisterFailureLocked("the encoder changed its output type and rejected every type offered");
                        return false;
                    }

                    continue;
                }

                if (hr < 0)
                {
                    // Only a caller-allocated buffer on the first attempt is enlarged: 1 MiB
                    // becomes 4 MiB, and a second failure in the same call counts as a failure.
                    if (sample is not null && attempt == 0 && _outputSampleBytes < MaxCallerOutputBuffer)
                    {
                        _outputSampleBytes *= 4;
                        continue;
                    }

                    RegisterFailureLocked("ProcessOutput failed hr=" + MfInterop.Hex(hr));
                    return false;
                }

                // A format change flagged together with valid output renegotiates the type but
                // still delivers the sample.
                if ((buffers[0].dwStatus & MfInterop.MFT_OUTPUT_DATA_BUFFER_FORMAT_CHANGE) != 0 && !RenegotiateOutputTypeLocked())
                {
                    RegisterFailureLocked("the encoder changed its output format and rejected every type offered");
                }

                if (produced is null)
                {
                    return false;
                }

                // ToAccessUnit returns null for empty output or a buffer it cannot read, and such
                // output is not queued.
                var accessUnit = ToAccessUnit(produced);
                if (accessUnit is not { } unit)
                {
                    return false;
                }

                _ready.Enqueue(unit);
                _consecutiveFailures = 0;

                return true;
            }
            finally
            {
                // A sample produced by the transform itself differs from the caller's and is
                // released here; the caller's own sample is released on the next line in both
                // cases.
                if (!ReferenceEquals(buffers[0].pSample, sample))
                {
                    MfInterop.Release(buffers[0].pSample);
                }

                MfInterop.Release(sample);
            }
        }

        return false;
    }

    /// <summary>
    /// A contiguous copy of an output sample as an AVCC access unit, with its SPS/PPS folded into the avcC.
    /// </summary>
    private H264EncodedAccessUnit? ToAccessUnit(IMFSample sample)
    {
        IMFMediaBuffer? contiguous = null;
        try
        {
            // Output may span several buffers, and a contiguous buffer gives one block to copy.
            var hr = sample.ConvertToContiguousBuffer(out contiguous);
            if (hr < 0 || contiguous is null)
            {
                RegisterFailureLocked("the output buffer could not be read hr=" + MfInterop.Hex(hr));
                return null;
            }

            hr = contiguous.Lock(out var pointer, out _, out var length);
            if (hr < 0)
            {
                RegisterFailureLocked("the output buffer could not be locked hr=" + MfInterop.Hex(hr));
                return null;
            }

            byte[] annexB;
            try
            {
                annexB = new byte[(int)length];
                if (length > 0)
                {
                    Marshal.Copy(pointer, annexB, 0, (int)length);
                }
            }
            finally
            {
                contiguous.Unlock();
            }

            if (annexB.Length == 0)
            {
                return null;
            }

            // Only keyframes carry SPS and PPS, so the avcC is updated from them alone.
            var hasKeyframe = H264NalUtils.ContainsKeyframe(annexB);
            if (hasKeyframe)
            {
                UpdateAvcC(annexB);
            }

            // Converts start-code framing to length-prefixed NAL units. If the conversion yields
            // nothing, the Annex B bytes are passed on unchanged.
            var avcc = H264BitstreamUtils.AnnexBToAvcc(annexB);
            if (avcc.Length == 0)
            {
                avcc = annexB;
            }

            // Outputs arrive in input order, since B-frames are disabled, so the oldest submitted
            // timestamp belongs to this output.
            var timestampUs = _submitted.Count > 0 ? _submitted.Dequeue().TimestampUs : _lastSubmittedTimestamp;

            return new H264EncodedAccessUnit(avcc, hasKeyframe, timestampUs, _avcC);
        }
        finally
        {
            MfInterop.Release(contiguous);
        }
    }

    /// <summary>
    /// Keeps the current avcC array when the stream size and decoder configuration are unchanged,
    /// so later access units carry the same configuration object. A new size or configuration
    /// replaces it.
    /// </summary>
    private void UpdateAvcC(ReadOnlySpan<byte> keyframe)
    {
        var avcC = H264BitstreamUtils.TryBuildAvcC(keyframe);
        if (avcC is null || avcC.Length == 0)
        {
            return;
        }

        if (_avcC is not null
            && _width == _avcCWidth
            && _height == _avcCHeight
            && H264AvcC.IsSameDecoderConfiguration(_avcC, avcC))
        {
            return;
        }

        _avcC = avcC;
        _avcCWidth = _width;
        _avcCHeight = _height;
    }

    /// <summary>
    /// Counts a recoverable failure. The third one in a row fails the encoder; the first two are
    /// logged as 1/3 and 2/3. Successful inputs and outputs reset the count.
    /// </summary>
    private void RegisterFailureLocked(string reason)
    {
        if (!IsRealHardwareEncoder)
        {
            return;
        }

        if (++_consecutiveFailures >= MaxConsecutiveFailures)
        {
            FailLocked(reason);
            return;
        }

        Log($"MfH264: {_encoderName}: {reason} ({_consecutiveFailures}/{MaxConsecutiveFailures}).", ZenroTecAuditLogLevel.Warning);
    }

    /// <summary>
    /// Gives up a working encoder, and does nothing when it is already unusable. It clears the
    /// queues and scaled surfaces. The transform object stays until the next RecreateLocked or
    /// Dispose releases it, and the next Configure rebuilds because the encoder is unhealthy.
    /// </summary>
    private void FailLocked(string reason)
    {
        if (!IsRealHardwareEncoder)
        {
            return;
        }

        Volatile.Write(ref _healthy, 0);
        _failureReason = reason;
        _needInput = 0;
        _ready.Clear();
        _submitted.Clear();
        DropScaledSurfacesLocked();
        PublishInputStatsLocked();
        Log($"capture: hardware encoder '{_encoderName}' failed and is no longer used: {reason}.", ZenroTecAuditLogLevel.Error);
    }

    /// <summary>
    /// Scales a capture texture of any size to the stream size on the GPU and encodes the result,
    /// bypassing memory readback and CPU conversion together.
    /// </summary>
    /// <returns>
    /// False, with <paramref name="accessUnit"/> left at null, when this frame cannot take the GPU path:
    /// the caller then reads the texture back into memory.
    /// </returns>
    private bool TryEncodeScaledLocked(Vortice.Direct3D11.ID3D11Texture2D texture, int textureWidth, int textureHeight, ulong timestampUs, out H264EncodedAccessUnit? accessUnit)
    {
        accessUnit = null;

        // The scaler could not be created earlier. Until the retry time it is not tried again, and
        // the stored reason keeps the GPU path off.
        if (_scaler is null && _scalerUnavailableReason is not null)
        {
            var now = Stopwatch.GetTimestamp();
            if (now < _scalerRetryAt)
            {
                DisableGpuScalingLocked(_scalerUnavailableReason);
                return false;
            }

            // The retry time has passed: try to create the scaler again.
            var create = ScalerFactory ?? CreateScaler;
            var (probedScaler, probedReason) = create(_device!);

            _scaler = probedScaler;
            // The next retry is scheduled before the outcome is known, so repeated failures try at
            // most once every 5 s.
            _scalerRetryAt = now + MsToTicks(ScalerRetryMs);

            if (_scaler is null)
            {
                // A factory that gives no reason keeps the previous one.
                _scalerUnavailableReason = probedReason ?? _scalerUnavailableReason;
                DisableGpuScalingLocked(_scalerUnavailableReason);
                return false;
            }

            Log($"capture: the device scales capture textures on the GPU again (\"{_scalerUnavailableReason}\" did not hold).", ZenroTecAuditLogLevel.Information);
            _scalerUnavailableReason = null;
            _scalerRetryAt = 0;
            _scalingUnavailableReason = null;
            _gpuScaleAnnounced = false;
        }

        // Any earlier decision that the GPU path is off for this stream holds until RecreateLocked
        // or a successful scaler retry clears it.
        if (_scalingUnavailableReason is not null)
        {
            return false;
        }

        // First use on this device: creation is tried once, and a failure schedules a retry after
        // ScalerRetryMs.
        if (_scaler is null)
        {
            var create = ScalerFactory ?? CreateScaler;
            var (createdScaler, reason) = create(_device!);

            _scaler = createdScaler;
            if (createdScaler is null)
            {
                _scalerUnavailableReason = reason ?? "the device has no video processor for BGRA";
                _scalerRetryAt = Stopwatch.GetTimestamp() + MsToTicks(ScalerRetryMs);
                DisableGpuScalingLocked(_scalerUnavailableReason);
                return false;
            }
        }

        // The pool is sized to the stream. DropScaledSurfacesLocked removes it on failure and on
        // teardown, so a new stream gets new surfaces.
        if (_scaledSurfaces is null)
        {
            _scaledSurfaces = EncoderSurfacePool.TryCreate(_device!, _width, _height, EncoderSurfacePool.DefaultSurfaceCount, out var reason, ReferenceCountOverride);

            if (_scaledSurfaces is null)
            {
                DisableGpuScalingLocked("the stream-sized surfaces could not be created: " + reason);
                return false;
            }
        }

        var target = _scaledSurfaces.Acquire();
        if (target is null)
        {
            // The encoder holds every surface: give it a moment to return one.
            PumpLocked(Stopwatch.GetTimestamp() + MsToTicks(BusyInputWaitMs), stopWhenOutput: true);
            if (!IsRealHardwareEncoder)
            {
                return true; // the transform was torn down; the frame was handled (and discarded)
            }

            target = _scaledSurfaces.Acquire();
            if (target is null)
            {
                // The frame is dropped. The stall start is kept across skipped frames, so the 2 s
                // limit measures the whole stall. At 30 fps, 300 skips take 10 s, so the time
                // limit usually triggers first.
                _skippedBusy++;
                _busySkips++;

                var stallStart = _busyStallSince != 0 ? _busyStallSince : Stopwatch.GetTimestamp();
                _busyStallSince = stallStart;
                accessUnit = DequeueLocked(); // a frame the encoder has already given back is not held back

                // When the limit is reached, false hands this frame to readback and disables the
                // GPU path for the stream.
                var elapsedMs = Stopwatch.GetElapsedTime(stallStart).TotalMilliseconds;
                if (elapsedMs >= BusyStallMs || _busySkips >= MaxBusySkips)
                {
                    // Every surface out for this long without one coming back: the GPU path stops serving
                    // and the CPU readback takes over.
                    DisableGpuScalingLocked($"the encoder held all {_scaledSurfaces.SurfaceCount} scaled surfaces for {elapsedMs / 1000.0:F1} s without letting one go");
                    return false;
                }

                // The skip is published in the diagnostics, and any dequeued access unit is
                // returned with it.
                PublishInputStatsLocked();
                return true;
            }
        }

        // A free surface ends any stall.
        _busySkips = 0;
        _busyStallSince = 0;

        var scaleStart = Stopwatch.GetTimestamp();
        // Scales the capture texture into the pooled surface on the GPU. A refusal drops the frame
        // and is counted both in this streak and in the stream total.
        if (!_scaler.TryScale(texture, textureWidth, textureHeight, target.Texture, _width, _height, out var scaleReason))
        {
            // A refused frame is dropped; the next one is tried on the GPU again.
            _scaleRefusals++;
            _refusedScale++;

            // The third refusal in a row turns the GPU path off, and this frame then goes to
            // readback. The first two only drop their frames.
            if (_scaleRefusals >= ScaleRefusalStreak)
            {
                DisableGpuScalingLocked($"the video processor refused to scale {textureWidth}x{textureHeight} to {_width}x{_height} {_scaleRefusals} times in a row: {scaleReason}");
                return false;
            }

            Log($"capture: the video processor refused to scale {textureWidth}x{textureHeight} to {_width}x{_height}; "
                + $"the frame is dropped and the next one is tried ({scaleReason}).", ZenroTecAuditLogLevel.Warning);
            accessUnit = DequeueLocked();
            PublishInputStatsLocked();

            return true;
        }

        // A successful scale ends any refusal streak.
        _scaleRefusals = 0;
        _scaledFrames++;
        _scaleCalls++;
        _totalScaleMs += Stopwatch.GetElapsedTime(scaleStart).TotalMilliseconds;

        if (!_gpuScaleAnnounced)
        {
            _gpuScaleAnnounced = true;
            Log($"capture: capture textures of {textureWidth}x{textureHeight} are scaled to {_width}x{_height} on the GPU "
                + $"and handed to '{_encoderName}' as D3D surfaces ({_scaledSurfaces.SurfaceCount} surfaces, each reused only once the encoder has released it).", ZenroTecAuditLogLevel.Information);
        }

        PublishInputPathLocked(MfH264InputPath.GpuScaledSurface, textureWidth, textureHeight);

        // Set so that NoteSubmitted stores the surface and marks it submitted if the transform
        // accepts the sample.
        _pendingPooled = target;
        try
        {
            accessUnit = EncodeSurface(target.Texture, timestampUs, target);
        }
        finally
        {
            // If the sample was not submitted, the surface is cleared so that it is not attached
            // to a later input.
            if (ReferenceEquals(_pendingPooled, target))
            {
                _pendingPooled = null;
            }

            PublishInputStatsLocked();
        }

        return true;
    }

    /// <summary>
    /// The default scaler factory, which returns the scaler together with D3D11GpuScaler's reason.
    /// </summary>
    private static (D3D11GpuScaler? Scaler, string Reason) CreateScaler(Vortice.Direct3D11.ID3D11Device device)
        => (D3D11GpuScaler.TryCreate(device, out var reason), reason);

    /// <summary>
    /// Turns the GPU path off for the current stream. The reason is logged only when it differs
    /// from the one already recorded, so the per-frame calls during a retry wait stay quiet.
    /// </summary>
    private void DisableGpuScalingLocked(string reason)
    {
        if (!string.Equals(_scalingUnavailableReason, reason, StringComparison.Ordinal))
        {
            Log("capture: frames are not scaled on the GPU for this stream: " + reason + ".", ZenroTecAuditLogLevel.Warning);
        }

        _scalingUnavailableReason = reason;
        PublishInputStatsLocked();
    }

    /// <summary>
    /// Publishes a new snapshot only when the path or the source size changed.
    /// </summary>
    private void PublishInputPathLocked(MfH264InputPath path, int width, int height)
    {
        if (_inputPath == path && _inputWidth == width && _inputHeight == height)
        {
            return;
        }

        _inputPath = path;
        _inputWidth = width;
        _inputHeight = height;
        PublishInputStatsLocked();
    }

    /// <summary>
    /// Builds a new immutable snapshot from the current counters and pool state. Readers of
    /// InputStats get it through the volatile reference without locking.
    /// </summary>
    private void PublishInputStatsLocked()
    {
        Volatile.Write(ref _inputStats, new MfH264InputStats(
            _inputPath,
            _inputWidth,
            _inputHeight,
            _width,
            _height,
            _scaledFrames,
            _acceptedScaledFrames,
            _skippedBusy,
            _refusedScale,
            _scaleCalls,
            _totalScaleMs,
            _scaledSurfaces?.SurfaceCount ?? 0,
            _scaledSurfaces?.BusyCount ?? 0,
            _scaledSurfaces?.HeldCount ?? 0,
            _scaledSurfaces?.Releases ?? 0,
            _readbackFailures,
            _scalingUnavailableReason));
    }

    /// <summary>
    /// The test override wins when set; otherwise the pool measures the texture's real reference
    /// count.
    /// </summary>
    private int CountTextureReferences(Vortice.Direct3D11.ID3D11Texture2D texture)
        => ReferenceCountOverride?.Invoke(texture) ?? EncoderSurfacePool.CountReferences(texture);

    /// <summary>
    /// Disposes the scaled surfaces and forgets the pending one. The next GPU-scaled frame builds a
    /// new pool at the current stream size.
    /// </summary>
    private void DropScaledSurfacesLocked()
    {
        _scaledSurfaces?.Dispose();
        _scaledSurfaces = null;
        _pendingPooled = null;
    }

    private void ReleaseScalerLocked()
    {
        _scaler?.Dispose();
        _scaler = null;
    }

    /// <summary>
    /// Tears down the transform: it ends the stream, drains briefly, ends streaming, shuts down the
    /// activation and releases every reference. It then resets the per-transform flags so a new
    /// transform starts from a clean state.
    /// </summary>
    private void ReleaseTransformLocked()
    {
        // Marked unusable first, so that PumpLocked loops and encode calls stop using the
        // transform.
        Volatile.Write(ref _healthy, 0);

        // The fields are cleared before teardown, so no other method in this class sees a
        // half-released transform.
        var transform = _transform;
        var events = _events;
        var activate = _activate;
        var activatedPointer = _activatedPointer;

        _transform = null;
        _events = null;
        _activate = null;
        _activatedPointer = IntPtr.Zero;
        _needInput = 0;
        _ready.Clear();
        _submitted.Clear();
        DropScaledSurfacesLocked();
        PublishInputStatsLocked();

        if (transform is not null)
        {
            try
            {
                // A drain is requested only after end of stream was accepted. DrainLocked then
                // collects the remaining output of asynchronous transforms.
                if (transform.ProcessMessage(MfInterop.MFT_MESSAGE_NOTIFY_END_OF_STREAM, IntPtr.Zero) >= 0)
                {
                    transform.ProcessMessage(MfInterop.MFT_MESSAGE_COMMAND_DRAIN, IntPtr.Zero);
                    DrainLocked(transform, events);
                }

                // End-streaming is sent in any case, even when the drain was skipped.
                transform.ProcessMessage(MfInterop.MFT_MESSAGE_NOTIFY_END_STREAMING, IntPtr.Zero);
            }
            catch (Exception)
            {
                // Teardown faults are ignored; the transform is released anyway.
            }
            finally
            {
                // ShutdownObject lets the activation object release the transform it created. This
                // is done only for an activated transform that still has its extra reference.
                if (activate is not null && activatedPointer != IntPtr.Zero)
                {
                    try
                    {
                        activate.ShutdownObject();
                    }
                    catch
                    {
                        // The object is released anyway.
                    }
                }

                MfInterop.Release(transform);
                if (activatedPointer != IntPtr.Zero)
                {
                    Marshal.Release(activatedPointer);
                }

                // Releases the activation object after the transform and the extra reference,
                // whether or not shutdown succeeded.
                MfInterop.ReleaseActivate(activate);
            }
        }
        else
        {
            MfInterop.ReleaseActivate(activate);
        }

        // Output drained from the old transform belongs to the old stream.
        _ready.Clear();
        _submitted.Clear();

        // The manager reference taken in ConfigureD3DManagerLocked is released together with the
        // transform it was attached to.
        if (_dxgiManagerPointer != IntPtr.Zero)
        {
            Marshal.Release(_dxgiManagerPointer);
            _dxgiManagerPointer = IntPtr.Zero;
        }

        // These flags describe the released transform; the next creation sets them again.
        _isAsync = false;
        _d3dAware = false;
        _acceptsD3DSurfaces = false;
        _providesOutputSamples = false;
        _forceKeyframeSupported = false;
    }

    /// <summary>
    /// Collects output until METransformDrainComplete, a failed event read, or 50 ms with no new
    /// events. Synchronous transforms have no events and are not drained.
    /// </summary>
    private void DrainLocked(IMFTransform transform, IMFMediaEventGenerator? events)
    {
        if (events is null)
        {
            return;
        }

        var start = Stopwatch.GetTimestamp();
        var deadline = start + MsToTicks(TeardownBudgetMs);

        while (true)
        {
            var hr = events.GetEvent(MfInterop.MF_EVENT_FLAG_NO_WAIT, out var ev);
            if (hr == MfInterop.MF_E_NO_EVENTS_AVAILABLE)
            {
                if (Stopwatch.GetTimestamp() >= deadline)
                {
                    return;
                }

                if (Stopwatch.GetTimestamp() - start < MsToTicks(SpinMs))
                {
                    Thread.SpinWait(200);
                }
                else
                {
                    Thread.Sleep(1);
                }

                continue;
            }

            if (hr < 0 || ev is null)
            {
                return;
            }

            try
            {
                if (ev.GetType(out var type) < 0)
                {
                    continue;
                }

                // Drain complete means no more output follows from this transform.
                if (type == MfInterop.METransformDrainComplete)
                {
                    return;
                }

                // Drained output goes to _ready, and ReleaseTransformLocked then clears it, since
                // it belongs to the old stream.
                if (type == MfInterop.METransformHaveOutput)
                {
                    TryPullOutputLocked(transform);
                }
            }
            finally
            {
                MfInterop.Release(ev);
            }
        }
    }

    /// <summary>
    /// Hands the message to the global logger without awaiting it; exceptions thrown while starting
    /// the call are swallowed.
    /// </summary>
    private static void Log(string message, ZenroTec.AuditLog.ZenroTecAuditLogLevel level)
    {
        try
        {
            GlobalLogger.Instance.LogAsync(message, level);
        }
        catch (Exception)
        {
            // Logging never interrupts encoding.
        }
    }

    /// <summary>An input handed to the transform: its timestamp, its texture and the scaled surface it used.</summary>
    private readonly record struct SubmittedInput(
        ulong TimestampUs,
        Vortice.Direct3D11.ID3D11Texture2D? Texture,
        EncoderSurfacePool.Surface? Pooled);
}
