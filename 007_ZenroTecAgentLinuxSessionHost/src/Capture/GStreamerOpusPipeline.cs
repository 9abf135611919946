/*
 * Captures the default audio monitor through PulseAudio, or any source description passed to
 * BuildPipelineDescription, converts it to 16-bit little-endian PCM at the negotiated default rate
 * and channel count, encodes it to Opus and returns packets through an appsink. The constructor
 * parses and starts the pipeline, callers poll TryReadPacket without blocking, and Dispose stops
 * the pipeline and releases its native references.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Agent.Linux.SessionHost.Capture;

/// <summary>Linux 仮想出力ミックス用の Opus エンコーダ。source は PipeWire / PulseAudio のどちらでも指定できる。</summary>
internal sealed class GStreamerOpusPipeline : IDisposable
{
  /// <summary>
  /// Numeric value of the GStreamer PLAYING state; Dispose passes 1, the NULL state.
  /// </summary>
  private const int GstStatePlaying = 4;

  private nint _pipeline;
  private nint _sink;

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern void gst_init(nint argc, nint argv);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_parse_launch([MarshalAs(UnmanagedType.LPUTF8Str)] string pipelineDescription, out nint error);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern int gst_element_set_state(nint element, int state);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_bin_get_by_name(nint bin, [MarshalAs(UnmanagedType.LPUTF8Str)] string name);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_sample_get_buffer(nint sample);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nuint gst_buffer_get_size(nint buffer);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nuint gst_buffer_extract(nint buffer, nuint offset, [Out] byte[] destination, nuint size);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern void gst_object_unref(nint instance);

  [DllImport("libgstreamer-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern void gst_mini_object_unref(nint miniObject);

  [DllImport("libgstapp-1.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern nint gst_app_sink_try_pull_sample(nint appSink, ulong timeout);

  [DllImport("libglib-2.0.so.0", CallingConvention = CallingConvention.Cdecl)]
  private static extern void g_error_free(nint error);

  public GStreamerOpusPipeline()
  {
    gst_init(IntPtr.Zero, IntPtr.Zero);
    string pipelineDescription = BuildPipelineDescription();
    _pipeline = gst_parse_launch(pipelineDescription, out nint error);
    if (_pipeline == IntPtr.Zero)
    {
      string parseError = error == IntPtr.Zero ? "unknown GStreamer parse error" : Marshal.PtrToStringUTF8(Marshal.PtrToStructure<GError>(error).Message)!;
      if (error != IntPtr.Zero) g_error_free(error);
      throw new InvalidOperationException("Unable to start the Pulse/PipeWire Opus pipeline: " + parseError);
    }
    // Must match the appsink name written by BuildPipelineDescription.
    _sink = gst_bin_get_by_name(_pipeline, "zenrotec_audio_sink");
    if (_sink == IntPtr.Zero) throw new InvalidOperationException("GStreamer Opus pipeline has no appsink.");
    if (gst_element_set_state(_pipeline, GstStatePlaying) == 0) throw new InvalidOperationException("GStreamer audio pipeline could not enter PLAYING state.");
  }

  /// <summary>
  /// The default monitor source captures what the default output is playing, and
  /// provide-clock=false keeps pulsesrc from supplying the pipeline clock.
  /// </summary>
  internal static string BuildPipelineDescription() => BuildPipelineDescription("pulsesrc device=@DEFAULT_MONITOR@ provide-clock=false");

  /// <summary>
  /// The source text is prepended verbatim, so it must end in an element that can link to
  /// audioconvert; each Opus packet covers 20 ms, and the appsink holds up to eight packets,
  /// dropping the oldest when polling lags.
  /// </summary>
  internal static string BuildPipelineDescription(string source) => string.Concat(
    source,
    " ! audioconvert ! audioresample ",
    $"! audio/x-raw,format=S16LE,rate={CaptureNegotiation.DefaultAudioSampleRate},channels={CaptureNegotiation.DefaultAudioChannels} ",
    $"! opusenc bitrate={CaptureNegotiation.DefaultAudioBitrateBps} frame-size=20 audio-type=generic ",
    "! appsink name=zenrotec_audio_sink sync=false max-buffers=8 drop=true");

  public byte[]? TryReadPacket()
  {
    // A timeout of 0 makes this a non-blocking poll, so null means either that no packet is
    // waiting or that the packet was rejected below.
    nint sample = gst_app_sink_try_pull_sample(_sink, 0);
    if (sample == IntPtr.Zero) return null;
    try
    {
      nint buffer = gst_sample_get_buffer(sample);
      if (buffer == IntPtr.Zero) return null;
      nuint size = gst_buffer_get_size(buffer);
      // Empty packets and any above 16 KiB are dropped, which keeps the checked cast to int in
      // range.
      if (size == 0 || size > 16_384) return null;
      byte[] packet = new byte[checked((int)size)];
      return gst_buffer_extract(buffer, 0, packet, size) == size ? packet : null;
    }
    finally
    {
      // The pulled sample is released on every path, including the early returns.
      gst_mini_object_unref(sample);
    }
  }

  public void Dispose()
  {
    // The sink reference from the name lookup is released first; the pipeline is then set to the
    // NULL state before its own release, and zeroed fields make repeated Dispose calls do nothing.
    if (_sink != IntPtr.Zero)
    {
      gst_object_unref(_sink);
      _sink = IntPtr.Zero;
    }
    if (_pipeline != IntPtr.Zero)
    {
      _ = gst_element_set_state(_pipeline, 1);
      gst_object_unref(_pipeline);
      _pipeline = IntPtr.Zero;
    }
  }
}
