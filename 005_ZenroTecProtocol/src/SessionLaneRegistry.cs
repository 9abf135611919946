/*
 * Holds, per session id, the ticket and frame stream that an incoming lane may join, and answers
 * SessionLaneAttach frames on the accepting side. Register refuses a second entry for an id
 * already present, and Remove drops one.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using ZenroTec.Protocol.Capture;

namespace ZenroTec.Protocol;

public static class SessionLaneRegistry
{
    private sealed record Entry(string Ticket, SessionFrameStream Stream);
    private static readonly ConcurrentDictionary<Guid, Entry> Entries = new();

    public static bool Register(Guid id, string ticket, SessionFrameStream stream)
        => Entries.TryAdd(id, new(ticket, stream));

    public static void Remove(Guid id) => Entries.TryRemove(id, out _);

    /// <summary>
    /// Returns false only for other message types. A null request, an unknown session, a ticket
    /// mismatch or a stream that already has a lane throws. On success it writes SessionOpened,
    /// which the connector waits for, and runs the lane until it ends.
    /// </summary>
    public static async Task<bool> AcceptAsync(Stream stream, WireFrame frame, CancellationToken ct)
    {
        if (frame.MessageType != MessageType.SessionLaneAttach)
            return false;
        var request = JsonSerializer.Deserialize<SessionLaneRequest>(frame.Payload.Span);
        if (request is null || !Entries.TryGetValue(frame.SessionId, out var entry)
            || !WebrtcSignalingTicket.FixedEquals(request.Ticket, entry.Ticket)
            || entry.Stream.HasLane)
            throw new UnauthorizedAccessException("Session attachment rejected.");
        await FrameIo.WriteFrameAsync(stream, MessageType.SessionOpened, frame.SessionId, ct).ConfigureAwait(false);
        await entry.Stream.RunLaneAsync(stream, ct).ConfigureAwait(false);
        return true;
    }
}
