/*
 * Restarts the gnome-remote-desktop systemd unit as a root-only, one-shot command and prints one
 * status code to stdout. The exit code is 0 only for the success code. RunAsync passes real
 * dependencies into ExecuteAsync: a check for Linux with uid 0, a credential lock and a process
 * runner. ExecuteAsync takes the lock, reads the unit's ActiveState, runs try-restart only when
 * the unit is active, and then reads the state again. All three systemctl calls share one
 * 10-second deadline linked to the caller's token, and a timeout maps to a "state unknown" code
 * rather than a plain failure.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZenroTec.Agent.Linux;

internal static class GnomeRdpRefreshCommand
{
    internal const string CommandName = "gnome-rdp-refresh-credentials";
    internal const string SuccessCode = "refresh_completed_identity_unverified";

    /// <summary>
    /// Checks only the first argument; ExecuteAsync later rejects extra arguments.
    /// </summary>
    internal static bool IsRequested(string[] args) =>
        args.Length > 0 && args[0] == CommandName;

    public static async Task<int> RunAsync(string[] args)
    {
        string code;
        try
        {
            code = await ExecuteAsync(
                args,
                static () => OperatingSystem.IsLinux() && GnomeRdpNativePty.GetEffectiveUserId() == 0,
                GnomeRdpCredentialLock.TryAcquire,
                new GnomeRdpProcessRunner()).ConfigureAwait(false);
        }
        catch
        {
            // Fallback so an exception escaping ExecuteAsync still prints a code and gives exit 1.
            code = "refresh_failed";
        }

        Console.Out.WriteLine(code);
        return code == SuccessCode ? 0 : 1;
    }

    internal static async Task<string> ExecuteAsync(
        string[] args,
        Func<bool> isRoot,
        Func<IDisposable?> acquireLock,
        IGnomeRdpProcessRunner runner,
        CancellationToken token = default)
    {
        try
        {
            // The root check runs before argument validation, so a non-root caller with bad
            // arguments gets root_required.
            if (!isRoot())
                return "root_required";
            if (args.Length != 1 || args[0] != CommandName)
                return "invalid_arguments";
            // A null lock means the lock is held elsewhere; a non-null lock is disposed on every
            // return path, including both catch blocks.
            using var writerLock = acquireLock();
            if (writerLock is null)
                return "credential_busy";
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 10 seconds cover the state read, the restart and the second state read together,
            // not each call.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            var state = await StateAsync(runner, deadline.Token).ConfigureAwait(false);
            if (state.Code != "ok") return FailureCode(state.Code);
            // An inactive or failed unit is reported without a restart attempt.
            if (state.Output.Trim() is "inactive" or "failed") return "refresh_service_inactive";
            if (state.Output.Trim() != "active") return "refresh_service_state_unknown";
            var restart = await runner.RunAsync(
                "/usr/bin/systemctl",
                ["--no-ask-password", "try-restart", "gnome-remote-desktop.service"],
                deadline.Token).ConfigureAwait(false);
            if (restart.Code != "ok") return FailureCode(restart.Code);
            var after = await StateAsync(runner, deadline.Token).ConfigureAwait(false);
            if (after.Code != "ok") return FailureCode(after.Code);
            // Example: the restart returns ok but the second read gives "activating", so the
            // result is refresh_service_not_active.
            return after.Output.Trim() == "active" ? SuccessCode : "refresh_service_not_active";
        }
        catch (OperationCanceledException)
        {
            return "refresh_timeout_state_unknown";
        }
        catch
        {
            return "refresh_failed";
        }
    }

    private static Task<GnomeRdpProcessResult> StateAsync(
        IGnomeRdpProcessRunner runner,
        CancellationToken token) =>
        runner.RunAsync(
            "/usr/bin/systemctl",
            ["--no-ask-password", "show", "--property=ActiveState", "--value", "gnome-remote-desktop.service"],
            token);

    /// <summary>
    /// Runner codes probe_timeout and cancelled leave the outcome unknown; every other non-ok code
    /// counts as a plain failure.
    /// </summary>
    private static string FailureCode(string code) =>
        code is "probe_timeout" or "cancelled"
            ? "refresh_timeout_state_unknown"
            : "refresh_failed";
}
