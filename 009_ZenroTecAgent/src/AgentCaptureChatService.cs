using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using ZenroTec.Agent.Capture;
using ZenroTec.Agent.Control;
using ZenroTec.Protocol;

namespace ZenroTec.Agent;

/// <summary>
/// Capture chat as the local user sees it, one conversation per desktop session (a logind session
/// on Linux, a capture's relay session on Windows): history, read mark and the user's posts. While
/// a capture runs for the session, the conversation is the agent's side of the portal chat
/// (<see cref="CaptureChatClientService.ConnectAgentAsync"/>): operators' messages come in, the
/// user's go out. With no operator connected there is nothing to post to.
/// </summary>
public class AgentCaptureChatService(
    Func<string, bool> isCaptureActive,
    Func<AgentOptions> getOptions,
    Func<string> getAgentId,
    ILoggerFactory loggers)
{
    private const int MaxTextLength = 4000;
    private const int MaxMessages = 200;
    private const string NotConnectedText = "Оператор не подключён к чату.";
    private static readonly TimeSpan LinkCheckInterval = TimeSpan.FromSeconds(2);
    private readonly ConcurrentDictionary<string, Conversation> _conversations = new(StringComparer.Ordinal);
    private readonly ILogger _logger = loggers.CreateLogger<AgentCaptureChatService>();

    public AgentCaptureChatStateDto GetState(string? desktopSessionId)
    {
        var id = desktopSessionId?.Trim() ?? "";
        var conversation = id.Length == 0 ? null
            : isCaptureActive(id) ? _conversations.GetOrAdd(id, _ => new Conversation())
            : _conversations.GetValueOrDefault(id);
        if (conversation is null)
        {
            return new AgentCaptureChatStateDto { StatusText = NotConnectedText };
        }

        EnsureLink(id, conversation);
        lock (conversation)
        {
            return new AgentCaptureChatStateDto
            {
                IsVisible = true,
                IsOpen = true,
                IsConnected = conversation.IsConnected,
                UnreadCount = conversation.Messages.Count(m => m.Sequence > conversation.ReadSequence && CaptureChatSenderRoles.IsOperator(m.SenderRole)),
                StatusText = conversation.IsConnected ? "Оператор подключён к чату." : NotConnectedText,
                Messages = conversation.Messages.Select(ToDto).ToList()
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

    public async Task<AgentControlResponse> PostAsync(string? desktopSessionId, string? senderName, string? text, CancellationToken cancellationToken)
    {
        var body = text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(desktopSessionId) || body.Length == 0 || body.Length > MaxTextLength)
        {
            return new AgentControlResponse { Ok = false, Message = "invalid_chat_message" };
        }

        CaptureChatClientService? link = null;
        if (_conversations.TryGetValue(desktopSessionId.Trim(), out var conversation))
        {
            lock (conversation)
                link = conversation.IsConnected ? conversation.Link : null;
        }

        try
        {
            if (link is null)
                return new AgentControlResponse { Ok = false, Message = "capture_chat_not_connected", ChatState = GetState(desktopSessionId) };
            // The portal sends the message back to every side, this one included.
            await link.SendMessageAsync(body, string.IsNullOrWhiteSpace(senderName) ? "Пользователь ПК" : senderName.Trim()).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is System.Net.WebSockets.WebSocketException or InvalidOperationException)
        {
            return new AgentControlResponse { Ok = false, Message = "capture_chat_not_connected", ChatState = GetState(desktopSessionId) };
        }

        return new AgentControlResponse { Ok = true, Message = "ok", ChatState = GetState(desktopSessionId) };
    }

    /// <summary>Opens the portal chat for a session whose capture runs; the link ends with the capture.</summary>
    private void EnsureLink(string desktopSessionId, Conversation conversation)
    {
        CaptureChatClientService link;
        lock (conversation)
        {
            if (conversation.Link is not null || !isCaptureActive(desktopSessionId))
                return;
            link = conversation.Link = new CaptureChatClientService(loggers.CreateLogger<CaptureChatClientService>());
        }

        link.HistoryReceived += history =>
        {
            lock (conversation)
            {
                conversation.Messages.Clear();
                conversation.Messages.AddRange(history.TakeLast(MaxMessages));
            }
        };
        link.MessageReceived += message =>
        {
            lock (conversation)
            {
                if (conversation.Messages.Count > 0 && conversation.Messages[^1].Sequence >= message.Sequence)
                    return;
                conversation.Messages.Add(message);
                if (conversation.Messages.Count > MaxMessages)
                    conversation.Messages.RemoveRange(0, conversation.Messages.Count - MaxMessages);
            }
        };
        link.ErrorReceived += _ => Drop(conversation, link);
        _ = RunLinkAsync(desktopSessionId, conversation, link);
    }

    private async Task RunLinkAsync(string desktopSessionId, Conversation conversation, CaptureChatClientService link)
    {
        try
        {
            await link.ConnectAgentAsync(getOptions(), getAgentId(), CancellationToken.None).ConfigureAwait(false);
            lock (conversation)
                conversation.IsConnected = conversation.Link == link;
            while (conversation.Link == link && isCaptureActive(desktopSessionId))
                await Task.Delay(LinkCheckInterval).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "Capture chat for desktop session {DesktopSessionId} not reached", desktopSessionId);
        }

        Drop(conversation, link);
    }

    private static void Drop(Conversation conversation, CaptureChatClientService link)
    {
        lock (conversation)
        {
            if (conversation.Link != link)
                return;
            conversation.Link = null;
            conversation.IsConnected = false;
        }

        _ = link.DisposeAsync().AsTask();
    }

    private static AgentCaptureChatMessageDto ToDto(CaptureChatMessage m) => new()
    {
        Sequence = m.Sequence,
        CreatedUtc = m.CreatedUtc,
        SenderRole = m.SenderRole,
        SenderName = m.SenderName,
        Text = m.Text
    };

    private sealed class Conversation
    {
        public List<CaptureChatMessage> Messages { get; } = [];
        public long ReadSequence { get; set; }
        public CaptureChatClientService? Link { get; set; }
        public bool IsConnected { get; set; }
    }
}
