/*
 * Starts and stops the file helper process for one relay session inside a Linux desktop user's
 * session. Start validates the relay id and the pipe name and token, picks the desktop session and
 * checks that the file manager can run there. It then grants the desktop user access to the helper
 * socket and asks the launcher to start the helper. Stop only forwards the simple-form relay id to
 * the launcher. No state is kept between calls, and failures come back as Ok = false with a
 * message code.
 */
using System.Linq;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Linux;

internal sealed class LinuxFileHelperSessionManager
{
    private readonly LinuxSessionProcessLauncher _sessionLauncher;
    private readonly Microsoft.Extensions.Logging.ILogger<LinuxFileHelperSessionManager> _logger;

    public LinuxFileHelperSessionManager(
        LinuxSessionProcessLauncher sessionLauncher,
        Microsoft.Extensions.Logging.ILogger<LinuxFileHelperSessionManager> logger)
    {
        this._sessionLauncher = sessionLauncher;
        this._logger = logger;
    }

    public ZenroTec.Agent.Control.AgentControlResponse Start(ZenroTec.Agent.Control.AgentControlFileHelperStartRequest request)
    {
        // Guid.Empty is rejected along with unparsable ids, and both the pipe name and the token
        // must pass IsSafePipeValue.
        if (request is null ||
            !Guid.TryParse(request.RelaySessionId, out var relaySessionId) ||
            relaySessionId == Guid.Empty ||
            !IsSafePipeValue(request.PipeName) ||
            !IsSafePipeValue(request.PipeToken))
        {
            return new ZenroTec.Agent.Control.AgentControlResponse { Ok = false, Message = "invalid_file_helper_request" };
        }

        // With a desktop id, only the exact ordinal match is taken, whether or not it is
        // available. Without one, the first displayed session where the file manager is available
        // is chosen.
        var session = this._sessionLauncher.GetActiveGraphicalSessions(requireDisplay: true)
            .FirstOrDefault(candidate =>
                !string.IsNullOrWhiteSpace(request.DesktopSessionId)
                    ? string.Equals(candidate.SessionId, request.DesktopSessionId, StringComparison.Ordinal)
                    : LinuxSessionHostAvailability.IsFileManagerAvailable(
                        candidate,
                        out _));
        if (session is null)
        {
            return new ZenroTec.Agent.Control.AgentControlResponse
            {
                Ok = false,
                Message = "user_session_required"
            };
        }

        // Needed for the explicit-id path, whose match has not yet been checked for availability.
        // The check's own message is returned when it provides one.
        if (!LinuxSessionHostAvailability.IsFileManagerAvailable(
                session,
                out var unavailableMessage))
        {
            return new ZenroTec.Agent.Control.AgentControlResponse
            {
                Ok = false,
                Message = unavailableMessage ?? "file_helper_unavailable"
            };
        }

        try
        {
            // Access is granted before the helper starts; a failure here ends the call without
            // launching anything.
            Agent.FileHelper.FileHelperPipeNames.GrantUnixSocketToUser(
                request.PipeName,
                session.UserId);
        }
        catch (Exception exception)
        {
            this._logger.LogWarning(
                exception,
                "Unable to grant file-helper socket access for relay {RelaySessionId}",
                relaySessionId);
            return new ZenroTec.Agent.Control.AgentControlResponse
            {
                Ok = false,
                Message = "file_helper_socket_access_failed"
            };
        }

        // The launcher's error text is returned as the message when it gives one.
        if (!this._sessionLauncher.TryStartFileHelperInSession(
                session,
                request,
                out var error))
        {
            this._logger.LogWarning(
                "Unable to start Linux file helper for relay {RelaySessionId} in session {DesktopSessionId}: {Error}",
                relaySessionId,
                session.SessionId,
                error);
            return new ZenroTec.Agent.Control.AgentControlResponse
            {
                Ok = false,
                Message = error ?? "file_helper_start_failed"
            };
        }

        return new ZenroTec.Agent.Control.AgentControlResponse { Ok = true, Message = "file_helper_started" };
    }

    /// <summary>
    /// Stops the user-session helper for one relay session.
    /// </summary>
    public ZenroTec.Agent.Control.AgentControlResponse Stop(string relaySessionId)
    {
        // No session lookup is needed. The launcher is addressed only by the 32-hex-digit form of
        // the relay id, so hyphenated input stops the same helper.
        if (!Guid.TryParse(relaySessionId, out var relay) || relay == Guid.Empty)
        {
            return new ZenroTec.Agent.Control.AgentControlResponse { Ok = false, Message = "invalid_file_helper_session" };
        }

        this._sessionLauncher.StopFileHelperInSession(relay.ToString("N"));

        return new ZenroTec.Agent.Control.AgentControlResponse { Ok = true, Message = "file_helper_stopped" };
    }

    /// <summary>
    /// Rejects null, blank, anything over 512 characters, or any control character. For example, a
    /// value ending in a newline fails.
    /// </summary>
    private static bool IsSafePipeValue(string? value)
        => !string.IsNullOrWhiteSpace(value) &&
           value.Length <= 512 &&
           value.All(character => !char.IsControl(character));
}
