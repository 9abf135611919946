/*
 * Prepares and starts a local screen-capture helper for the viewer acting as host. Data flows from
 * a viewer request into an open-session payload, then through capability negotiation, into a
 * quoted command line, and finally into the process launcher together with the resolved helper
 * path and capture backend. Negotiate must run before LaunchHelperProcess, because its result
 * supplies the encoder, frame rate, bitrate and audio flags written into the arguments. The
 * session GUID in "N" form is used both as an argument and as the launcher's relay id, linking the
 * process to the session.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using ZenroTec.Agent.Capture;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Launches ZenroTec.Agent.Capture.exe for Viewer-host screen view.
/// </summary>
internal static class ViewerHostCaptureLaunch
{
    internal static OpenSessionPayload CreateDirectOpenSession(ViewerRequestPayload request)
    {
        // Targets the viewer's own Windows session, the default desktop and all displays; the
        // capability list is copied into a new array, and null becomes an empty array.
        return new OpenSessionPayload
        {
            Mode = "capture",
            CaptureTargetSessionId = Process.GetCurrentProcess().SessionId,
            CaptureDesktop = "default",
            CaptureDisplayMode = "all",
            CaptureCapabilities = request.CaptureCapabilities?.ToArray() ?? Array.Empty<string>(),
            CaptureMaxLongEdge = request.CaptureMaxLongEdge
        };
    }

    internal static Process LaunchHelperProcess(
        string pipeName,
        string inputPipeName,
        Guid sessionId,
        OpenSessionPayload open,
        CaptureNegotiatedPayload negotiated,
        bool secureDesktop = false,
        Action<string>? log = null)
    {
        // Path resolution throws FileNotFoundException when no candidate exists, before any
        // backend or argument work is done.
        var helperPath = ResolveHelperPath();
        var captureBackend = ViewerUacCaptureSupport.ResolveCaptureBackendForHost(secureDesktop);
        var args = BuildHelperArguments(pipeName, inputPipeName, sessionId, open, negotiated, captureBackend, secureDesktop);
        // GetDirectoryName returns null for a root path, in which case the app base directory is
        // used as the working directory.
        var workingDir = Path.GetDirectoryName(helperPath) ?? AppContext.BaseDirectory;

        // The relay id is the same 32-hex-digit "N" string passed as --relay-session, so the
        // launcher's markers and the helper's arguments share one key.
        return ViewerHostCaptureProcessLauncher.Start(helperPath, args, workingDir, secureDesktop, sessionId.ToString("N"), log);
    }

    internal static string ResolveHelperPath()
    {
        const string exeName = "ZenroTec.Agent.Capture.exe";
        // Candidates are the embedded runtime cache, folders beside the app, then bin output
        // folders of a sibling project reached four levels up.
        var candidates = new[]
        {
            ViewerEmbeddedRuntimeCache.AgentCaptureExecutablePath,
            Path.Combine(AppContext.BaseDirectory, "AgentCaptureRuntime", exeName),
            Path.Combine(AppContext.BaseDirectory, exeName),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "ZenroTec.Agent.Capture", "bin", "Debug", "net10.0-windows10.0.19041.0", "win-x64", exeName),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "ZenroTec.Agent.Capture", "bin", "Release", "net10.0-windows10.0.19041.0", "win-x64", exeName),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "ZenroTec.Agent.Capture", "bin", "Debug", "net10.0-windows10.0.19041.0", exeName),
            Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "ZenroTec.Agent.Capture", "bin", "Release", "net10.0-windows10.0.19041.0", exeName)
        };

        string? found = null;
        var foundAt = DateTime.MinValue;
        // The newest existing file by last write time wins, not the first in the list; with strict
        // > a tie keeps the earlier candidate. Example: a cached copy written at time T and a bin
        // copy at T+1 resolves to the bin copy.
        foreach (var candidate in candidates.Select(Path.GetFullPath))
        {
            if (!File.Exists(candidate))
            {
                continue;
            }

            var modified = File.GetLastWriteTimeUtc(candidate);
            if (modified > foundAt)
            {
                foundAt = modified;
                found = candidate;
            }
        }

        // The exception reports the first candidate path, the embedded cache location.
        return found ?? throw new FileNotFoundException("ZenroTec.Agent.Capture.exe not found.", candidates[0]);
    }

    internal static CaptureNegotiatedPayload Negotiate(OpenSessionPayload open)
    {
        // A max long edge of zero or less is passed as null, meaning no size cap for negotiation.
        var negotiated = CaptureNegotiation.Negotiate(
            open.CaptureCapabilities,
            open.CaptureMaxLongEdge > 0 ? open.CaptureMaxLongEdge : null);
        return NormalizeWebrtcNegotiation(negotiated, open.WebrtcSignalingTicket);
    }

    private static CaptureNegotiatedPayload? NormalizeWebrtcNegotiation(CaptureNegotiatedPayload? negotiated, string? signalingTicket)
    {
        if (negotiated is not null)
        {
            // A ticket made only of whitespace counts as absent.
            var peer = signalingTicket is not null && !string.IsNullOrWhiteSpace(signalingTicket);
            // WebRTC is treated as enabled on the agent side; when the decision helper rejects
            // P2P, the flag is cleared on the negotiated object itself, not on a copy.
            if (!CaptureWebrtcAttachDecision.ShouldKeepNegotiatedP2p(agentWebRtcEnabled: true, negotiated.UseWebrtcP2p, ticketPresent: peer))
            {
                negotiated.UseWebrtcP2p = false;
            }
        }

        return negotiated;
    }

    internal static string BuildHelperArguments(
        string pipeName,
        string inputPipeName,
        Guid sessionId,
        OpenSessionPayload open,
        CaptureNegotiatedPayload negotiated,
        string? captureBackend = null,
        bool secureDesktop = false)
    {
        // These five option pairs are always emitted; a blank display mode falls back to "all",
        // and others are trimmed.
        var args = new List<string>
        {
            "--pipe",
            pipeName,
            "--input-pipe",
            inputPipeName,
            "--relay-session",
            sessionId.ToString("N"),
            "--display-mode",
            string.IsNullOrWhiteSpace(open.CaptureDisplayMode) ? "all" : open.CaptureDisplayMode.Trim()
        };

        if (!string.IsNullOrWhiteSpace(open.CaptureDisplayId))
        {
            args.Add("--display-id");
            args.Add(open.CaptureDisplayId.Trim());
        }

        // Geometry is added only when both width and height are positive; left and top are passed
        // as-is and may be zero or negative.
        if (open.CaptureDisplayWidth > 0 && open.CaptureDisplayHeight > 0)
        {
            args.Add("--display-left");
            args.Add(open.CaptureDisplayLeft.ToString());
            args.Add("--display-top");
            args.Add(open.CaptureDisplayTop.ToString());
            args.Add("--display-width");
            args.Add(open.CaptureDisplayWidth.ToString());
            args.Add("--display-height");
            args.Add(open.CaptureDisplayHeight.ToString());
        }

        if (negotiated.MaxLongEdge > 0)
        {
            args.Add("--max-long-edge");
            args.Add(negotiated.MaxLongEdge.ToString());
        }
        // Values equal to the negotiation defaults are left off, so the command line only carries
        // values that differ; for example a TargetFps equal to DefaultTargetFps adds nothing.
        if (negotiated.TargetFps > 0 && negotiated.TargetFps != CaptureNegotiation.DefaultTargetFps)
        {
            args.Add("--target-fps");
            args.Add(negotiated.TargetFps.ToString());
        }
        if (negotiated.MaxBitrateKbps > 0 && negotiated.MaxBitrateKbps != CaptureNegotiation.DefaultMaxBitrateKbps)
        {
            args.Add("--max-bitrate-kbps");
            args.Add(negotiated.MaxBitrateKbps.ToString());
        }
        if (negotiated.GopFrames > 0 && negotiated.GopFrames != CaptureNegotiation.DefaultGopFrames)
        {
            args.Add("--gop-frames");
            args.Add(negotiated.GopFrames.ToString());
        }
        if (negotiated.Backpressure)
        {
            args.Add("--backpressure");
        }
        if (negotiated.FixedQuality)
        {
            args.Add("--fixed-quality");
        }
        // The secure desktop always forces the software encoder; otherwise a blank or "software"
        // encoder adds nothing and any other name is passed trimmed.
        if (secureDesktop)
        {
            args.Add("--encoder");
            args.Add("software");
        }
        else if (!string.IsNullOrWhiteSpace(negotiated.Encoder)
                 && !string.Equals(negotiated.Encoder, "software", StringComparison.OrdinalIgnoreCase))
        {
            args.Add("--encoder");
            args.Add(negotiated.Encoder.Trim());
        }
        // A blank backend or "auto" (any case) adds no --capture-backend option.
        if (!string.IsNullOrWhiteSpace(captureBackend)
            && !string.Equals(captureBackend, "auto", StringComparison.OrdinalIgnoreCase))
        {
            args.Add("--capture-backend");
            args.Add(captureBackend.Trim());
        }

        if (secureDesktop)
        {
            args.Add("--secure-desktop");
        }
        // A positive target session from the payload wins, else the current process session;
        // session 0 is never passed.
        var hostSessionId = open.CaptureTargetSessionId > 0
            ? open.CaptureTargetSessionId
            : Process.GetCurrentProcess().SessionId;
        if (hostSessionId > 0)
        {
            args.Add("--capture-session-id");
            args.Add(hostSessionId.ToString());
        }
        // --host-mode is added on every call, regardless of the other options.
        args.Add("--host-mode");

        if (CaptureNegotiation.IsOpusAudio(negotiated.AudioCodec))
        {
            args.Add("--audio-codec");
            args.Add("opus");
        }

        // Each argument is quoted on its own and joined with single spaces into one command-line
        // string.
        return string.Join(" ", args.Select(QuoteArgument));
    }

    internal static OpenSessionPayload CloneOpenSession(OpenSessionPayload source)
    {
        // Capabilities are copied into a new array so the clone and the source do not share one
        // list; null becomes an empty array.
        return new OpenSessionPayload
        {
            SessionId = source.SessionId,
            ConnectionId = source.ConnectionId,
            ViewerMachineName = source.ViewerMachineName,
            ViewerUserName = source.ViewerUserName,
            ScreenViewGrantToken = source.ScreenViewGrantToken,
            Mode = source.Mode,
            CaptureTargetSessionId = source.CaptureTargetSessionId,
            CaptureDesktop = source.CaptureDesktop,
            CaptureDisplayMode = source.CaptureDisplayMode,
            CaptureDisplayId = source.CaptureDisplayId,
            CaptureDisplayLeft = source.CaptureDisplayLeft,
            CaptureDisplayTop = source.CaptureDisplayTop,
            CaptureDisplayWidth = source.CaptureDisplayWidth,
            CaptureDisplayHeight = source.CaptureDisplayHeight,
            CaptureCapabilities = source.CaptureCapabilities?.ToArray() ?? Array.Empty<string>(),
            CaptureMaxLongEdge = source.CaptureMaxLongEdge,
            WebrtcSignalingTicket = source.WebrtcSignalingTicket
        };
    }

    private static string QuoteArgument(string arg)
    {
        // An empty or null argument becomes a pair of quotes so it still occupies its position on
        // the command line.
        if (string.IsNullOrEmpty(arg))
        {
            return "\"\"";
        }

        // Arguments with no whitespace and no quote, such as pipe names or numbers, are returned
        // unchanged.
        if (!arg.Any(c => char.IsWhiteSpace(c) || c == '"'))
        {
            return arg;
        }

        // Wraps the argument in quotes and escapes inner quotes with a backslash; for example a
        // b"c becomes "a b\"c".
        return "\"" + arg.Replace("\"", "\\\"") + "\"";
    }
}
