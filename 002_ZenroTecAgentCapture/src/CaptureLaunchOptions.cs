/*
 * Holds the capture helper's launch settings and builds them from the command line. Parse walks
 * args once, keeping the last value seen for each switch. It returns null unless the pipe, input
 * pipe and relay session are all non-blank, and otherwise fills every unset setting with a
 * default. The resulting init-only object feeds two paths: ResolveTargetSessionId picks the
 * Windows session to capture, and ToNegotiatedPayload turns the encoding settings into the
 * protocol's negotiated capture payload.
 */
using System;
using System.Diagnostics;
using ZenroTec.Agent.Capture.Screen;

namespace ZenroTec.Agent.Capture;

internal sealed class CaptureLaunchOptions
{
    /// <summary>
    /// Parse trims the three required names and refuses blank ones, so an instance built by Parse
    /// has non-blank values here.
    /// </summary>
    public required string PipeName { get; init; }
    public required string InputPipeName { get; init; }
    public required string RelaySessionId { get; init; }
    /// <summary>
    /// These defaults repeat the fallbacks used in Parse (all, 1920, 30, 6000, 30, software), so
    /// change both places together.
    /// </summary>
    public string CaptureDisplayMode { get; init; } = "all";
    public string CaptureDisplayId { get; init; } = "";
    /// <summary>
    /// Left and top may be zero or negative; only width and height decide whether fixed bounds
    /// exist.
    /// </summary>
    public int CaptureDisplayLeft { get; init; }
    public int CaptureDisplayTop { get; init; }
    public int CaptureDisplayWidth { get; init; }
    public int CaptureDisplayHeight { get; init; }
    public int MaxLongEdge { get; init; } = 1920;
    public int TargetFps { get; init; } = 30;
    public int MaxBitrateKbps { get; init; } = 6000;
    public int GopFrames { get; init; } = 30;
    public bool BackpressureEnabled { get; init; }
    public bool FixedQuality { get; init; }
    public string CaptureBackend { get; init; } = "auto";
    public bool SecureDesktop { get; init; }
    public bool HostMode { get; init; }
    /// <summary>
    /// Zero means the switch was not passed, and ResolveTargetSessionId then falls back to the
    /// current process session.
    /// </summary>
    public int CaptureTargetSessionId { get; init; }
    public string Encoder { get; init; } = "software";
    /// <summary>
    /// Parse leaves this as either "opus" or empty, and that decides whether the payload gets audio
    /// settings.
    /// </summary>
    public string AudioCodec { get; init; } = "";
    /// <summary>Default on; pass <c>--no-direct-d3d-texture</c> to turn it off.</summary>
    public bool UseDirectD3DTexture { get; init; } = true;
    /// <summary>Default on; pass <c>--no-move-rects</c> to turn it off.</summary>
    public bool EnableMoveRects { get; init; } = true;
    /// <summary>Default on; pass <c>--no-hw-stats</c> to turn it off.</summary>
    public bool EnableHwStats { get; init; } = true;

    /// <summary>
    /// Both sizes must be positive: width 1920 with height 0 gives false, as does the default of 0
    /// by 0.
    /// </summary>
    public bool HasFixedBounds => CaptureDisplayWidth > 0 && CaptureDisplayHeight > 0;

    /// <summary>Uses the Host launch argument first;
    /// falls back to the current process session only if the argument is missing.</summary>
    public int ResolveTargetSessionId()
    {
        // Negative values are treated like the unset 0, so --capture-session-id -1 also resolves
        // to the helper's own session.
        if (CaptureTargetSessionId <= 0)
        {
            return Process.GetCurrentProcess().SessionId;
        }

        return CaptureTargetSessionId;
    }

    public ZenroTec.Protocol.Capture.CaptureNegotiatedPayload ToNegotiatedPayload()
    {
        // Codec and profile are fixed to h264 baseline, and the numeric settings pass through
        // unchanged. Each of the four audio fields takes its protocol default only when
        // IsOpusAudio accepts the codec; otherwise all four are 0.
        return new ZenroTec.Protocol.Capture.CaptureNegotiatedPayload
        {
            VideoCodec = "h264",
            Profile = "baseline",
            MaxLongEdge = MaxLongEdge,
            TargetFps = TargetFps,
            MaxBitrateKbps = MaxBitrateKbps,
            GopFrames = GopFrames,
            Backpressure = BackpressureEnabled,
            FixedQuality = FixedQuality,
            Encoder = Encoder,
            AudioCodec = AudioCodec,
            AudioSampleRate = ZenroTec.Protocol.Capture.CaptureNegotiation.IsOpusAudio(AudioCodec) ? ZenroTec.Protocol.Capture.CaptureNegotiation.DefaultAudioSampleRate : 0,
            AudioChannels = ZenroTec.Protocol.Capture.CaptureNegotiation.IsOpusAudio(AudioCodec) ? ZenroTec.Protocol.Capture.CaptureNegotiation.DefaultAudioChannels : 0,
            AudioFrameSizeSamples = ZenroTec.Protocol.Capture.CaptureNegotiation.IsOpusAudio(AudioCodec) ? ZenroTec.Protocol.Capture.CaptureNegotiation.DefaultAudioFrameSizeSamples : 0,
            AudioBitrateBps = ZenroTec.Protocol.Capture.CaptureNegotiation.IsOpusAudio(AudioCodec) ? ZenroTec.Protocol.Capture.CaptureNegotiation.DefaultAudioBitrateBps : 0,
        };
    }

    public static CaptureLaunchOptions? Parse(string[] args)
    {
        // Each switch fills one nullable local. A null after the loop means the switch never
        // appeared, and the final object turns that into a default.
        string? pipeName = null;
        string? inputPipeName = null;
        string? relaySessionId = null;
        string? displayMode = null;
        string? displayId = null;
        int? displayLeft = null;
        int? displayTop = null;
        int? displayWidth = null;
        int? displayHeight = null;
        int? maxLongEdge = null;
        int? targetFps = null;
        int? maxBitrateKbps = null;
        int? gopFrames = null;
        bool backpressureEnabled = false;
        bool fixedQuality = false;
        string? captureBackend = null;
        bool secureDesktop = false;
        bool hostMode = false;
        int? captureTargetSessionId = null;
        string? encoder = null;
        string? audioCodec = null;
        // Performance flags default ON; the explicit --no-* switches below turn them off.
        bool useDirectD3dTexture = true;
        bool enableMoveRects = true;
        bool enableHwStats = true;

        // Switch names match case-insensitively and unknown tokens are skipped. A repeated switch
        // overwrites the earlier value, so --target-fps 15 --target-fps 60 yields 60.
        for (var i = 0; i < args.Length; i++)
        {
            // A value switch in last position fails the i + 1 check, so the switch is ignored and
            // the loop ends.
            if (string.Equals(args[i], "--pipe", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                pipeName = args[++i];
                continue;
            }

            if (string.Equals(args[i], "--input-pipe", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                inputPipeName = args[++i];
                continue;
            }

            if (string.Equals(args[i], "--relay-session", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                relaySessionId = args[++i];
                continue;
            }

            if (string.Equals(args[i], "--display-mode", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                displayMode = args[++i];
                continue;
            }

            if (string.Equals(args[i], "--display-id", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                displayId = args[++i];
                continue;
            }

            // For numeric switches the ++i runs before TryParse, so a non-numeric value is
            // consumed even when parsing fails. That token is then tested against the switches
            // checked after this one. For example, --display-left --backpressure leaves
            // displayLeft unset but still turns backpressure on, because the failed value falls
            // through to that later check.
            if (string.Equals(args[i], "--display-left", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var dl))
            {
                displayLeft = dl;
                continue;
            }

            if (string.Equals(args[i], "--display-top", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var dt))
            {
                displayTop = dt;
                continue;
            }

            if (string.Equals(args[i], "--display-width", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var dw))
            {
                displayWidth = dw;
                continue;
            }

            if (string.Equals(args[i], "--display-height", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var dh))
            {
                displayHeight = dh;
                continue;
            }

            if (string.Equals(args[i], "--max-long-edge", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var mle))
            {
                maxLongEdge = mle;
                continue;
            }

            if (string.Equals(args[i], "--target-fps", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var tf))
            {
                targetFps = tf;
                continue;
            }

            if (string.Equals(args[i], "--max-bitrate-kbps", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var mb))
            {
                maxBitrateKbps = mb;
                continue;
            }

            if (string.Equals(args[i], "--gop-frames", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var gf))
            {
                gopFrames = gf;
                continue;
            }

            // Flag switches take no value and can only turn their setting on.
            if (string.Equals(args[i], "--backpressure", StringComparison.OrdinalIgnoreCase))
            {
                backpressureEnabled = true;
                continue;
            }

            if (string.Equals(args[i], "--fixed-quality", StringComparison.OrdinalIgnoreCase))
            {
                fixedQuality = true;
                continue;
            }

            if (string.Equals(args[i], "--capture-backend", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                captureBackend = args[++i];
                continue;
            }

            if (string.Equals(args[i], "--secure-desktop", StringComparison.OrdinalIgnoreCase))
            {
                secureDesktop = true;
                continue;
            }

            if (string.Equals(args[i], "--host-mode", StringComparison.OrdinalIgnoreCase))
            {
                hostMode = true;
                continue;
            }

            if (string.Equals(args[i], "--capture-session-id", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length &&
                int.TryParse(args[++i], out var captureSessionIdArg))
            {
                captureTargetSessionId = captureSessionIdArg;
                continue;
            }

            if (string.Equals(args[i], "--encoder", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                encoder = args[++i];
                continue;
            }

            if (string.Equals(args[i], "--audio-codec", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                audioCodec = args[++i];
                continue;
            }

            // The --no-* flags can only turn their feature off; this parser has no switch that
            // turns it back on.
            if (string.Equals(args[i], "--no-direct-d3d-texture", StringComparison.OrdinalIgnoreCase))
            {
                useDirectD3dTexture = false;
                continue;
            }

            if (string.Equals(args[i], "--no-move-rects", StringComparison.OrdinalIgnoreCase))
            {
                enableMoveRects = false;
                continue;
            }

            if (string.Equals(args[i], "--no-hw-stats", StringComparison.OrdinalIgnoreCase))
            {
                enableHwStats = false;
                continue;
            }
        }

        // Only these three are required, and a whitespace-only value counts as missing and makes
        // Parse return null.
        if (string.IsNullOrWhiteSpace(pipeName) ||
            string.IsNullOrWhiteSpace(inputPipeName) ||
            string.IsNullOrWhiteSpace(relaySessionId))
        {
            return null;
        }

        // Numbers are taken as given without range checks, so --target-fps 0 yields TargetFps 0.
        // Strings are trimmed except encoder, and the backend name goes through
        // CaptureScreenBackend.Normalize. Any audio codec that IsOpusAudio accepts is stored as
        // "opus", and anything else as empty.
        return new CaptureLaunchOptions
        {
            PipeName = pipeName.Trim(),
            InputPipeName = inputPipeName.Trim(),
            RelaySessionId = relaySessionId.Trim(),
            CaptureDisplayMode = string.IsNullOrWhiteSpace(displayMode) ? "all" : displayMode.Trim(),
            CaptureDisplayId = displayId?.Trim() ?? "",
            CaptureDisplayLeft = displayLeft ?? 0,
            CaptureDisplayTop = displayTop ?? 0,
            CaptureDisplayWidth = displayWidth ?? 0,
            CaptureDisplayHeight = displayHeight ?? 0,
            MaxLongEdge = maxLongEdge ?? 1920,
            TargetFps = targetFps ?? 30,
            MaxBitrateKbps = maxBitrateKbps ?? 6000,
            GopFrames = gopFrames ?? 30,
            BackpressureEnabled = backpressureEnabled,
            FixedQuality = fixedQuality,
            CaptureBackend = CaptureScreenBackend.Normalize(captureBackend),
            SecureDesktop = secureDesktop,
            HostMode = hostMode,
            CaptureTargetSessionId = captureTargetSessionId ?? 0,
            Encoder = encoder ?? "software",
            AudioCodec = ZenroTec.Protocol.Capture.CaptureNegotiation.IsOpusAudio(audioCodec) ? "opus" : "",
            UseDirectD3DTexture = useDirectD3dTexture,
            EnableMoveRects = enableMoveRects,
            EnableHwStats = enableHwStats,
        };
    }
}
