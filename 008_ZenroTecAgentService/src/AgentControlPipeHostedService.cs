using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using ZenroTec.Protocol;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Service;

/// <summary>
/// The service control pipe ZenroTec.Agent.Service.Control.v1: each client connection carries
/// one JSON request line and gets one JSON response line (AgentControlClient, the tray notifier).
/// Logged-on users may connect (the tray and the agent app run as the user).
/// </summary>
internal sealed class AgentControlPipeHostedService : BackgroundService
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private readonly AgentControlRequestHandler _handler;
    private readonly ILogger<AgentControlPipeHostedService> _logger;

    public AgentControlPipeHostedService(
        AgentServiceRuntime runtime,
        CaptureSessionManager captureSessions,
        FileHelperSessionManager fileHelperSessions,
        ILoggerFactory loggers,
        ILogger<AgentControlPipeHostedService> logger)
    {
        _handler = new AgentControlRequestHandler(
            runtime.Notifier,
            () => runtime.Options,
            runtime.Layout,
            runtime.Platform,
            captureSessions,
            fileHelperSessions,
            runtime.Portal,
            new AgentCaptureChatService(
                relaySessionId => captureSessions.TryGetTargetSessionId(relaySessionId, out _),
                () => runtime.Options,
                runtime.Platform.GetAgentId,
                loggers),
            runtime.RestartHostAsync);
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipe = null;
            try
            {
                pipe = CreatePipe();
                await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);
                var connected = pipe;
                pipe = null;
                _ = Task.Run(() => HandleClientAsync(connected, stoppingToken), CancellationToken.None);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Control pipe accept failed.");
                await Task.Delay(200, stoppingToken).ConfigureAwait(false);
            }
            finally
            {
                pipe?.Dispose();
            }
        }
    }

    private async Task HandleClientAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        timeout.CancelAfter(RequestTimeout);
        try
        {
            using (pipe)
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, -1, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
                var response = await _handler.HandleLineAsync(line, timeout.Token).ConfigureAwait(false);
                await writer.WriteLineAsync(response.AsMemory(), timeout.Token).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException)
        {
            _logger.LogDebug(ex, "Control pipe client dropped.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Control pipe request failed.");
        }
    }

    private static NamedPipeServerStream CreatePipe()
    {
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            CaptureChatControlPipeNames.AgentService,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            security);
    }
}
