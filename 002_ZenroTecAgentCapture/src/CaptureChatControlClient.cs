using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Capture;

/// <summary>
/// The session chat as the overlay reaches it: one JSON line per request and per answer on the
/// control pipe of whoever serves this session (the agent service, or the viewer in host mode).
/// Commands: get_capture_chat_state, post_capture_chat_message, mark_capture_chat_read, stop_capture.
/// </summary>
internal sealed class CaptureChatControlClient(string pipeName, string relaySessionId)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static CaptureChatControlClient For(CaptureLaunchOptions options) =>
        new(options.HostMode ? CaptureChatControlPipeNames.ViewerHost : CaptureChatControlPipeNames.AgentService, options.RelaySessionId);

    public async Task<ChatControlResponse?> SendAsync(string command, CancellationToken ct, string? text = null)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(2_000, ct).ConfigureAwait(false);
        var writer = new StreamWriter(pipe, new UTF8Encoding(false), -1, leaveOpen: true) { AutoFlush = true };
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, -1, leaveOpen: true);
            var request = new ChatControlRequest
            {
                Command = command,
                SessionId = relaySessionId,
                ChatText = text,
                WindowsSessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId,
            };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, JsonOptions)).ConfigureAwait(false);
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(line) ? null : JsonSerializer.Deserialize<ChatControlResponse>(line, JsonOptions);
        }
        finally
        {
            await writer.DisposeAsync().ConfigureAwait(false);
        }
    }

    internal sealed class ChatControlRequest
    {
        public string Command { get; set; } = "";
        public string? SessionId { get; set; }
        public string? ChatText { get; set; }
        public int WindowsSessionId { get; set; }
    }

    internal sealed class ChatControlResponse
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public ChatState? ChatState { get; set; }
    }

    internal sealed class ChatState
    {
        public bool IsConnected { get; set; }
        public string StatusText { get; set; } = "";
        public List<ChatMessage> Messages { get; set; } = [];
    }

    internal sealed class ChatMessage
    {
        public long Sequence { get; set; }
        public DateTimeOffset CreatedUtc { get; set; }
        public string SenderRole { get; set; } = "";
        public string SenderName { get; set; } = "";
        public string Text { get; set; } = "";
    }
}
