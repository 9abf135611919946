// Stand-in for the portal's session chat, the /capture WebSocket (005 CaptureChatEnvelope, CaptureChatPostRequest):
// a viewer joins with the ticket its screen-view launch carried, an agent with its id and portal key. One
// conversation per agent: history on join, each post sent back to every side with its sequence, operator
// activity as system lines (005 CaptureChatActivityMessages), panel requests passed to the role they name.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ZenroTec.Protocol;

namespace ZenroTec.StandIn.Server;

public sealed class CaptureChatHub
{
    private const int MaxTextLength = 4000;
    private readonly ConcurrentDictionary<string, string> _tickets = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Conversation> _conversations = new(StringComparer.OrdinalIgnoreCase);

    public CaptureChatBootstrap IssueTicket(string agentId)
    {
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _tickets[ticket] = agentId;
        return new CaptureChatBootstrap { Enabled = true, Ticket = ticket };
    }

    public static void Map(WebApplication app, StandInState state)
    {
        app.UseWebSockets();
        app.Map("/capture", async (HttpContext http) =>
        {
            var ticket = http.Request.Query["ticket"].ToString();
            var role = ticket.Length > 0 ? CaptureChatSenderRoles.Viewer : CaptureChatSenderRoles.AgentUser;
            string? agentId = null;
            if (ticket.Length > 0)
                state.Chat._tickets.TryGetValue(ticket, out agentId);
            else if (AgentPortalRoutes.HasInternalKey(http, state))
                agentId = http.Request.Query["agentId"].ToString();
            if (!http.WebSockets.IsWebSocketRequest || string.IsNullOrWhiteSpace(agentId))
            {
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }

            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            await state.Chat.RunAsync(agentId, role, socket, http.RequestAborted);
        });
    }

    private async Task RunAsync(string agentId, string role, WebSocket socket, CancellationToken ct)
    {
        var conversation = _conversations.GetOrAdd(agentId, _ => new Conversation());
        var member = new Member(socket, role);
        CaptureChatMessage[] history;
        lock (conversation)
        {
            conversation.Members.Add(member);
            history = conversation.Messages.ToArray();
        }

        try
        {
            await member.SendAsync(new CaptureChatEnvelope { Type = "history", AgentId = agentId, History = history }, ct);
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                var post = JsonSerializer.Deserialize<CaptureChatPostRequest>(message.ToArray(), ProtocolJson.Options);
                message.SetLength(0);
                await HandleAsync(agentId, conversation, member, post, ct);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or JsonException)
        {
        }
        finally
        {
            lock (conversation)
                conversation.Members.Remove(member);
        }
    }

    private static async Task HandleAsync(string agentId, Conversation conversation, Member from, CaptureChatPostRequest? post, CancellationToken ct)
    {
        var type = post?.Type ?? "";
        if (type == "open_panel")
        {
            await SendToAsync(conversation, member => member.Role == post!.TargetRole,
                new CaptureChatEnvelope { Type = "open_panel", AgentId = agentId, TargetRole = post!.TargetRole }, ct);
            return;
        }

        var text = "";
        var accepted = type switch
        {
            "post_message" => (text = post!.Text.Trim()).Length is > 0 and <= MaxTextLength,
            "activity" => from.Role == CaptureChatSenderRoles.Viewer && CaptureChatActivityMessages.TryFormat(post!.Activity, post.SenderName, out text),
            _ => false,
        };
        if (!accepted)
        {
            await from.SendAsync(new CaptureChatEnvelope { Type = "error", AgentId = agentId, ErrorCode = "invalid_chat_message", MessageText = "Сообщение не принято." }, ct);
            return;
        }

        CaptureChatMessage message;
        lock (conversation)
        {
            message = new CaptureChatMessage
            {
                Sequence = conversation.Messages.Count + 1,
                SenderName = post!.SenderName.Trim(),
                SenderRole = type == "post_message" ? from.Role : CaptureChatSenderRoles.System,
                Text = text,
                CreatedUtc = DateTimeOffset.UtcNow,
            };
            conversation.Messages.Add(message);
        }

        await SendToAsync(conversation, _ => true, new CaptureChatEnvelope { Type = "message", AgentId = agentId, Message = message }, ct);
    }

    private static async Task SendToAsync(Conversation conversation, Func<Member, bool> to, CaptureChatEnvelope envelope, CancellationToken ct)
    {
        Member[] members;
        lock (conversation)
            members = conversation.Members.Where(to).ToArray();
        foreach (var member in members)
        {
            try
            {
                await member.SendAsync(envelope, ct);
            }
            catch (WebSocketException)
            {
            }
        }
    }

    private sealed class Conversation
    {
        public List<CaptureChatMessage> Messages { get; } = [];
        public List<Member> Members { get; } = [];
    }

    private sealed class Member(WebSocket socket, string role)
    {
        private readonly SemaphoreSlim _send = new(1, 1);

        public string Role { get; } = role;

        public async Task SendAsync(CaptureChatEnvelope envelope, CancellationToken ct)
        {
            await _send.WaitAsync(ct);
            try
            {
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(envelope, ProtocolJson.Options), WebSocketMessageType.Text, true, ct);
            }
            finally
            {
                _send.Release();
            }
        }
    }
}
