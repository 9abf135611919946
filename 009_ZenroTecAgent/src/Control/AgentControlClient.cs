/*
 * Sends one control request to the local agent service and reads back one reply. The request is
 * written as a single line of web-style JSON, and the reply is read as a single line. On Windows
 * it goes over a fixed local named pipe. On other systems it goes over a Unix domain socket, and
 * the socket path is chosen by whether the command is in a short public list. The remaining
 * classes are the request and response shapes carried in that JSON, with defaults that apply to
 * any property the other side leaves out.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZenroTec.Agent.Control;

public sealed class AgentControlClient : IAgentControlClient
{
    /// <summary>
    /// Web defaults give camelCase names on write and case-insensitive matching on read, without
    /// indentation. A single shared instance lets the serializer reuse its cached metadata.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A null request throws before any connection is made. The result is null when the peer
    /// answers with a blank line or closes without sending one, because ReadLineAsync returns null
    /// at end of stream. A reply that is not valid JSON makes Deserialize throw.
    /// </summary>
    public async Task<AgentControlResponse?> SendAsync(AgentControlRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The transport depends only on the operating system; the request content matters only for
        // the Unix socket path.
        return OperatingSystem.IsWindows()
            ? await SendOverNamedPipeAsync(request, cancellationToken).ConfigureAwait(false)
            : await SendOverUnixSocketAsync(request, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<AgentControlResponse?> SendOverNamedPipeAsync(AgentControlRequest request, CancellationToken cancellationToken)
    {
        // "." is the local machine. Asynchronous options are needed for the awaited connect, read
        // and write to be truly asynchronous.
        using var pipe = new NamedPipeClientStream(".", "ZenroTec.Agent.Service.Control.v1", PipeDirection.InOut, PipeOptions.Asynchronous);
        // If the server pipe does not accept within 5000 ms, ConnectAsync throws a
        // TimeoutException. The token can cancel the wait sooner.
        await pipe.ConnectAsync(5_000, cancellationToken).ConfigureAwait(false);
        // UTF8Encoding(false) writes no BOM, so the line the server reads starts with the JSON
        // itself. Buffer size -1 selects the default. leaveOpen keeps the pipe alive, since the
        // pipe is disposed by its own using. AutoFlush pushes the line out before the reply is
        // awaited; without it both sides could wait on each other.
        var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
        try
        {
            // The reader shares the stream and, through leaveOpen, leaves closing it to the pipe's
            // using.
            using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, -1, leaveOpen: true);
            // Unindented JSON escapes newlines inside strings, so the whole request fits on the
            // one line the protocol expects.
            var payload = JsonSerializer.Serialize(request, JsonOptions);
            await writer.WriteLineAsync(payload).ConfigureAwait(false);
            var response = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(response)
                ? null
                : JsonSerializer.Deserialize<AgentControlResponse>(response, JsonOptions);
        }
        finally
        {
            // The writer is disposed in finally so it is flushed and released even when the read
            // or deserialization throws. The pipe itself stays open until its using ends after
            // this block.
            await writer.DisposeAsync();
        }
    }

    private static async Task<AgentControlResponse?> SendOverUnixSocketAsync(AgentControlRequest request, CancellationToken cancellationToken)
    {
        // The socket is owned by this using and closes when the method ends, after the stream
        // below.
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        // The request's command decides between the two fixed socket paths (see
        // GetUnixSocketPath).
        var endpoint = new UnixDomainSocketEndPoint(GetUnixSocketPath(request));
        // This connect has no timeout of its own, unlike the pipe connect; only cancellationToken
        // can end the wait.
        await socket.ConnectAsync(endpoint, cancellationToken).ConfigureAwait(false);
        // ownsSocket false means disposing the stream leaves the socket to its own using. The
        // stream, declared later, is disposed first.
        await using var stream = new NetworkStream(socket, ownsSocket: false);
        // This uses the same no-BOM, auto-flushing, leave-open setup as the pipe path, for the
        // same reasons.
        var writer = new StreamWriter(stream, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, -1, leaveOpen: true);
            var payload = JsonSerializer.Serialize(request, JsonOptions);
            await writer.WriteLineAsync(payload).ConfigureAwait(false);
            var response = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(response)
                ? null
                : JsonSerializer.Deserialize<AgentControlResponse>(response, JsonOptions);
        }
        finally
        {
            // Disposal in finally flushes and releases the writer whether or not the exchange
            // succeeded.
            await writer.DisposeAsync();
        }
    }

    private static string GetUnixSocketPath(AgentControlRequest request)
    {
        // Commands in the public list go to status.sock and every other command goes to
        // control.sock.
        return IsPublicLinuxCommand(request.Command)
            ? "/run/zenrotec-agent/status.sock"
            : "/run/zenrotec-agent/control.sock";
    }

    /// <summary>
    /// Matching ignores surrounding spaces and letter case, so " GET_STATUS " counts as public. A
    /// null or unknown command yields false, which routes it to control.sock.
    /// </summary>
    public static bool IsPublicLinuxCommand(string? command)
    {
        var normalized = command?.Trim().ToLowerInvariant();
        return normalized is
            "get_status" or
            "get_gnome_rdp_status" or
            "register_connection" or
            "get_capture_chat_state" or
            "mark_capture_chat_read" or
            "post_capture_chat_message";
    }
}

/// <summary>
/// The whole object is serialized on each send. Web defaults do not skip nulls, so unset nullable
/// properties travel as JSON null.
/// </summary>
public sealed class AgentControlRequest
{
    /// <summary>
    /// The default is empty, so IsPublicLinuxCommand returns false for it.
    /// </summary>
    public string Command { get; set; } = "";

    public string? SessionId { get; set; }

    public string? CaptureDesktop { get; set; }

    public int? ExpectedCaptureProcessId { get; set; }

    public string? AttemptId { get; set; }

    public string? ConnectionId { get; set; }

    public string? BindCode { get; set; }

    public string? EnrollmentRequestId { get; set; }

    public string? EnrollmentApprovalCode { get; set; }

    public int? WindowsSessionId { get; set; }

    public string? DesktopSessionId { get; set; }

    public string? ChatText { get; set; }

    public string? ChatSenderName { get; set; }

    public string? ChatSessionToken { get; set; }

    public bool Terminal { get; set; }

    public AgentOptions? Options { get; set; }

    public int? ReconnectMinMs { get; set; }

    public int? ReconnectMaxMs { get; set; }

    public AgentPublicSettingsUpdate? PublicSettings { get; set; }

    public AgentConnectionRegistryItem? RegistryItem { get; set; }

    public AgentControlCaptureStartRequest? Capture { get; set; }

    public AgentControlFileHelperStartRequest? FileHelper { get; set; }
}

public sealed class AgentPublicSettingsUpdate
{
    public string? NewPassword { get; set; }

    public string AllowedPortalUsersRaw { get; set; } = "";

    public int ReconnectMinMs { get; set; }

    public int ReconnectMaxMs { get; set; }

    public int RequiredFlags { get; set; }

    public int ApprovalTimeoutSeconds { get; set; }
}

public sealed class AgentControlFileHelperStartRequest
{
    public string PipeName { get; set; } = "";

    public string PipeToken { get; set; } = "";

    public string? RelaySessionId { get; set; }

    public int WindowsSessionId { get; set; }

    public string? DesktopSessionId { get; set; }

    public bool Terminal { get; set; }

    public bool Elevated { get; set; }
}

/// <summary>
/// Ok and Message are always present in the shape. The other properties are null whenever the
/// server omits them.
/// </summary>
public sealed class AgentControlResponse
{
    public bool Ok { get; set; }

    public string Message { get; set; } = "";

    public AgentServiceStatusDto? Status { get; set; }

    public Protocol.WindowsSessionDescriptor[]? WindowsSessions { get; set; }

    public DesktopSessionDescriptor[]? DesktopSessions { get; set; }

    public Protocol.CaptureDisplayDescriptor[]? Displays { get; set; }

    public int? ResolvedCaptureTargetWindowsSessionId { get; set; }

    public AgentCaptureChatStateDto? ChatState { get; set; }

    public AgentOptions? Options { get; set; }

    public GnomeRdpStatusDto? GnomeRdpStatus { get; set; }
}

public sealed class GnomeRdpStatusDto
{
    public bool Ready { get; set; }

    public bool SupportsRemoteApp { get; set; }

    /// <summary>
    /// A reply that lacks this property keeps the "probe_unknown" initializer value after
    /// deserialization.
    /// </summary>
    public string Code { get; set; } = "probe_unknown";

    public int RdpPort { get; set; }

    public string RdpHost { get; set; } = "";

    public bool? PassiveListenerPresent { get; set; }

    public bool? ServiceActive { get; set; }

    public bool? Enabled { get; set; }

    public int? GnomePort { get; set; }

    public bool? TlsCertificateConfigured { get; set; }

    public bool? TlsKeyConfigured { get; set; }

    public bool? GatewayUsernamePresent { get; set; }

    public bool? GatewayPasswordPresent { get; set; }

    public bool? CredentialsAuthenticationSupported { get; set; }

    public bool? KerberosAuthenticationEnabled { get; set; }

    public bool GatewayIdentityVerified { get; set; }
}

public sealed class DesktopSessionDescriptor
{
    public string SessionId { get; set; } = "";

    public int UserId { get; set; }

    public string UserName { get; set; } = "";

    public string SessionType { get; set; } = "";

    public string Display { get; set; } = "";

    public bool IsActive { get; set; }

    public bool SupportsScreenView { get; set; }

    public bool SupportsRemoteInput { get; set; }

    public bool SupportsFileManager { get; set; }

    public string UnavailableReason { get; set; } = "";
}

public sealed class AgentControlCaptureStartRequest
{
    public string? RelaySessionId { get; set; }

    public int CaptureTargetSessionId { get; set; }

    public string? DesktopSessionId { get; set; }

    /// <summary>
    /// These initializers are what the receiver gets for any capture setting the sender leaves out
    /// of the JSON.
    /// </summary>
    public string CaptureDesktop { get; set; } = "default";

    public string CaptureDisplayMode { get; set; } = "all";

    public string CaptureDisplayId { get; set; } = "";

    public int CaptureDisplayLeft { get; set; }

    public int CaptureDisplayTop { get; set; }

    public int CaptureDisplayWidth { get; set; }

    public int CaptureDisplayHeight { get; set; }

    public int CaptureMaxLongEdge { get; set; }

    public int CaptureTargetFps { get; set; } = 30;

    public int CaptureMaxBitrateKbps { get; set; } = 6000;

    /// <summary>
    /// With the defaults, 30 frames per group at 30 fps gives one group per second.
    /// </summary>
    public int CaptureGopFrames { get; set; } = 30;

    public bool CaptureBackpressure { get; set; }

    public bool CaptureFixedQuality { get; set; }

    public string CaptureEncoder { get; set; } = "software";

    public string CaptureAudioCodec { get; set; } = "";
}

public sealed class AgentServiceStatusDto
{
    /// <summary>
    /// Both default strings apply when the reply has no status text. The default title is one of
    /// the literals that MapFriendlyStatusTitle recognizes.
    /// </summary>
    public string StatusTitle { get; set; } = "Отключено";

    public string StatusText { get; set; } = "Нет данных от службы.";

    public bool IsRunning { get; set; }

    public bool IsConnected { get; set; }

    public string? ViewerToken { get; set; }

    public string ScreenAccessCodeStatus { get; set; } = "";

    public string? ScreenAccessCode { get; set; }

    public bool IsScreenAccessCodeAvailable { get; set; }

    /// <summary>
    /// The reconnect range defaults to 1000 to 60000 ms when the service does not send it.
    /// </summary>
    public int ReconnectMinMs { get; set; } = 1_000;

    public int ReconnectMaxMs { get; set; } = 60_000;

    public bool IsBoundToAccount { get; set; }

    public string BoundAccountPlan { get; set; } = "";

    public string BoundAccountStatus { get; set; } = "";

    /// <summary>
    /// The lists start empty, so an omitted list reads as empty rather than null. An explicit JSON
    /// null still sets it to null.
    /// </summary>
    public System.Collections.Generic.List<ActiveAgentSessionDto> ActiveSessions { get; set; } = [];

    public System.Collections.Generic.List<AgentConnectionRegistryItem> ConnectionFiles { get; set; } = [];

    public ScreenViewSecurityPolicy ScreenViewSecurityPolicy { get; set; } = new();

    public bool IsScreenViewPinAvailable { get; set; }

    public string CurrentScreenViewPin { get; set; } = "";

    public DateTimeOffset? CurrentScreenViewPinExpiresUtc { get; set; }

    public System.Collections.Generic.List<Protocol.PendingScreenViewApprovalDto> PendingScreenViewApprovals { get; set; } = [];
}

public sealed class ActiveAgentSessionDto
{
    public Guid SessionId { get; set; }

    public int CaptureTargetWindowsSessionId { get; set; }

    /// <summary>
    /// Only this property is left out of the output when null; the other nullable properties are
    /// written as null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? DesktopSessionId { get; set; }

    public string ConnectionId { get; set; } = "";

    public string RemoteMachineName { get; set; } = "";

    public string RemoteUserName { get; set; } = "";

    public DateTimeOffset OpenedUtc { get; set; }
}

public sealed class AgentCaptureChatStateDto
{
    public bool IsVisible { get; set; }

    public bool IsOpen { get; set; }

    public bool IsConnected { get; set; }

    public int UnreadCount { get; set; }

    public string StatusText { get; set; } = "";

    public System.Collections.Generic.List<AgentCaptureChatMessageDto> Messages { get; set; } = [];
}

public sealed class AgentCaptureChatMessageDto
{
    /// <summary>
    /// Sequence is a 64-bit counter attached to each chat message.
    /// </summary>
    public long Sequence { get; set; }

    public DateTimeOffset CreatedUtc { get; set; }

    public string SenderRole { get; set; } = "";

    public string SenderName { get; set; } = "";

    public string Text { get; set; } = "";
}
