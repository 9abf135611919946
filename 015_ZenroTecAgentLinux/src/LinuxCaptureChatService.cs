using System.Collections.Concurrent;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;

namespace ZenroTec.Agent.Linux;

/// <summary>
/// Capture chat as the desktop user sees it, one conversation per logind session: history, read
/// mark and the user's own posts. Operators' messages reach it with a capture session.
/// </summary>
internal sealed class LinuxCaptureChatService
{
    private const int MaxTextLength = 4000;
    private const int MaxMessages = 200;
    private readonly ConcurrentDictionary<string, Conversation> _conversations = new(StringComparer.Ordinal);

    public AgentCaptureChatStateDto GetState(string? desktopSessionId)
    {
        if (string.IsNullOrWhiteSpace(desktopSessionId) || !_conversations.TryGetValue(desktopSessionId.Trim(), out var conversation))
        {
            return new AgentCaptureChatStateDto { StatusText = "Оператор не подключён к чату." };
        }

        lock (conversation)
        {
            return new AgentCaptureChatStateDto
            {
                IsVisible = true,
                IsOpen = true,
                IsConnected = false,
                UnreadCount = conversation.Messages.Count(m => m.Sequence > conversation.ReadSequence && CaptureChatSenderRoles.IsOperator(m.SenderRole)),
                StatusText = "Оператор не подключён к чату.",
                Messages = conversation.Messages.Select(Clone).ToList()
            };
        }
    }

    public void MarkRead(string? desktopSessionId)
    {
        if (string.IsNullOrWhiteSpace(desktopSessionId) || !_conversations.TryGetValue(desktopSessionId.Trim(), out var conversation))
            return;
        lock (conversation)
            conversation.ReadSequence = conversation.Messages.Count == 0 ? 0 : conversation.Messages[^1].Sequence;
    }

    public Task<AgentControlResponse> PostAsync(string? desktopSessionId, string? senderName, string? text, CancellationToken cancellationToken)
    {
        var body = text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(desktopSessionId) || body.Length == 0 || body.Length > MaxTextLength)
        {
            return Task.FromResult(new AgentControlResponse { Ok = false, Message = "invalid_chat_message" });
        }

        var conversation = _conversations.GetOrAdd(desktopSessionId.Trim(), _ => new Conversation());
        lock (conversation)
        {
            conversation.Messages.Add(new AgentCaptureChatMessageDto
            {
                Sequence = ++conversation.LastSequence,
                CreatedUtc = DateTimeOffset.UtcNow,
                SenderRole = CaptureChatSenderRoles.AgentUser,
                SenderName = string.IsNullOrWhiteSpace(senderName) ? "Пользователь ПК" : senderName.Trim(),
                Text = body
            });
            if (conversation.Messages.Count > MaxMessages)
                conversation.Messages.RemoveRange(0, conversation.Messages.Count - MaxMessages);
            // The user's own post counts as read.
            conversation.ReadSequence = conversation.LastSequence;
        }

        return Task.FromResult(new AgentControlResponse { Ok = true, Message = "ok", ChatState = GetState(desktopSessionId) });
    }

    private readonly LinuxCaptureSessionManager _captureSessions;

    public LinuxCaptureChatService(LinuxCaptureSessionManager captureSessions) => _captureSessions = captureSessions;

    /// <summary>
    /// The session host's chat token is the relay session id the daemon started it for: a caller
    /// on the public socket proves its desktop session with a capture tracked for that session.
    /// </summary>
    public bool IsUserSessionAuthorized(string? desktopSessionId, string? chatSessionToken)
        => !string.IsNullOrWhiteSpace(chatSessionToken)
           && _captureSessions.BelongsToDesktop(chatSessionToken, desktopSessionId?.Trim() ?? "");

    private static AgentCaptureChatMessageDto Clone(AgentCaptureChatMessageDto m) => new()
    {
        Sequence = m.Sequence,
        CreatedUtc = m.CreatedUtc,
        SenderRole = m.SenderRole,
        SenderName = m.SenderName,
        Text = m.Text
    };

    private sealed class Conversation
    {
        public List<AgentCaptureChatMessageDto> Messages { get; } = [];
        public long LastSequence { get; set; }
        public long ReadSequence { get; set; }
    }
}
