using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Capture.Screen;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Session;
using ZenroTec.Protocol.Capture;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

internal sealed class CaptureSessionManager : IServiceCaptureControl
{
    /// <summary>
    /// The helper executable is expected to sit next to this service's binaries.
    /// </summary>
    private const string CaptureExeName = "ZenroTec.Agent.Capture.exe";
    /// <summary>002 CaptureHost.ExitDesktopRestart: the input desktop moved between the user's and the secure one.</summary>
    private const int CaptureExitDesktopRestart = 3;
    private static readonly TimeSpan RequestedRestartDelay = TimeSpan.FromMilliseconds(800);
    private readonly ILogger<CaptureSessionManager> _logger;
    private readonly object _sync = new();
    private readonly ConcurrentDictionary<string, CaptureInstance> _instances =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _restartPending = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _restartDesktopOverrides = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _gdiRecoverySessions = new(StringComparer.OrdinalIgnoreCase);

    public CaptureSessionManager(ILogger<CaptureSessionManager> logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<WindowsSessionDescriptor> ListWindowsSessions()
    {
        return WindowsSessionEnumerator.ListSelectableSessions();
    }

    public CaptureDisplayDescriptor[] ListDisplays()
    {
        return CaptureDisplayLayout.ListDisplays();
    }

    public IReadOnlyCollection<int> GetActiveTargetSessionIds()
    {
        lock (_sync)
        {
            // Read under _sync so the snapshot matches the other state changes. Sessions with an
            // id of zero or less are left out.
            return _instances.Values
                .Select(static x => x.Request.CaptureTargetSessionId)
                .Where(static x => x > 0)
                .Distinct()
                .ToArray();
        }
    }

    public bool TryStart(AgentControlCaptureStartRequest request, out string? error)
    {
        lock (_sync)
        {
            // A fresh external start resets the one-shot safe-mode recovery for this relay
            // session.
            _gdiRecoverySessions.Remove((request.RelaySessionId ?? "").Trim());
            return TryStartCore(request, out error);
        }
    }

    public bool TryRecoverStartup(string relaySessionId, int expectedProcessId, out string? error)
    {
        lock (_sync)
        {
            var key = (relaySessionId ?? "").Trim();
            // The pid check makes a stale failure report from an earlier helper unable to restart
            // or stop a newer one. A pid of zero or less is never accepted.
            if (!_instances.TryGetValue(key, out var current)
                || current.ProcessId != expectedProcessId
                || expectedProcessId <= 0)
            {
                error = "capture_generation_changed";
                return false;
            }

            // A session gets only one recovery attempt per start. The second startup failure stops
            // the helper instead of looping restarts. TryStart and TryStop clear the mark, so an
            // explicit start gets a fresh attempt.
            if (!_gdiRecoverySessions.Add(key))
            {
                TryStopCore(key);
                error = "capture_startup_recovery_exhausted";
                return false;
            }

            // Restarts reuse the stored request, and the GDI flag set just above makes the new
            // helper use safe capture.
            return TryRequestRestartCore(key, captureDesktopOverride: null, out error);
        }
    }

    public bool TryGetTargetSessionId(string relaySessionId, out int targetSessionId)
    {
        targetSessionId = 0;
        if (string.IsNullOrWhiteSpace(relaySessionId))
        {
            return false;
        }

        lock (_sync)
        {
            if (!_instances.TryGetValue(relaySessionId.Trim(), out var instance))
            {
                return false;
            }

            targetSessionId = instance.Request.CaptureTargetSessionId;
            // Success requires a positive stored session id. The out value is still set when this
            // returns false.
            return targetSessionId > 0;
        }
    }

    public bool TryStop(string relaySessionId)
    {
        lock (_sync)
        {
            _gdiRecoverySessions.Remove((relaySessionId ?? "").Trim());
            return TryStopCore(relaySessionId);
        }
    }

    public bool TryRequestRestart(string relaySessionId, out string? error)
    {
        return TryRequestRestart(relaySessionId, captureDesktopOverride: null, out error);
    }

    public bool TryRequestRestart(string relaySessionId, string? captureDesktopOverride, out string? error)
    {
        lock (_sync)
        {
            return TryRequestRestartCore(relaySessionId, captureDesktopOverride, out error);
        }
    }

    private bool TryStartCore(AgentControlCaptureStartRequest request, out string? error)
    {
        error = null;
        var relaySessionId = (request.RelaySessionId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(relaySessionId))
        {
            error = "relay_session_id_required";
            return false;
        }

        // Any existing helper for this relay session is stopped first, even if this start fails
        // later, so one relay session never keeps two helpers.
        TryStopCore(relaySessionId);

        var capturePath = Path.Combine(AppContext.BaseDirectory, CaptureExeName);
        if (!File.Exists(capturePath))
        {
            error = $"capture_helper_missing:{capturePath}";
            return false;
        }

        // The desktop name is normalised to lower case, and a missing value means "default".
        var desktop = (request.CaptureDesktop ?? "default").Trim().ToLowerInvariant();

        var requestedTargetSessionId = request.CaptureTargetSessionId;
        var activeConsoleSessionId = WindowsSessionProcessLauncher.GetActiveConsoleSessionId();
        var availableSessionIds = WindowsSessionProcessLauncher.GetCaptureLaunchableSessionIds();
        // CanUseCaptureSession accepts the active console session, or any session that has a
        // resolvable user SID.
        var targetSessionId = WindowsSessionProcessLauncher.ResolveCaptureLaunchSessionId(
            requestedTargetSessionId,
            activeConsoleSessionId,
            availableSessionIds,
            sessionId => CanUseCaptureSession(sessionId, activeConsoleSessionId));

        // A requested session of zero or less means no preference, so a substitute session is
        // logged only when a specific one was asked for and not used.
        if (requestedTargetSessionId > 0 && targetSessionId != requestedTargetSessionId)
        {
            _logger.LogInformation(
                "Capture target redirected from unavailable session {RequestedSessionId} to usable session {ResolvedSessionId}.",
                requestedTargetSessionId,
                targetSessionId);
        }

        if (targetSessionId <= 0)
        {
            error = "capture_target_session_required";
            return false;
        }

        // The user SID lookup can fail. In that case the helper can run with the SYSTEM token, but
        // only if SYSTEM already has Modify on the folder.
        if (!EnsureSessionPermissionAccess(relaySessionId, targetSessionId, out var forceSystemCaptureToken))
        {
            error = "capture_permission_store_access_denied";
            return false;
        }

        var displayMode = (request.CaptureDisplayMode ?? "all").Trim().ToLowerInvariant();
        var displayId = request.CaptureDisplayId?.Trim() ?? "";
        
        // Pipe names come from the relay session id, so each session's helper gets its own pair of
        // pipes.
        var pipeName = "ZenroTec.Agent.Capture." + relaySessionId;
        var inputPipeName = "ZenroTec.Agent.Capture.Input." + relaySessionId;
        var args = BuildCaptureArguments(
            pipeName,
            inputPipeName,
            relaySessionId,
            displayMode,
            displayId,
            request.CaptureDisplayLeft,
            request.CaptureDisplayTop,
            request.CaptureDisplayWidth,
            request.CaptureDisplayHeight,
            request.CaptureMaxLongEdge,
            request.CaptureTargetFps,
            request.CaptureMaxBitrateKbps,
            request.CaptureGopFrames,
            request.CaptureBackpressure,
            request.CaptureFixedQuality,
            request.CaptureEncoder,
            desktop,
            targetSessionId,
            request.CaptureAudioCodec);
        // After a recovery is requested, the restart runs through TryStartCore and lands here,
        // forcing GDI capture with the software encoder. The same flags added after the normal
        // arguments for that session.
        if (_gdiRecoverySessions.Contains(relaySessionId))
        {
            args += " --capture-backend gdi --encoder software";
        }

        _logger.LogInformation(
            "Starting capture helper relaySession={RelaySessionId} mode={DisplayMode} displayId={DisplayId} bounds={Left},{Top} {Width}x{Height}",
            relaySessionId,
            displayMode,
            string.IsNullOrWhiteSpace(displayId) ? "<all>" : displayId,
            request.CaptureDisplayWidth > 0 ? request.CaptureDisplayLeft : (object)"-",
            request.CaptureDisplayWidth > 0 ? request.CaptureDisplayTop : (object)"-",
            request.CaptureDisplayWidth > 0 ? request.CaptureDisplayWidth : 0,
            request.CaptureDisplayWidth > 0 ? request.CaptureDisplayHeight : 0);

        var started = TryLaunchCaptureProcess(
            capturePath,
            args,
            targetSessionId,
            desktop,
            forceSystemCaptureToken,
            out var pid,
            out error);
        if (!started)
        {
            return false;
        }

        // The instance is recorded only after the process has launched. A failed launch leaves no
        // entry, because the earlier stop already removed the previous one.
        _instances[relaySessionId] = new CaptureInstance(
            pid,
            CreateStoredRequest(
                relaySessionId,
                targetSessionId,
                desktop,
                displayMode,
                displayId,
                request.CaptureDisplayLeft,
                request.CaptureDisplayTop,
                request.CaptureDisplayWidth,
                request.CaptureDisplayHeight,
                request.CaptureMaxLongEdge,
                request.CaptureTargetFps,
                request.CaptureMaxBitrateKbps,
                request.CaptureGopFrames,
                request.CaptureBackpressure,
                request.CaptureFixedQuality,
                request.CaptureEncoder,
                request.CaptureAudioCodec));
        WatchDesktopHandOver(relaySessionId, pid, desktop);

        return true;
    }

    /// <summary>
    /// A helper that exits for a desktop hand-over (a UAC prompt on the secure desktop, or its end)
    /// is started again on the other desktop, unless the session was stopped or restarted meanwhile.
    /// </summary>
    private void WatchDesktopHandOver(string relaySessionId, int processId, string desktop)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                // Held from here, the handle keeps the exit code readable after the exit.
                _ = process.Handle;
                await process.WaitForExitAsync().ConfigureAwait(false);
                lock (_sync)
                {
                    if (process.ExitCode == CaptureExitDesktopRestart
                        && _instances.TryGetValue(relaySessionId, out var current)
                        && current.ProcessId == processId)
                    {
                        TryRequestRestartCore(relaySessionId, desktop == "winlogon" ? "default" : "winlogon", out _);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Capture helper {ProcessId} exit is not watched.", processId);
            }
        });
    }

    private bool TryLaunchCaptureProcess(
        string capturePath,
        string args,
        int targetSessionId,
        string desktop,
        bool forceSystemCaptureToken,
        out int processId,
        out string? error)
    {
        // The winlogon desktop always uses the winlogon launcher, even when the SYSTEM token is
        // forced.
        if (forceSystemCaptureToken
            && !string.Equals(desktop, "winlogon", StringComparison.OrdinalIgnoreCase))
        {
            return WindowsSessionProcessLauncher.TryStartAsSystemInSession(
                targetSessionId,
                capturePath,
                args,
                _logger,
                out processId,
                out error);
        }

        if (!string.Equals(desktop, "winlogon", StringComparison.OrdinalIgnoreCase))
        {
            return WindowsSessionProcessLauncher.TryStartCaptureInSession(
                targetSessionId,
                capturePath,
                args,
                _logger,
                out processId,
                out error);
        }

        return WindowsSessionProcessLauncher.TryStartOnWinlogonDesktop(
            capturePath,
            args,
            _logger,
            out processId,
            out error,
            targetSessionId);
    }

    private bool EnsureSessionPermissionAccess(
        string relaySessionId,
        int targetSessionId,
        out bool forceSystemCaptureToken)
    {
        forceSystemCaptureToken = false;

        try
        {
            var directory = SessionPermissionsPaths.BuildSessionDirectory(relaySessionId);
            Directory.CreateDirectory(directory);

            var directoryInfo = new DirectoryInfo(directory);
            // Inherited rules are included, so Modify granted higher up the tree counts and no
            // explicit rule is added.
            var acl = directoryInfo.GetAccessControl();
            var existingRules = acl
                .GetAccessRules(true, true, typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>();

            SecurityIdentifier userSid;
            if (!WindowsSessionProcessLauncher.TryGetUserSidForSession(targetSessionId, out userSid) || userSid is null)
            {
                var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var systemHasModifyAccess = HasModifyAccess(existingRules, systemSid);
                if (ShouldForceSystemCaptureTokenWhenUserSidUnavailable(
                        userSidAvailable: false,
                        systemHasModifyAccess: systemHasModifyAccess))
                {
                    forceSystemCaptureToken = true;
                    _logger.LogInformation(
                        "Capture permission-store user SID is unavailable for session {TargetSessionId}; using SYSTEM capture token.",
                        targetSessionId);
                    return true;
                }

                _logger.LogWarning(
                    "Cannot grant capture permission-store access for session {TargetSessionId}: user SID is unavailable and SYSTEM has no Modify access.",
                    targetSessionId);
                return false;
            }

            var hasModifyAccess = HasModifyAccess(existingRules, userSid);
            if (hasModifyAccess)
            {
                return true;
            }

            // These rights add up to Modify, which HasModifyAccess checks for, so once this rule
            // exists the next start finds it and skips the write. The rule is inherited by both
            // files and subfolders.
            acl.AddAccessRule(new FileSystemAccessRule(
                userSid,
                FileSystemRights.ListDirectory
                | FileSystemRights.CreateFiles
                | FileSystemRights.AppendData
                | FileSystemRights.ReadExtendedAttributes
                | FileSystemRights.WriteExtendedAttributes
                | FileSystemRights.ExecuteFile
                | FileSystemRights.ReadAttributes
                | FileSystemRights.WriteAttributes
                | FileSystemRights.Delete
                | FileSystemRights.ReadPermissions
                | FileSystemRights.Synchronize,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            directoryInfo.SetAccessControl(acl);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Cannot grant capture permission-store access for relay session {RelaySessionId}.",
                relaySessionId);
            return false;
        }
    }

    internal static bool ShouldForceSystemCaptureTokenWhenUserSidUnavailable(
        bool userSidAvailable,
        bool systemHasModifyAccess)
        => !userSidAvailable && systemHasModifyAccess;

    /// <summary>
    /// Checks whether any Allow rule for the given SID carries the full Modify rights.
    /// </summary>
    private static bool HasModifyAccess(IEnumerable<FileSystemAccessRule> rules, SecurityIdentifier sid)
        => rules.Any(rule =>
            rule.AccessControlType == AccessControlType.Allow
            && rule.IdentityReference.Equals(sid)
            && ((rule.FileSystemRights & FileSystemRights.Modify) == FileSystemRights.Modify));

    private static bool CanUseCaptureSession(int sessionId, int activeConsoleSessionId)
    {
        // The console session is allowed even when no user is logged on, for example at the logon
        // screen.
        return sessionId == activeConsoleSessionId
            || (WindowsSessionProcessLauncher.TryGetUserSidForSession(sessionId, out var userSid)
                && userSid is not null);
    }

    private bool TryStopCore(string? relaySessionId)
    {
        // Null, empty or whitespace keys count as "nothing to stop". Keys are trimmed and compared
        // without regard to case, matching the dictionary comparer.
        var key = (relaySessionId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // The entry is removed before the process is killed, so a failed kill never leaves a stale
        // entry behind.
        if (!_instances.TryRemove(key, out var instance))
        {
            return false;
        }

        _logger.LogInformation(
            "Stopping capture helper relaySession={RelaySessionId} pid={ProcessId}",
            key,
            instance.ProcessId);

        TerminateCaptureProcess(instance.ProcessId);

        _logger.LogInformation(
            "Capture helper stopped relaySession={RelaySessionId} pid={ProcessId}",
            key,
            instance.ProcessId);

        return true;
    }

    private bool TryRequestRestartCore(string? relaySessionId, string? captureDesktopOverride, out string? error)
    {
        error = null;
        var key = (relaySessionId ?? "").Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            error = "relay_session_id_required";
            return false;
        }

        if (!_instances.TryGetValue(key, out var instance))
        {
            error = "capture_not_found";
            return false;
        }

        // While a restart is queued, later requests for the same session return success without
        // queuing a second one. The override from the first request is kept, and the new one is
        // ignored.
        if (!_restartPending.Add(key))
        {
            _logger.LogInformation(
                "Capture helper restart already pending relaySession={RelaySessionId} pid={ProcessId}",
                key,
                instance.ProcessId);
            return true;
        }
        if (string.IsNullOrWhiteSpace(captureDesktopOverride))
        {
            _restartDesktopOverrides.Remove(key);
        }
        else
        {
            _restartDesktopOverrides[key] = captureDesktopOverride.Trim().ToLowerInvariant();
        }

        var requestedProcessId = instance.ProcessId;
        _logger.LogInformation(
            "Capture helper restart requested relaySession={RelaySessionId} pid={ProcessId} captureDesktop={CaptureDesktop}",
            key,
            requestedProcessId,
            string.IsNullOrWhiteSpace(captureDesktopOverride) ? "<unchanged>" : captureDesktopOverride.Trim());

        // The restart runs off the caller's thread. This path holds _sync, and the delayed work
        // takes the same lock again.
        _ = Task.Run(() => RestartCaptureAsync(key, requestedProcessId));
        return true;
    }

    private async Task RestartCaptureAsync(string relaySessionId, int requestedProcessId)
    {
        try
        {
            // The delay happens before the lock is taken, so the pending restart does not block
            // other calls for 800 ms.
            await Task.Delay(RequestedRestartDelay).ConfigureAwait(false);
            lock (_sync)
            {
                if (!_instances.TryGetValue(relaySessionId, out var instance))
                {
                    _logger.LogInformation(
                        "Capture helper restart skipped relaySession={RelaySessionId}: session already closed",
                        relaySessionId);
                    return;
                }

                // If the session was stopped or restarted during the delay, the process is no
                // longer the one the request targeted, and this restart is dropped.
                if (instance.ProcessId != requestedProcessId)
                {
                    _logger.LogInformation(
                        "Capture helper restart skipped relaySession={RelaySessionId}: pid changed from {RequestedPid} to {CurrentPid}",
                        relaySessionId,
                        requestedProcessId,
                        instance.ProcessId);
                    return;
                }

                _logger.LogInformation(
                    "Capture helper restart stopping old process relaySession={RelaySessionId} pid={ProcessId}",
                    relaySessionId,
                    instance.ProcessId);

                TryStopCore(relaySessionId);

                _logger.LogInformation(
                    "Capture helper restart old process stopped relaySession={RelaySessionId} pid={ProcessId}",
                    relaySessionId,
                    instance.ProcessId);

                // The stored request is copied so that applying the desktop override does not
                // change the record of the instance being replaced.
                var request = CloneCaptureRequest(instance.Request);
                if (_restartDesktopOverrides.TryGetValue(relaySessionId, out var captureDesktopOverride))
                {
                    request.CaptureDesktop = captureDesktopOverride;
                    // The override applies to this one restart only. Later restarts reuse whatever
                    // desktop the new instance stored.
                    _restartDesktopOverrides.Remove(relaySessionId);
                }
                var started = TryStartCore(request, out var err);
                if (!started)
                {
                    _logger.LogWarning(
                        "Capture helper restart failed relaySession={RelaySessionId}: {Error}",
                        relaySessionId,
                        err ?? "capture_restart_failed");
                    return;
                }

                if (_instances.TryGetValue(relaySessionId, out var newInstance))
                {
                    _logger.LogInformation(
                        "Capture helper restart spawned relaySession={RelaySessionId} pid={ProcessId}",
                        relaySessionId,
                        newInstance.ProcessId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Capture helper restart background fault for relaySession={RelaySessionId}", relaySessionId);
        }
        finally
        {
            // The pending mark is cleared on every exit path, including early returns and faults,
            // so later restart requests are not silently swallowed.
            lock (_sync)
            {
                _restartPending.Remove(relaySessionId);
            }
        }
    }

    private static string BuildCaptureArguments(
        string pipeName,
        string inputPipeName,
        string relaySessionId,
        string displayMode,
        string displayId,
        int displayLeft,
        int displayTop,
        int displayWidth,
        int displayHeight,
        int maxLongEdge,
        int targetFps,
        int maxBitrateKbps,
        int gopFrames,
        bool backpressure,
        bool fixedQuality,
        string encoder = "software",
        string captureDesktop = "default",
        int captureTargetSessionId = 0,
        string audioCodec = "")
    {
        var args = new List<string>
        {
            "--pipe", pipeName,
            "--input-pipe", inputPipeName,
            "--relay-session", relaySessionId,
            "--display-mode", displayMode
        };
        if (!string.IsNullOrWhiteSpace(displayId))
        {
            args.Add("--display-id");
            args.Add(displayId);
        }

        if (displayWidth > 0 && displayHeight > 0)
        {
            args.Add("--display-left");
            args.Add(displayLeft.ToString());
            args.Add("--display-top");
            args.Add(displayTop.ToString());
            args.Add("--display-width");
            args.Add(displayWidth.ToString());
            args.Add("--display-height");
            args.Add(displayHeight.ToString());
        }

        if (maxLongEdge > 0)
        {
            args.Add("--max-long-edge");
            args.Add(maxLongEdge.ToString());
        }

        // 30 fps, 6000 kbps and 30 GOP frames are not sent. CreateStoredRequest fills in these
        // same values when none are given, and the helper is expected to default to them.
        if (targetFps > 0 && targetFps != 30)
        {
            args.Add("--target-fps");
            args.Add(targetFps.ToString());
        }
        if (maxBitrateKbps > 0 && maxBitrateKbps != 6000)
        {
            args.Add("--max-bitrate-kbps");
            args.Add(maxBitrateKbps.ToString());
        }
        if (gopFrames > 0 && gopFrames != 30)
        {
            args.Add("--gop-frames");
            args.Add(gopFrames.ToString());
        }
        if (backpressure)
        {
            args.Add("--backpressure");
        }
        if (fixedQuality)
        {
            args.Add("--fixed-quality");
        }
        // The winlogon desktop always uses GDI capture with the software encoder and the
        // secure-desktop flag, and the requested encoder is ignored.
        if (string.Equals(captureDesktop, "winlogon", StringComparison.OrdinalIgnoreCase))
        {
            args.Add("--capture-backend");
            args.Add("gdi");
            args.Add("--secure-desktop");
            args.Add("--encoder");
            args.Add("software");
        }
        else if (!string.IsNullOrWhiteSpace(encoder)
                 && !string.Equals(encoder, "software", StringComparison.OrdinalIgnoreCase))
        {
            args.Add("--encoder");
            args.Add(encoder);
        }

        // When no target session is given, the active console session is used. If that is also
        // zero or less, no session argument is passed.
        var desktopTargetSessionId = captureTargetSessionId > 0
            ? captureTargetSessionId
            : WindowsSessionProcessLauncher.GetActiveConsoleSessionId();
        if (desktopTargetSessionId > 0)
        {
            args.Add("--capture-session-id");
            args.Add(desktopTargetSessionId.ToString());
        }

        if (CaptureNegotiation.IsOpusAudio(audioCodec))
        {
            args.Add("--audio-codec");
            args.Add("opus");
        }

        return string.Join(" ", args.Select(QuoteArgument));
    }

    private static string QuoteArgument(string arg)
    {
        if (string.IsNullOrEmpty(arg))
        {
            return "\"\"";
        }

        // Arguments without whitespace or quotes are passed as-is, and the empty string becomes ""
        // so it still counts as one argument.
        if (!arg.Any(c => char.IsWhiteSpace(c) || c == '"'))
        {
            return arg;
        }

        // Windows command-line quoting: a run of backslashes is doubled only when it comes before
        // a quote or the closing quote, and stays literal elsewhere. Example: a\"b becomes
        // "a\\\"b", and a\ b becomes "a\ b".
        var builder = new StringBuilder(arg.Length + 2);
        builder.Append('"');
        var backslashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }

            if (c == '"')
            {
                // Each pending backslash is doubled and one more is added to escape the quote
                // itself, so 2 backslashes followed by a quote come out as 5 backslashes and an
                // escaped quote.
                builder.Append('\\', backslashes * 2 + 1);
                builder.Append('"');
            }
            else
            {
                builder.Append('\\', backslashes);
                builder.Append(c);
            }

            backslashes = 0;
        }

        // Trailing backslashes are doubled so the closing quote is not read as escaped. Example:
        // "C:\dir x\" is written as "C:\dir x\\".
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    private void TerminateCaptureProcess(int processId)
    {
        if (processId <= 0)
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(processId);
            if (process.HasExited)
            {
                return;
            }

            // The whole process tree is killed, so any children the helper started exit with it.
            process.Kill(entireProcessTree: true);
            if (!process.WaitForExit(3000))
            {
                _logger.LogWarning(
                    "Capture helper process {ProcessId} did not exit within 3 seconds after Kill.",
                    processId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Capture helper process {ProcessId} is already stopped.", processId);
        }
    }

    private static AgentControlCaptureStartRequest CreateStoredRequest(
        string relaySessionId,
        int targetSessionId,
        string desktop,
        string displayMode,
        string displayId,
        int displayLeft,
        int displayTop,
        int displayWidth,
        int displayHeight,
        int maxLongEdge,
        int targetFps,
        int maxBitrateKbps,
        int gopFrames,
        bool backpressure,
        bool fixedQuality,
        string encoder,
        string? audioCodec = null)
    {
        return new AgentControlCaptureStartRequest
        {
            RelaySessionId = relaySessionId,
            CaptureTargetSessionId = targetSessionId,
            CaptureDesktop = desktop,
            CaptureDisplayMode = displayMode,
            CaptureDisplayId = displayId,
            CaptureDisplayLeft = displayLeft,
            CaptureDisplayTop = displayTop,
            CaptureDisplayWidth = displayWidth,
            CaptureDisplayHeight = displayHeight,
            CaptureMaxLongEdge = maxLongEdge,
            CaptureTargetFps = targetFps > 0 ? targetFps : 30,
            CaptureMaxBitrateKbps = maxBitrateKbps > 0 ? maxBitrateKbps : 6000,
            CaptureGopFrames = gopFrames > 0 ? gopFrames : 30,
            CaptureBackpressure = backpressure,
            CaptureFixedQuality = fixedQuality,
            CaptureEncoder = string.IsNullOrWhiteSpace(encoder) ? "software" : encoder.Trim(),
            CaptureAudioCodec = CaptureNegotiation.IsOpusAudio(audioCodec) ? "opus" : ""
        };
    }

    private static AgentControlCaptureStartRequest CloneCaptureRequest(AgentControlCaptureStartRequest request)
    {
        return new AgentControlCaptureStartRequest
        {
            RelaySessionId = request.RelaySessionId,
            CaptureTargetSessionId = request.CaptureTargetSessionId,
            CaptureDesktop = request.CaptureDesktop,
            CaptureDisplayMode = request.CaptureDisplayMode,
            CaptureDisplayId = request.CaptureDisplayId,
            CaptureDisplayLeft = request.CaptureDisplayLeft,
            CaptureDisplayTop = request.CaptureDisplayTop,
            CaptureDisplayWidth = request.CaptureDisplayWidth,
            CaptureDisplayHeight = request.CaptureDisplayHeight,
            CaptureMaxLongEdge = request.CaptureMaxLongEdge,
            CaptureTargetFps = request.CaptureTargetFps,
            CaptureMaxBitrateKbps = request.CaptureMaxBitrateKbps,
            CaptureGopFrames = request.CaptureGopFrames,
            CaptureBackpressure = request.CaptureBackpressure,
            CaptureFixedQuality = request.CaptureFixedQuality,
            CaptureEncoder = request.CaptureEncoder,
            CaptureAudioCodec = request.CaptureAudioCodec
        };
    }

    private sealed record CaptureInstance(
        int ProcessId,
        AgentControlCaptureStartRequest Request);
}
