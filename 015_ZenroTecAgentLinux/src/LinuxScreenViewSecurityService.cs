/*
 * Keeps the agent's screen-view security policy in sync with the portal and mirrors pending
 * approval requests into the notifier, for both a background loop and control commands. The hosted
 * service runs one forced sync at startup and then a non-forced refresh every two seconds. Command
 * handlers reuse the same refresh, and a semaphore serializes all of them. A signature string of
 * the last accepted policy stops unchanged policies from being resent. A separate static class
 * checks rollout flags, installed helper binaries and session properties to decide whether screen
 * view or the file manager can run for a user session.
 */
using ZenroTec.Agent.Control;
using ZenroTec.Portal.Client;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Linux;

internal sealed class LinuxScreenViewSecurityService
{
    private readonly LinuxAgentNotifier _notifier;
    private readonly IAgentPlatformServices _platform;
    private readonly ILogger<LinuxScreenViewSecurityService> _logger;
    /// <summary>
    /// Single-slot lock so background ticks and command-triggered refreshes do not overlap inside
    /// RefreshAsync, which is the only place that reads and writes _lastSyncedSignature.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    /// <summary>
    /// Signature of the last policy the portal accepted; it changes only after a successful sync,
    /// so a failed sync is retried on the next refresh.
    /// </summary>
    private string _lastSyncedSignature = "";

    public LinuxScreenViewSecurityService(
        LinuxAgentNotifier notifier,
        IAgentPlatformServices platform,
        ILogger<LinuxScreenViewSecurityService> logger)
    {
        _notifier = notifier;
        _platform = platform;
        _logger = logger;
    }

    /// <summary>
    /// Refreshes first so the returned status reflects the latest pending approvals. RefreshAsync
    /// swallows non-cancellation errors, so this still reports Ok when the portal was unreachable.
    /// </summary>
    public async Task<AgentControlResponse> RefreshCommandAsync(bool forcePolicySync, CancellationToken cancellationToken)
    {
        await RefreshAsync(forcePolicySync, cancellationToken).ConfigureAwait(false);
        var options = LinuxAgentOptionsLoader.Load();
        return new AgentControlResponse
        {
            Ok = true,
            Message = "ok",
            Status = _notifier.GetStatus(options, _platform)
        };
    }

    /// <summary>
    /// Listing is only a non-forced refresh; pending items reach the caller through the notifier
    /// status rather than a separate list.
    /// </summary>
    public Task<AgentControlResponse> ListPendingApprovalsAsync(CancellationToken cancellationToken)
        => RefreshCommandAsync(forcePolicySync: false, cancellationToken);

    public async Task<AgentControlResponse> ResolveApprovalAsync(
        string attemptId,
        bool approve,
        CancellationToken cancellationToken)
    {
        // A null or blank id normalizes to an empty string and is rejected before any portal call.
        var normalizedAttemptId = attemptId?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(normalizedAttemptId))
        {
            return new AgentControlResponse
            {
                Ok = false,
                Message = "Не указан идентификатор запроса подтверждения."
            };
        }

        var options = LinuxAgentOptionsLoader.Load();
        // Without the internal API key no client is built, and the failure response carries no
        // Status.
        if (!AgentBillingSettings.HasInternalApiKey(options))
        {
            return new AgentControlResponse
            {
                Ok = false,
                Message = "Не настроен ключ Portal API."
            };
        }

        try
        {
            var client = new AgentScreenViewSecurityClient(options, Microsoft.Extensions.Logging.Abstractions.NullLogger<AgentScreenViewSecurityClient>.Instance);
            var agentId = _platform.GetAgentId();
            // Actor recorded with the decision; for host "ws01" and user "root" it becomes
            // "ws01\root".
            var actor = $"{Environment.MachineName}\\{Environment.UserName}";
            var result = approve
                ? await client.ApproveAsync(agentId, normalizedAttemptId, actor, cancellationToken).ConfigureAwait(false)
                : await client.RejectAsync(agentId, normalizedAttemptId, actor, cancellationToken).ConfigureAwait(false);

            // Refreshing after the decision lets the resolved attempt drop out of the pending list
            // before the status is read.
            await RefreshAsync(forcePolicySync: false, cancellationToken).ConfigureAwait(false);
            return new AgentControlResponse
            {
                Ok = result.Ok,
                Message = string.IsNullOrWhiteSpace(result.Message) ? (approve ? "approved" : "rejected") : result.Message,
                Status = _notifier.GetStatus(options, _platform)
            };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates to the caller. Any other failure, including client
            // construction, becomes an Ok=false response with the exception message appended.
            _logger.LogWarning(ex, "Failed to resolve Linux Screen View approval {AttemptId}.", normalizedAttemptId);
            return new AgentControlResponse
            {
                Ok = false,
                Message = "Не удалось отправить решение: " + ex.Message
            };
        }
    }

    public async Task RefreshAsync(bool forcePolicySync, CancellationToken cancellationToken)
    {
        // WaitAsync throws on cancellation before the try is entered, so Release is reached only
        // after the lock was actually taken.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var options = LinuxAgentOptionsLoader.Load();
            if (!AgentBillingSettings.HasInternalApiKey(options))
            {
                // Clearing the list keeps earlier requests from lingering in the notifier once the
                // key is removed.
                _notifier.SetPendingScreenViewApprovals([]);
                return;
            }

            var agentId = _platform.GetAgentId();
            var policy = options.ScreenViewSecurityPolicy;
            var client = new AgentScreenViewSecurityClient(options, Microsoft.Extensions.Logging.Abstractions.NullLogger<AgentScreenViewSecurityClient>.Instance);
            var signature = BuildPolicySignature(policy);
            // Syncs when forced, as at startup, or when any signed field differs from the last
            // accepted signature.
            if (forcePolicySync || !string.Equals(signature, _lastSyncedSignature, StringComparison.Ordinal))
            {
                var synced = await client.SyncPolicyAsync(agentId, policy, cancellationToken).ConfigureAwait(false);
                if (synced.Ok)
                    _lastSyncedSignature = signature;
            }

            // Pending approvals are fetched only when the AgentApproval bit is set in
            // RequiredFlags; otherwise the list is cleared.
            var approvalRequired = ((ScreenViewSecurityFactors)policy.RequiredFlags).HasFlag(ScreenViewSecurityFactors.AgentApproval);
            if (!approvalRequired)
            {
                _notifier.SetPendingScreenViewApprovals([]);
                return;
            }

            var pending = await client.ListPendingApprovalsAsync(agentId, cancellationToken).ConfigureAwait(false);
            // On a non-Ok listing the previous pending list stays as it was.
            if (pending.Ok)
                _notifier.SetPendingScreenViewApprovals(pending.Items);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Logged at debug level; failures leave notifier state unchanged, and the next
            // two-second tick tries again.
            _logger.LogDebug(ex, "Failed to refresh Linux Screen View security state.");
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Fields joined with '|' in a fixed order; a change in any of them, including password or PIN
    /// material, yields a new string and forces a resync.
    /// </summary>
    private static string BuildPolicySignature(ScreenViewSecurityPolicy policy)
        =>
        $"{policy.RequiredFlags}|{policy.PasswordHash}|{policy.PasswordSalt}|{policy.PasswordIterations}|{policy.ApprovalTimeoutSeconds}|{policy.AllowedPortalUsersRaw}|{policy.PinSecret}|{policy.PinDigits}|{policy.PinPeriodSeconds}";
}

internal sealed class LinuxScreenViewSecurityHostedService : BackgroundService
{
    private readonly LinuxScreenViewSecurityService _service;

    public LinuxScreenViewSecurityHostedService(LinuxScreenViewSecurityService service)
    {
        _service = service;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _service.RefreshAsync(forcePolicySync: true, stoppingToken).ConfigureAwait(false);
        // Cancelling stoppingToken makes WaitForNextTickAsync throw and ends the loop. Ticks
        // missed during a slow refresh are not queued up.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false))
            await _service.RefreshAsync(forcePolicySync: false, stoppingToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Each check returns false with a human-readable reason; on success reason is set to null despite
/// its non-nullable type.
/// </summary>
internal static class LinuxSessionHostAvailability
{
    private const string SessionHostPath = "/opt/zenrotec-agent/ZenroTec.Agent.Linux.SessionHost";
    private const string FileHelperPath = "/opt/zenrotec-agent/ZenroTec.Agent.Linux.FileHelper";

    public static bool IsScreenViewAvailable(LinuxUserSessionInfo session, out string reason)
    {
        // Screen view needs every session-host condition first, and the media stack is checked
        // last.
        if (!CanStartSessionHost(session, out reason))
            return false;
        if (!LinuxScreenViewRuntimePrerequisites.HasMediaStack())
        {
            reason = "PipeWire/GStreamer H.264 components are not installed.";
            return false;
        }

        reason = null!;
        return true;
    }

    public static bool CanStartSessionHost(LinuxUserSessionInfo session, out string reason)
    {
        // Options are reloaded on each call, so a rollout flag change applies without a restart.
        if (!LinuxAgentOptionsLoader.Load().LinuxScreenViewEnabled)
        {
            reason = "Linux Screen View is disabled by the rollout flag.";
            return false;
        }
        if (!File.Exists(SessionHostPath))
        {
            reason = "Linux session host is not installed.";
            return false;
        }
        // Compared case-insensitively: "Wayland" or "X11" pass, while any other session type
        // fails.
        if (!string.Equals(session.SessionType, "wayland", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(session.SessionType, "x11", StringComparison.OrdinalIgnoreCase))
        {
            reason = "The desktop session is neither Wayland nor X11.";
            return false;
        }
        // Both the D-Bus address and the runtime directory must be present; either one missing
        // fails the check.
        if (string.IsNullOrWhiteSpace(session.DbusSessionBusAddress) || string.IsNullOrWhiteSpace(session.XdgRuntimeDir))
        {
            reason = "The user D-Bus session is not ready.";
            return false;
        }
        if (!LinuxScreenViewRuntimePrerequisites.HasPortalBackend(null))
        {
            reason = "The GNOME xdg-desktop-portal backend is not installed.";
            return false;
        }

        reason = null!;
        return true;
    }

    public static bool IsFileManagerAvailable(LinuxUserSessionInfo session, out string reason)
    {
        if (!LinuxAgentOptionsLoader.Load().LinuxFileManagerEnabled)
        {
            reason = "Linux File Manager is disabled by the rollout flag.";
            return false;
        }
        if (!File.Exists(FileHelperPath))
        {
            reason = "Linux File Manager helper is not installed.";
            return false;
        }
        // A set path whose directory does not exist is rejected, as is a blank one.
        if (string.IsNullOrWhiteSpace(session.HomeDirectory) || !Directory.Exists(session.HomeDirectory))
        {
            reason = "The active user home directory is not available.";
            return false;
        }

        reason = null!;
        return true;
    }
}
