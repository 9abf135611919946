/*
 * Keeps a side lane open for a session from the connecting side. Each round resolves direct
 * endpoint candidates and tries them in turn over TCP. Each connection sends a SessionLaneAttach
 * frame with the ticket and, once the peer answers SessionOpened for the same session, hands the
 * socket to the SessionFrameStream. A MonitorAsync task on the stream runs for the whole call
 * under a linked token that the finally block cancels. Rounds are spaced by a fixed delay, and the
 * call returns normally once enough consecutive rounds find no lane and a stale relay probe.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace ZenroTec.Protocol;

public static class SessionLaneConnector
{
    private static readonly TimeSpan LaneRetryDelay = TimeSpan.FromSeconds(5);

    private const long RelayProbeStaleForNoPathMs = 5000;
    private const int NoUsablePathAttemptLimit = 2;

    /// <summary>
    /// With these defaults a relay probe older than 5000 ms is stale and rounds are 5 s apart. The
    /// first stale round without a lane counts 1; the second, about 5 s later, reaches the limit of
    /// 2, reports session_no_usable_path and returns.
    /// </summary>
    public static Task RunAsync(
        SessionFrameStream stream,
        Guid sessionId,
        string ticket,
        Func<CancellationToken, Task<DirectEndpointCandidate[]>> resolve,
        CancellationToken ct)
        => RunAsync(stream, sessionId, ticket, resolve, ct,
            relayProbeStaleMs: RelayProbeStaleForNoPathMs,
            noUsablePathAttemptLimit: NoUsablePathAttemptLimit,
            laneRetryDelay: LaneRetryDelay);

    public static async Task RunAsync(
        SessionFrameStream stream,
        Guid sessionId,
        string ticket,
        Func<CancellationToken, Task<DirectEndpointCandidate[]>> resolve,
        CancellationToken ct,
        long relayProbeStaleMs,
        int noUsablePathAttemptLimit,
        TimeSpan laneRetryDelay)
    {
        // Linked to ct, so the monitor stops when the caller cancels or when the finally block
        // cancels it on any exit.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var monitor = stream.MonitorAsync(lifetime.Token);
        var noPathAttempts = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var candidates = await resolve(ct).ConfigureAwait(false);
                    foreach (var candidate in candidates)
                    {
                        using var tcp = new TcpClient();
                        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                        // The 3 s limit covers only the connect, the attach write and the
                        // acknowledgement read; the running lane gets ct, not this token.
                        deadline.CancelAfter(3000);
                        try
                        {
                            await tcp.ConnectAsync(candidate.Host, candidate.Port, deadline.Token)
                                .ConfigureAwait(false);
                            FrameIo.ConfigureSocketLowLatency(tcp.Client);
                            var lane = tcp.GetStream();
                            await FrameIo.WriteFrameAsync(
                                    lane,
                                    MessageType.SessionLaneAttach,
                                    sessionId,
                                    JsonSerializer.SerializeToUtf8Bytes(new SessionLaneRequest(ticket)),
                                    deadline.Token)
                                .ConfigureAwait(false);
                            var ack = await FrameIo.ReadFrameOwnedAsync(lane, deadline.Token).ConfigureAwait(false);
                            using (ack?.Owner)
                            {
                                // A missing frame, another message type or another session id
                                // skips to the next candidate; the ack buffer owner is disposed in
                                // every case.
                                if (ack?.Frame.MessageType != MessageType.SessionOpened
                                    || ack.Value.Frame.SessionId != sessionId)
                                    continue;
                            }

                            noPathAttempts = 0;
                            // Runs until the lane ends; the foreach then moves to the next
                            // candidate instead of resolving again.
                            await stream.RunLaneAsync(lane, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            throw;
                        }
                        catch
                        {
                            // Deadline timeouts and socket or protocol errors end up here and move
                            // on to the next candidate.
                            continue;
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch
                {
                    // Continue retrying until the caller closes the session.
                }

                // Without a lane, once the relay probe has gone stale, count missed attempts
                // and give up (returns cleanly to the caller) after the limit instead of spinning.
                if (!stream.HasLane && stream.HasRelayProbe && stream.RelayProbeAgeMs > relayProbeStaleMs)
                {
                    if (++noPathAttempts >= noUsablePathAttemptLimit)
                    {
                        stream.ReportNoUsablePath("session_no_usable_path");
                        return;
                    }
                }
                else
                {
                    // A live lane, a missing probe or a fresh probe restarts the count, so only
                    // consecutive stale rounds reach the limit.
                    noPathAttempts = 0;
                }

                await Task.Delay(laneRetryDelay, ct).ConfigureAwait(false);
                // A monitor that has already finished is awaited so that any exception it holds
                // ends the loop and reaches the caller.
                if (monitor.IsCompleted)
                    await monitor.ConfigureAwait(false);
            }
        }
        finally
        {
            lifetime.Cancel();
            try
            {
                // The monitor was just cancelled, so a cancellation exception from it is expected
                // and swallowed.
                await monitor.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
            {
            }
        }
    }
}
