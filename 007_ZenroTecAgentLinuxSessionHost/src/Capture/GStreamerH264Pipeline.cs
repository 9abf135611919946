/*
 * Builds and runs one GStreamer pipeline that captures one or more PipeWire video streams, lays
 * them out on a shared canvas, encodes the result to H.264 and returns encoded access units
 * through an appsink. The constructor parses the text from BuildPipelineDescription, looks up the
 * appsink by name and starts the pipeline playing. After that, callers poll TryReadSample, may
 * call TryForceKeyframe to ask for a new keyframe, and must call Dispose to stop the pipeline and
 * release its native references.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>Independent PipeWire-to-H.264 pipeline per published video stream.</summary>
internal sealed class GStreamerH264Pipeline : IDisposable
{
  /// <summary>
  /// Numeric value of the GStreamer PLAYING state; Dispose passes 1, the NULL state, to stop the
  /// pipeline.
  /// </summary>
  private const int GstStatePlaying = 4;
  /// <summary>
  /// Half a second in nanoseconds, the unit the appsink pull call expects, so TryReadSample blocks
  /// at most this long before returning null.
  /// </summary>
  private const ulong SamplePollTimeoutNs = 500_000_000;

  private nint _pipeline;
  private nint _sink;
  /// <summary>
  /// Set once the keyframe-request entry point proves missing, so later requests return false
  /// without calling native code again.
  /// </summary>
  private bool _forceKeyUnitUnavailable;

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern void gst_init(nint argc, nint argv);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_parse_launch([MarshalAs(UnmanagedType.LPUTF8Str)] string pipelineDescription, out nint error);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern int gst_element_set_state(nint element, int state);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern int gst_element_send_event(nint element, nint @event);

  [DllImport("libgstvideo-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_video_event_new_upstream_force_key_unit(ulong runningTime, int allHeaders, uint count);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_bin_get_by_name(nint bin, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_sample_get_buffer(nint sample);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_sample_get_caps(nint sample);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_caps_get_structure(nint caps, uint index);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_structure_get_value(nint structure, [MarshalAs(UnmanagedType.LPUTF8Str)] string fieldName);

  [DllImport("libgobject-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint g_value_get_boxed(nint value);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nuint gst_buffer_get_size(nint buffer);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nuint gst_buffer_extract(nint buffer, nuint offset, [Out] byte[] destination, nuint size);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern int gst_structure_get_int(nint structure, [MarshalAs(UnmanagedType.LPUTF8Str)] string fieldName, out int value);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern void gst_object_unref(nint instance);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern void gst_mini_object_unref(nint miniObject);

  [DllImport("libgstapp-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_app_sink_try_pull_sample(nint appSink, ulong timeout);

  [DllImport("libglib-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern void g_error_free(nint error);

  public GStreamerH264Pipeline(IReadOnlyList<GStreamerPipeWireSource> sources, int bitrateKbps, int targetFps, int keyframeInterval)
  {
    if (sources.Count == 0) throw new ArgumentException("At least one PipeWire source is required.", nameof(sources));

    gst_init(IntPtr.Zero, IntPtr.Zero);
    string pipelineDescription = BuildPipelineDescription(sources, bitrateKbps, targetFps, keyframeInterval);
    _pipeline = gst_parse_launch(pipelineDescription, out nint error);
    if (_pipeline == IntPtr.Zero)
    {
      // The parse error's message is copied into a managed string before the GError is freed on
      // the next line.
      string parseError = error == IntPtr.Zero ? "unknown GStreamer parse error" : Marshal.PtrToStringUTF8(Marshal.PtrToStructure<GError>(error).Message)!;
      if (error != IntPtr.Zero) g_error_free(error);
      throw new InvalidOperationException("Unable to start the PipeWire H.264 pipeline: " + parseError);
    }

    // The appsink is found by the name given to it in BuildPipelineDescription, so renaming it in
    // one place requires renaming it in the other.
    _sink = gst_bin_get_by_name(_pipeline, "zenrotec_sink");
    if (_sink == IntPtr.Zero) throw new InvalidOperationException("GStreamer H.264 pipeline has no appsink.");
    // A return of 0 means the state change failed; any other result, including an asynchronous
    // change, is accepted.
    if (gst_element_set_state(_pipeline, GstStatePlaying) == 0) throw new InvalidOperationException("GStreamer could not enter PLAYING state.");
  }

  internal static string BuildPipelineDescription(IReadOnlyList<GStreamerPipeWireSource> sources, int bitrateKbps, int targetFps, int keyframeInterval)
  {
    if (sources.Count == 0) throw new ArgumentException("At least one PipeWire source is required.", nameof(sources));

    // Each pad is offset by the smallest X and Y so the canvas starts at 0,0; for sources at X
    // -1920 and X 0, both at Y 0, the pads get xpos 0 and 1920.
    int originX = sources.Min(source => source.X);
    int originY = sources.Min(source => source.Y);
    var composition = new StringBuilder("compositor name=zenrotec_compositor background=black");
    for (int index = 0; index < sources.Count; index++)
    {
      GStreamerPipeWireSource source = sources[index];
      composition.Append($" sink_{index}::xpos={source.X - originX} sink_{index}::ypos={source.Y - originY}");
    }

    for (int index = 0; index < sources.Count; index++)
    {
      GStreamerPipeWireSource source = sources[index];
      // Each PipeWire source is converted to I420 and linked into compositor pad sink_N, where N
      // matches its index in the positioning loop above.
      composition.Append($" pipewiresrc fd={source.FileDescriptor} path={source.NodeId} do-timestamp=true keepalive-time=1000");
      composition.Append($" ! queue ! videoconvert ! video/x-raw,format=I420 ! zenrotec_compositor.sink_{index}");
    }
    composition.Append(" zenrotec_compositor. ! videorate ! video/x-raw,format=I420,framerate=");
    composition.Append(Math.Clamp(targetFps, 1, 60));
    composition.Append("/1 ! x264enc tune=zerolatency speed-preset=ultrafast bitrate=");
    composition.Append(Math.Clamp(bitrateKbps, 250, 50000));
    composition.Append(" key-int-max=");
    // The keyframe interval is capped at two seconds of frames, so at 30 fps a requested 120
    // becomes 60, and a requested 0 becomes 1.
    composition.Append(Math.Clamp(keyframeInterval, 1, Math.Clamp(targetFps, 1, 60) * 2));
    // B-frames are off, and h264parse emits avc-format whole access units with parameter sets
    // repeated at keyframes, which places the decoder configuration in the caps' codec_data field
    // that ExtractCodecData reads.
    composition.Append(" bframes=0 ! h264parse config-interval=-1 ! video/x-h264,stream-format=avc,alignment=au");
    // The appsink keeps at most two samples and drops the oldest when the reader falls behind, so
    // slow polling loses frames rather than blocking the encoder.
    composition.Append(" ! appsink name=zenrotec_sink sync=false max-buffers=2 drop=true");
    return composition.ToString();
  }

  public GStreamerH264Sample? TryReadSample()
  {
    nint sample = gst_app_sink_try_pull_sample(_sink, SamplePollTimeoutNs);
    if (sample == IntPtr.Zero) return null;
    try
    {
      nint buffer = gst_sample_get_buffer(sample);
      if (buffer == IntPtr.Zero) return null;
      nuint size = gst_buffer_get_size(buffer);
      // Empty buffers and any larger than 8 MiB are discarded, which also keeps the checked cast
      // to int in range.
      if (size == 0 || size > 8_388_608) return null;
      byte[] accessUnit = new byte[checked((int)size)];
      if (gst_buffer_extract(buffer, 0, accessUnit, size) != size) return null;
      // Codec data and frame size come from the sample's caps, so they are read while the sample
      // is still referenced.
      nint caps = gst_sample_get_caps(sample);
      byte[]? avcC = ExtractCodecData(caps);
      (int width, int height) = ExtractSize(caps);
      return new GStreamerH264Sample(accessUnit, avcC, width, height);
    }
    finally
    {
      // The pulled sample is released on every path, including the early null returns.
      gst_mini_object_unref(sample);
    }
  }

  internal bool TryForceKeyframe()
  {
    if (_sink == IntPtr.Zero || _forceKeyUnitUnavailable) return false;
    try
    {
      // Requests a keyframe with no specific running time, all headers included and count 0; the
      // event is sent to the appsink and travels upstream toward the encoder.
      nint @event = gst_video_event_new_upstream_force_key_unit(ulong.MaxValue, 1, 0);
      return @event != IntPtr.Zero && gst_element_send_event(_sink, @event) != 0;
    }
    catch (DllNotFoundException)
    {
      _forceKeyUnitUnavailable = true;
      return false;
    }
    catch (EntryPointNotFoundException)
    {
      _forceKeyUnitUnavailable = true;
      return false;
    }
  }

  public void Dispose()
  {
    // The sink handle holds its own reference from the name lookup, so it is released separately
    // from the pipeline.
    if (_sink != IntPtr.Zero)
    {
      gst_object_unref(_sink);
      _sink = IntPtr.Zero;
    }

    if (_pipeline != IntPtr.Zero)
    {
      // The pipeline is moved to the NULL state before its reference is dropped, and zeroed fields
      // make a second Dispose do nothing.
      _ = gst_element_set_state(_pipeline, 1);
      gst_object_unref(_pipeline);
      _pipeline = IntPtr.Zero;
    }
  }

  private static byte[]? ExtractCodecData(nint caps)
  {
    if (caps == IntPtr.Zero) return null;
    // Only the first caps structure is inspected; a missing codec_data field, an empty buffer or
    // one above 1 MiB yields null.
    nint value = gst_structure_get_value(gst_caps_get_structure(caps, 0), "codec_data");
    if (value == IntPtr.Zero) return null;
    nint buffer = g_value_get_boxed(value);
    if (buffer == IntPtr.Zero) return null;
    nuint size = gst_buffer_get_size(buffer);
    if (size == 0 || size > 1_048_576) return null;
    byte[] codecData = new byte[checked((int)size)];
    return gst_buffer_extract(buffer, 0, codecData, size) == size ? codecData : null;
  }

  private static (int Width, int Height) ExtractSize(nint caps)
  {
    if (caps == IntPtr.Zero) return (0, 0);
    nint structure = gst_caps_get_structure(caps, 0);
    // Both width and height must be present; if either is missing, the size is reported as 0 by 0.
    return gst_structure_get_int(structure, "width", out int width) != 0 &&
           gst_structure_get_int(structure, "height", out int height) != 0
      ? (width, height)
      : (0, 0);
  }
}

/// <summary>
/// One encoded access unit, the avcC configuration when the caps carry it, and the frame size,
/// which is 0 by 0 when unknown.
/// </summary>
internal sealed record GStreamerH264Sample(byte[] AccessUnit, byte[]? AvcC, int Width, int Height);
/// <summary>
/// A PipeWire stream given by file descriptor and node id, placed at X,Y on the combined canvas.
/// </summary>
internal sealed record GStreamerPipeWireSource(int FileDescriptor, uint NodeId, int X, int Y);
