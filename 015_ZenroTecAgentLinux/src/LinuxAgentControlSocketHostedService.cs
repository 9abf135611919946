/*
 * Runs two Unix domain socket listeners as a hosted background service. One is a control socket
 * that only its owner can open; the other is a status socket that other local users can open
 * unless the terminal-only option is set. Each connection carries one line of JSON, which is
 * parsed into a request and routed by its lower-cased command name to the injected session,
 * capture, chat, account and security services, then answered with one line of JSON. Both sockets
 * share one dispatcher, and a readOnly flag from the listener limits what the status socket may
 * run. Options are reloaded on every request, and the socket files are removed before binding and
 * again on shutdown.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ZenroTec.Agent.Control;
using ZenroTec.Agent.Core;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Linux;

internal sealed class LinuxAgentControlSocketHostedService : BackgroundService
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching, so requests are
    /// read and responses written in camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Supplies the full status, the connection registry and session kicking; most handlers report
    /// its fresh status after making a change.
    /// </summary>
    private readonly LinuxAgentNotifier _notifier;
    private readonly IAgentPlatformServices _platform;
    private readonly IAgentPathLayout _layout;
    private readonly LinuxSessionProcessLauncher _sessionLauncher;
    private readonly LinuxScreenViewSecurityService _screenViewSecurity;
    private readonly LinuxAccountBindingService _accountBinding;
    private readonly LinuxCaptureSessionManager _captureSessions;
    private readonly LinuxCaptureChatService _captureChat;
    private readonly LinuxFileHelperSessionManager _fileHelperSessions;
    private readonly GnomeRdpPreparationService _gnomeRdp;
    private readonly ILogger<LinuxAgentControlSocketHostedService> _logger;

    public LinuxAgentControlSocketHostedService(
        LinuxAgentNotifier notifier,
        IAgentPlatformServices platform,
        IAgentPathLayout layout,
        LinuxSessionProcessLauncher sessionLauncher,
        LinuxScreenViewSecurityService screenViewSecurity,
        LinuxAccountBindingService accountBinding,
        LinuxCaptureSessionManager captureSessions,
        LinuxCaptureChatService captureChat,
        LinuxFileHelperSessionManager fileHelperSessions,
        GnomeRdpPreparationService gnomeRdp,
        ILogger<LinuxAgentControlSocketHostedService> logger)
    {
        _notifier = notifier;
        _platform = platform;
        _layout = layout;
        _sessionLauncher = sessionLauncher;
        _screenViewSecurity = screenViewSecurity;
        _accountBinding = accountBinding;
        _captureSessions = captureSessions;
        _captureChat = captureChat;
        _fileHelperSessions = fileHelperSessions;
        _gnomeRdp = gnomeRdp;
        _logger = logger;
    }

    /// <summary>
    /// Both listeners run until stoppingToken fires, and the shared finally removes both socket
    /// files even if one listener fails.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The directory comes from the control socket path; the fallback applies only if
        // GetDirectoryName returns null.
        var directory = Path.GetDirectoryName("/run/zenrotec-agent/control.sock") ?? "/run";
        // Read once at startup, so a change to the terminal-only option affects the status
        // socket's file mode only after a restart.
        var terminalOnly = LinuxAgentOptionsLoader.Load().LinuxTerminalOnly;
        Directory.CreateDirectory(directory);
        TrySetDirectoryMode(directory);
        // Binding a Unix socket fails if its path already exists, so files left over from an
        // earlier run are removed first.
        TryDeleteSocket("/run/zenrotec-agent/control.sock");
        TryDeleteSocket("/run/zenrotec-agent/status.sock");

        try
        {
            await Task.WhenAll(
                RunListenerAsync("/run/zenrotec-agent/control.sock", false, stoppingToken),
                RunListenerAsync("/run/zenrotec-agent/status.sock", true, stoppingToken, terminalOnly)).ConfigureAwait(false);
        }
        finally
        {
            TryDeleteSocket("/run/zenrotec-agent/control.sock");
            TryDeleteSocket("/run/zenrotec-agent/status.sock");
        }
    }

    /// <summary>
    /// Binds the socket, sets its file mode and accepts clients until cancellation; each client is
    /// served on its own task, so a slow client never holds up the accept loop.
    /// </summary>
    private async Task RunListenerAsync(string socketPath, bool readOnly, CancellationToken stoppingToken, bool terminalOnly = false)
    {
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(socketPath));
        // The mode is set after Bind, because Bind creates the socket file, and before Listen, so
        // the mode is in place before clients can queue.
        TrySetSocketMode(socketPath, readOnly, terminalOnly);
        listener.Listen(8);

        while (!stoppingToken.IsCancellationRequested)
        {
            Socket? client = null;
            try
            {
                client = await listener.AcceptAsync(stoppingToken).ConfigureAwait(false);
                // Ownership of the socket passes to ServeClientAsync here; clearing client keeps
                // the catch blocks from disposing a socket that task now owns.
                var accepted = client;
                client = null;
                // The task is not awaited; ServeClientAsync catches and logs its own errors, so
                // nothing escapes from it unobserved.
                _ = ServeClientAsync(accepted, readOnly, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                client?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                client?.Dispose();
                _logger.LogWarning(ex, "Linux agent {Endpoint} socket request failed.", readOnly ? "status" : "control");
                // The short pause keeps a repeating accept error from spinning the loop. If
                // stopping is requested during the pause, the delay throws and ends this listener.
                await Task.Delay(200, stoppingToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Wraps the socket in a stream that owns it, so closing the stream after the single reply ends
    /// the connection. Errors are logged with the endpoint name, and cancellation during shutdown
    /// is swallowed.
    /// </summary>
    private async Task ServeClientAsync(Socket client, bool readOnly, CancellationToken stoppingToken)
    {
        try
        {
            await using var stream = new NetworkStream(client, ownsSocket: true);
            await HandleClientAsync(stream, readOnly, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Linux agent {Endpoint} socket request failed.", readOnly ? "status" : "control");
        }
        finally
        {
            client.Dispose();
        }
    }

    /// <summary>
    /// Handles exactly one request per connection: it reads one line, replies with one line, and
    /// returns. Exceptions other than JsonException propagate to ServeClientAsync, so the client
    /// then gets no reply.
    /// </summary>
    private async Task HandleClientAsync(Stream stream, bool readOnly, CancellationToken cancellationToken)
    {
        // leaveOpen keeps the reader and writer from closing the shared stream; ServeClientAsync
        // closes it.
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        // The encoder writes no byte order mark, so the reply begins directly with JSON, and
        // AutoFlush sends the line without an explicit flush.
        await using var writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false), leaveOpen: true)
        {
            AutoFlush = true
        };

        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
        AgentControlResponse response;
        if (string.IsNullOrWhiteSpace(line))
        {
            // An empty or whitespace-only line, or a connection closed before any line arrives
            // (null), is answered with an error instead of being parsed.
            response = new AgentControlResponse { Ok = false, Message = "Пустой запрос." };
        }
        else
        {
            try
            {
                // A line holding the JSON literal null deserializes to null; the null check in
                // DispatchAsync turns that into the same error as malformed JSON.
                var request = JsonSerializer.Deserialize<AgentControlRequest>(line, JsonOptions);
                response = await DispatchAsync(request!, readOnly, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                response = new AgentControlResponse { Ok = false, Message = "Неверный формат запроса." };
            }
        }

        await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOptions)).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps a request to a handler and returns its task. Handlers that finish synchronously are
    /// wrapped with Task.FromResult so every branch has the same type.
    /// </summary>
    private Task<AgentControlResponse> DispatchAsync(AgentControlRequest request, bool readOnly, CancellationToken cancellationToken)
    {
        if (request is null)
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = "Неверный формат запроса." });
        }

        // Options are loaded fresh for each request, so saved changes show up on the next call
        // without a restart.
        var options = LinuxAgentOptionsLoader.Load();
        // The command is trimmed and lower-cased, so " Get_Status " matches "get_status"; a
        // missing command becomes empty and falls through to the unknown-command reply.
        var command = request.Command?.Trim().ToLowerInvariant() ?? string.Empty;
        // On the status socket every command is first checked against the allow-list, so the
        // switch below only sees permitted commands on that socket.
        if (readOnly && !IsPublicCommandAllowed(command, request))
        {
            return Task.FromResult(new AgentControlResponse
            {
                Ok = false,
                Message = "Команда недоступна на публичном endpoint."
            });
        }

        // Guarded arms must stay above their unguarded twins: "get_status" and "stop_capture" on
        // the status socket take the reduced or local variants first. "get_private_status" and
        // "get_options" are blocked on the status socket by the allow-list, so they only run on
        // the control socket.
        return command switch
        {
            "get_gnome_rdp_status" => _gnomeRdp.GetStatusAsync(options, cancellationToken),
            "get_status" when readOnly => Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "ok",
                Status = GetPublicStatus(options)
            }),
            "get_status" => Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "ok",
                Status = _notifier.GetStatus(options, _platform)
            }),
            "get_private_status" when !readOnly => Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "ok",
                Status = WithDesktopSessionIds(_notifier.GetStatus(options, _platform))
            }),
            "list_windows_sessions" => Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "ok",
                WindowsSessions = Array.Empty<Protocol.WindowsSessionDescriptor>(),
                Displays = Array.Empty<Protocol.CaptureDisplayDescriptor>()
            }),
            "list_desktop_sessions" => Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "ok",
                DesktopSessions = _sessionLauncher.GetActiveGraphicalSessions(true)
                    .Select(BuildDesktopSessionDescriptor)
                    .ToArray()
            }),
            "refresh_screen_view_security" => _screenViewSecurity.RefreshCommandAsync(true, CancellationToken.None),
            "list_pending_screen_view_approvals" => _screenViewSecurity.ListPendingApprovalsAsync(CancellationToken.None),
            "approve_screen_view" => _screenViewSecurity.ResolveApprovalAsync(request.AttemptId, approve: true, CancellationToken.None),
            "reject_screen_view" => _screenViewSecurity.ResolveApprovalAsync(request.AttemptId, approve: false, CancellationToken.None),
            "bind_account" => _accountBinding.BindAsync(request.BindCode, CancellationToken.None),
            "unbind_account" => _accountBinding.UnbindAsync(CancellationToken.None),
            "refresh_account_binding" => _accountBinding.RefreshAsync(CancellationToken.None),
            "rotate_screen_access_code" => _accountBinding.RotateScreenAccessCodeAsync(CancellationToken.None),
            "enroll_device" => _accountBinding.EnrollDeviceAsync(request.EnrollmentRequestId, request.EnrollmentApprovalCode, CancellationToken.None),
            "ensure_account_cloud" => DispatchEnsureAccountCloudAsync(options),
            "start_capture" => Task.FromResult(_captureSessions.Start(request.Capture)),
            "restart_capture" => Task.FromResult(_captureSessions.Restart(request.SessionId)),
            "stop_capture" when readOnly => StopLocalCaptureAsync(request),
            "stop_capture" => Task.FromResult(_captureSessions.Stop(request.SessionId)),
            "get_capture_chat_state" => Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "ok",
                ChatState = _captureChat.GetState(request.DesktopSessionId)
            }),
            "mark_capture_chat_read" => Task.FromResult(MarkCaptureChatRead(request.DesktopSessionId)),
            "post_capture_chat_message" => _captureChat.PostAsync(
                request.DesktopSessionId,
                request.ChatSenderName,
                request.ChatText,
                CancellationToken.None),
            "start_file_helper" => Task.FromResult(_fileHelperSessions.Start(request.FileHelper)),
            "stop_file_helper" => Task.FromResult(_fileHelperSessions.Stop(request.SessionId)),
            "kick_session" => DispatchKickAsync(request, options),
            "register_connection" => DispatchRegisterConnectionAsync(request, options),
            "revoke_connection" => DispatchConnectionStateChangeAsync(request, options, (registry, connectionId) => registry.Revoke(connectionId)),
            "allow_connection" => DispatchConnectionStateChangeAsync(request, options, (registry, connectionId) => registry.Allow(connectionId)),
            "delete_connection" => DispatchConnectionStateChangeAsync(request, options, (registry, connectionId) => registry.Delete(connectionId)),
            "save_options" => DispatchSaveOptionsAsync(request),
            "save_reconnect_options" => DispatchSaveReconnectOptionsAsync(request),
            "save_public_settings" => DispatchSavePublicSettingsAsync(request),
            "get_options" when !readOnly => DispatchGetOptionsAsync(options),
            _ => Task.FromResult(new AgentControlResponse { Ok = false, Message = "Неизвестная команда: " + request.Command })
        };
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so there are three alternatives. The status and
    /// registration commands pass on name alone. The three chat commands also need the desktop
    /// session and chat token to be authorized. "stop_capture" also needs
    /// LinuxCaptureControlAuthorization to approve, given whether the capture belongs to that
    /// desktop session.
    /// </summary>
    private bool IsPublicCommandAllowed(string command, AgentControlRequest request)
    {
        return command is "get_status" or "get_gnome_rdp_status" or "register_connection"
            || command is "get_capture_chat_state" or "mark_capture_chat_read" or "post_capture_chat_message"
                && _captureChat.IsUserSessionAuthorized(request.DesktopSessionId, request.ChatSessionToken)
            || command == "stop_capture"
                && LinuxCaptureControlAuthorization.IsPublicStopAllowed(request,
                    _captureSessions.BelongsToDesktop(request.SessionId, request.DesktopSessionId),
                    _captureChat.IsUserSessionAuthorized);
    }

    /// <summary>
    /// Stops the capture, then kicks the matching session; the reply's Ok is replaced by the kick
    /// result, so it is true only if the kick succeeded.
    /// </summary>
    private async Task<AgentControlResponse> StopLocalCaptureAsync(AgentControlRequest request)
    {
        var response = _captureSessions.Stop(request.SessionId);
        response.Ok = await _notifier.TryKickAsync(request.SessionId).ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// Remote input is offered exactly when screen view is available. UnavailableReason takes the
    /// screen-view reason first, then the file-manager reason, then an empty string. IsActive is
    /// always true because the list comes from the launcher's active graphical sessions.
    /// </summary>
    private static DesktopSessionDescriptor BuildDesktopSessionDescriptor(LinuxUserSessionInfo session)
    {
        var supportsScreenView = LinuxSessionHostAvailability.IsScreenViewAvailable(
            session, out var screenUnavailableReason);
        var supportsFileManager = LinuxSessionHostAvailability.IsFileManagerAvailable(
            session, out var fileManagerUnavailableReason);
        return new DesktopSessionDescriptor
        {
            SessionId = session.SessionId,
            UserName = session.UserName,
            UserId = session.UserId,
            SessionType = session.SessionType,
            Display = session.Display,
            IsActive = true,
            SupportsScreenView = supportsScreenView,
            SupportsRemoteInput = supportsScreenView,
            SupportsFileManager = supportsFileManager,
            UnavailableReason = screenUnavailableReason ?? fileManagerUnavailableReason ?? ""
        };
    }

    /// <summary>
    /// The read mark is applied before the state is taken, so the returned chat state already
    /// reflects it.
    /// </summary>
    private AgentControlResponse MarkCaptureChatRead(string? desktopSessionId)
    {
        _captureChat.MarkRead(desktopSessionId);
        return new AgentControlResponse
        {
            Ok = true,
            Message = "ok",
            ChatState = _captureChat.GetState(desktopSessionId)
        };
    }

    /// <summary>
    /// Registers the account cloud connection, then returns a status taken afterwards so the caller
    /// sees the result.
    /// </summary>
    private Task<AgentControlResponse> DispatchEnsureAccountCloudAsync(AgentOptions options)
    {
        _notifier.EnsureAccountCloudConnectionRegistered();
        return Task.FromResult(new AgentControlResponse
        {
            Ok = true,
            Message = "account_cloud_registered",
            Status = _notifier.GetStatus(options, _platform)
        });
    }

    /// <summary>
    /// Builds the full status, reduces it with CreatePublicStatus, and then fills in each capture's
    /// desktop session id.
    /// </summary>
    private AgentServiceStatusDto GetPublicStatus(AgentOptions options)
        => WithDesktopSessionIds(LinuxAgentNotifier.CreatePublicStatus(_notifier.GetStatus(options, _platform), options));

    /// <summary>Each capture session names the desktop session it shows (whose chat the desktop app and panel show).</summary>
    private AgentServiceStatusDto WithDesktopSessionIds(AgentServiceStatusDto status)
    {
        foreach (var session in status.ActiveSessions)
        {
            session.DesktopSessionId = _captureSessions.GetDesktopSessionId(session.SessionId);
        }
        return status;
    }

    private Task<AgentControlResponse> DispatchKickAsync(AgentControlRequest request, AgentOptions options)
    {
        return DispatchKickCoreAsync(request, options);
    }

    /// <summary>
    /// Ok and the message both follow the kick result; an unknown session id gives Ok false with
    /// "invalid_session_id". The status is taken after the kick.
    /// </summary>
    private async Task<AgentControlResponse> DispatchKickCoreAsync(AgentControlRequest request, AgentOptions options)
    {
        var kicked = await _notifier.TryKickAsync(request.SessionId).ConfigureAwait(false);
        return new AgentControlResponse
        {
            Ok = kicked,
            Message = kicked ? "kicked" : "invalid_session_id",
            Status = _notifier.GetStatus(options, _platform)
        };
    }

    private Task<AgentControlResponse> DispatchGetOptionsAsync(AgentOptions options)
    {
        try
        {
            return Task.FromResult(new AgentControlResponse { Ok = true, Message = "ok", Options = options });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = "Не удалось прочитать параметры: " + ex.Message });
        }
    }

    /// <summary>
    /// Saves the provided options as admin options and reports a status built from options reloaded
    /// after the save, so it reflects what was written.
    /// </summary>
    private Task<AgentControlResponse> DispatchSaveOptionsAsync(AgentControlRequest request)
    {
        if (request.Options is null)
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = "Параметры не переданы." });
        }

        try
        {
            AgentOptionsStore.SaveAdminOptions(request.Options, _layout);
            return Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "saved",
                Status = _notifier.GetStatus(LinuxAgentOptionsLoader.Load(), _platform)
            });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = ex.Message });
        }
    }

    /// <summary>
    /// Checks the screen-view security and reconnect settings first, then merges them into freshly
    /// loaded options and saves them. RequiredFlags may hold only the four known factor bits, and
    /// the reconnect bounds must satisfy 0 &lt; min &lt;= max. For example, min 1000 with max 500
    /// is rejected.
    /// </summary>
    private Task<AgentControlResponse> DispatchSavePublicSettingsAsync(AgentControlRequest request)
    {
        var update = request.PublicSettings;
        if (update is null || update.ReconnectMinMs <= 0 || update.ReconnectMaxMs < update.ReconnectMinMs
            || update.ApprovalTimeoutSeconds <= 0 || (update.RequiredFlags & ~(int)(ScreenViewSecurityFactors.AgentApproval
                | ScreenViewSecurityFactors.Password
                | ScreenViewSecurityFactors.PortalUser
                | ScreenViewSecurityFactors.PinCode)) != 0)
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = "Некорректные параметры." });
        }

        try
        {
            // The policy object belongs to the freshly loaded options. The early returns below
            // leave without saving, so changes already made to it are discarded.
            var options = LinuxAgentOptionsLoader.Load();
            var policy = options.ScreenViewSecurityPolicy;
            var requirements = (ScreenViewSecurityFactors)update.RequiredFlags;
            // A temporary policy is used only to parse the raw portal-user text with the same
            // rules the stored policy uses.
            var allowedPortalUsers = new ScreenViewSecurityPolicy
            {
                AllowedPortalUsersRaw = update.AllowedPortalUsersRaw ?? ""
            }.GetAllowedPortalUsers();
            if (requirements.HasFlag(ScreenViewSecurityFactors.PortalUser) && allowedPortalUsers.Length == 0)
            {
                return Task.FromResult(new AgentControlResponse
                {
                    Ok = false,
                    Message = "Укажите хотя бы один email."
                });
            }
            // When a password is required, a non-blank new password replaces the stored hash, salt
            // and iteration count. Without one, the stored values must already be complete, or the
            // save is refused.
            if (requirements.HasFlag(ScreenViewSecurityFactors.Password))
            {
                if (!string.IsNullOrWhiteSpace(update.NewPassword))
                {
                    // The new password is trimmed before hashing, so leading and trailing spaces
                    // are not part of it.
                    var password = ScreenViewPasswordHasher.HashPassword(update.NewPassword.Trim());
                    policy.PasswordHash = password.Hash;
                    policy.PasswordSalt = password.Salt;
                    policy.PasswordIterations = password.Iterations;
                }
                if (string.IsNullOrWhiteSpace(policy.PasswordHash)
                    || string.IsNullOrWhiteSpace(policy.PasswordSalt)
                    || policy.PasswordIterations <= 0)
                {
                    return Task.FromResult(new AgentControlResponse
                    {
                        Ok = false,
                        Message = "Укажите новый пароль."
                    });
                }
            }
            else
            {
                // When the password factor is off, the stored hash, salt and iteration count are
                // cleared.
                policy.PasswordHash = "";
                policy.PasswordSalt = "";
                policy.PasswordIterations = 0;
            }
            // A PIN secret is generated only if the factor is required and none exists yet; an
            // existing secret is kept, even when the factor is off.
            if (requirements.HasFlag(ScreenViewSecurityFactors.PinCode) && string.IsNullOrWhiteSpace(policy.PinSecret))
            {
                policy.PinSecret = ScreenViewPinCode.GenerateSecret();
            }
            // Digits and period are normalized on every save, whether or not the PIN factor is
            // required.
            policy.PinDigits = ScreenViewPinCode.NormalizeDigits(policy.PinDigits);
            policy.PinPeriodSeconds = ScreenViewPinCode.NormalizePeriodSeconds(policy.PinPeriodSeconds);
            policy.RequiredFlags = update.RequiredFlags;
            policy.ApprovalTimeoutSeconds = update.ApprovalTimeoutSeconds;
            // The portal-user list is stored only while that factor is required; otherwise it is
            // replaced with an empty list.
            policy.SetAllowedPortalUsers(requirements.HasFlag(ScreenViewSecurityFactors.PortalUser)
                ? allowedPortalUsers
                : []);
            options.ReconnectMinMs = update.ReconnectMinMs;
            options.ReconnectMaxMs = update.ReconnectMaxMs;
            AgentOptionsStore.SaveAdminOptions(options, _layout);
            return Task.FromResult(new AgentControlResponse { Ok = true, Message = "saved" });
        }
        catch
        {
            return Task.FromResult(new AgentControlResponse
            {
                Ok = false,
                Message = "Не удалось сохранить настройки службы."
            });
        }
        finally
        {
            // Once the try block is entered, the plaintext new password is removed from the
            // request on every exit, including the early returns and the failure path.
            update.NewPassword = null;
        }
    }

    /// <summary>
    /// Both bounds must be present and positive, and max must not be less than min; equal values
    /// such as 2000 and 2000 are accepted. Options come from
    /// AgentOptionsStore.LoadEffectiveOptions, and only the two reconnect values change before
    /// saving.
    /// </summary>
    private Task<AgentControlResponse> DispatchSaveReconnectOptionsAsync(AgentControlRequest request)
    {
        if (request.ReconnectMinMs is null
            || request.ReconnectMaxMs is null
            || request.ReconnectMinMs.Value <= 0
            || request.ReconnectMaxMs.Value <= 0
            || request.ReconnectMaxMs.Value < request.ReconnectMinMs.Value)
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = "Некорректные интервалы переподключения." });
        }

        try
        {
            var options = AgentOptionsStore.LoadEffectiveOptions(_layout);
            options.ReconnectMinMs = request.ReconnectMinMs.Value;
            options.ReconnectMaxMs = request.ReconnectMaxMs.Value;
            AgentOptionsStore.SaveAdminOptions(options, _layout);
            return Task.FromResult(new AgentControlResponse { Ok = true, Message = "saved" });
        }
        catch (Exception ex)
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = ex.Message });
        }
    }

    /// <summary>
    /// Needs an item with a non-blank ConnectionId, which it passes to the registry's AddOrReplace.
    /// The returned status is taken afterwards, and failures are logged with that id.
    /// </summary>
    private Task<AgentControlResponse> DispatchRegisterConnectionAsync(AgentControlRequest request, AgentOptions options)
    {
        var item = request.RegistryItem;
        if (item is null || string.IsNullOrWhiteSpace(item.ConnectionId))
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = "Не передан RegistryItem или ConnectionId." });
        }

        try
        {
            _notifier.Registry.AddOrReplace(item);
            return Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "registered",
                Status = _notifier.GetStatus(options, _platform)
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Linux agent failed to register connection file {ConnectionId}.", item.ConnectionId);
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = ex.Message });
        }
    }

    /// <summary>
    /// Shared by the revoke, allow and delete commands, which differ only in the registry call
    /// passed as applyChange. The id is trimmed before the blank check and the call.
    /// </summary>
    private Task<AgentControlResponse> DispatchConnectionStateChangeAsync(
        AgentControlRequest request,
        AgentOptions options,
        Action<AgentConnectionRegistry, string> applyChange)
    {
        var connectionId = request.ConnectionId?.Trim();
        if (string.IsNullOrWhiteSpace(connectionId))
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = "Не передан ConnectionId." });
        }

        try
        {
            applyChange(_notifier.Registry, connectionId);
            return Task.FromResult(new AgentControlResponse
            {
                Ok = true,
                Message = "updated",
                Status = _notifier.GetStatus(options, _platform)
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Linux agent failed to update connection file {ConnectionId}.", connectionId);
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = ex.Message });
        }
    }

    /// <summary>
    /// Errors are ignored, so a file that cannot be removed surfaces later as a Bind failure
    /// instead of here.
    /// </summary>
    private static void TryDeleteSocket(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Gives the directory mode 0755, so other users can enter it and reach the status socket, but
    /// only the owner can create or remove entries in it.
    /// </summary>
    private static void TrySetDirectoryMode(string path)
    {
        try
        {
            File.SetUnixFileMode(
                path,
                UnixFileMode.UserRead
                | UnixFileMode.UserWrite
                | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead
                | UnixFileMode.GroupExecute
                | UnixFileMode.OtherRead
                | UnixFileMode.OtherExecute);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The control socket gets 0600. The status socket gets 0666 unless terminal-only is set, in
    /// which case it also gets 0600. Connecting to a Unix socket needs write permission on its
    /// file, so this mode decides who can send requests.
    /// </summary>
    private static void TrySetSocketMode(string path, bool readOnly, bool terminalOnly = false)
    {
        try
        {
            var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            if (readOnly && !terminalOnly)
            {
                mode |= UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite;
            }

            File.SetUnixFileMode(path, mode);
        }
        catch
        {
        }
    }
}
