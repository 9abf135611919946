using System.Buffers.Binary;
using ZenroTec.Protocol.Transport;

namespace ZenroTec.Protocol.Rdp;

/// <summary>
/// One RDP byte stream carried over two paths at once: the relay (always there, reliable) and a
/// direct WebRTC peer (used while it is ready). Every chunk carries a sequence number, so the
/// receiving side puts chunks from both paths back in order and drops duplicates. The receiver
/// acknowledges over the relay; chunks that went over the peer and are not acknowledged are sent
/// again over the relay when the peer stops being ready, so a switch loses no bytes.
/// Both ends of a session must use this class (agent RdpTunnelSession, viewer SwitchableRdpBridge).
/// </summary>
public sealed class SwitchableRdpStream
{
    /// <summary>Kind byte plus big-endian uint64 sequence.</summary>
    public const int HeaderSize = 9;

    private const byte KindData = 1;
    private const byte KindAck = 2;

    /// <summary>A chunk with its header fits one 16 KiB peer frame, so the peer never splits it.</summary>
    private const int MaxChunkBytes = 16 * 1024 - HeaderSize;

    /// <summary>Sending waits while this much sent data is unacknowledged.</summary>
    private const long MaxUnackedBytes = 8L * 1024 * 1024;

    private const int MaxReorderChunks = 4096;

    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>Peer chunks unacknowledged for this long mean the peer is stalled.</summary>
    private static readonly TimeSpan PeerAckStallThreshold = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(5);

    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _sendRelay;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _sendPeer;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task> _deliver;
    private readonly Action<string>? _diagnostic;
    private readonly TimeProvider _time;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _deliverLock = new(1, 1);
    private readonly object _sync = new();
    private readonly LinkedList<PendingChunk> _pending = new();
    private readonly SortedDictionary<ulong, byte[]> _reorder = new();
    private long _pendingBytes;
    private ulong _nextSendSequence;
    private ulong _expected;
    private ulong _lastAckSent;
    private long _lastAckProgress;
    private bool _peerReady;
    private bool _replayPending;
    private int _peerReplayRounds;

    public SwitchableRdpStream(
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> sendRelay,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> sendPeer,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task> deliverLocal,
        Action<string>? diagnostic,
        TimeProvider? timeProvider)
    {
        _sendRelay = sendRelay;
        _sendPeer = sendPeer;
        _deliver = deliverLocal;
        _diagnostic = diagnostic;
        _time = timeProvider ?? TimeProvider.System;
        _lastAckProgress = _time.GetTimestamp();
    }

    /// <summary>Raised when this side found the peer unusable; the owner may rebuild it.</summary>
    public event Action<string>? PeerRecoveryRequested;

    /// <summary>"WebRTC" while the peer carries new chunks, otherwise "Relay".</summary>
    public string Transport
    {
        get
        {
            lock (_sync)
                return _peerReady ? "WebRTC" : "Relay";
        }
    }

    public void SetPeerReady(bool ready)
    {
        lock (_sync)
        {
            if (_peerReady == ready)
                return;
            _peerReady = ready;
            // Chunks already given to the peer may never arrive; they go again over the relay.
            if (!ready)
                _replayPending = true;
        }

        Report(ready ? TransportPathKind.WebRtc : TransportPathKind.RelayTcp, ready ? "peer_ready" : "peer_not_ready");
    }

    /// <summary>Sends local bytes to the far end, in chunks that each fit one peer frame.</summary>
    public async Task SendAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        await _sendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            for (var offset = 0; offset < bytes.Length; offset += MaxChunkBytes)
            {
                await WaitForWindowAsync(ct).ConfigureAwait(false);
                var chunk = bytes.Slice(offset, Math.Min(MaxChunkBytes, bytes.Length - offset));
                PendingChunk pending;
                bool viaPeer;
                lock (_sync)
                {
                    viaPeer = _peerReady;
                    pending = new PendingChunk(_nextSendSequence, Encode(KindData, _nextSendSequence, chunk.Span), _time.GetTimestamp(), viaPeer);
                    _nextSendSequence++;
                    _pending.AddLast(pending);
                    _pendingBytes += pending.Frame.Length;
                }

                await SendChunkAsync(pending, ct).ConfigureAwait(false);
            }

            await ReplayIfPendingAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Takes one payload that arrived over the relay (<paramref name="fromPeer"/> false) or the
    /// peer, and hands data to the local side in sequence order.
    /// </summary>
    public async Task ReceiveAsync(ReadOnlyMemory<byte> payload, bool fromPeer, CancellationToken ct)
    {
        if (!TryDecode(payload, out var kind, out var sequence, out var body))
            throw new InvalidDataException("Invalid switchable RDP chunk.");

        if (kind == KindAck)
        {
            Acknowledge(sequence);
            return;
        }

        await _deliverLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Earlier sequences were delivered already: a copy sent over the other path.
            if (sequence < _expected)
                return;

            if (sequence > _expected)
            {
                if (_reorder.Count >= MaxReorderChunks && !_reorder.ContainsKey(sequence))
                    throw new InvalidDataException("Switchable RDP reorder window exceeded.");
                _reorder[sequence] = body.ToArray();
                return;
            }

            await _deliver(body, ct).ConfigureAwait(false);
            _expected++;
            while (_reorder.Remove(_expected, out var next))
            {
                await _deliver(next, ct).ConfigureAwait(false);
                _expected++;
            }
        }
        finally
        {
            _deliverLock.Release();
        }
    }

    /// <summary>
    /// Runs for the session's life: acknowledges delivered data, replays peer chunks over the relay
    /// after a switch, and gives up on a peer whose chunks stay unacknowledged. A relay failure
    /// ends it with that exception.
    /// </summary>
    public async Task MonitorAsync(CancellationToken ct)
    {
        while (true)
        {
            await Task.Delay(TickInterval, _time, ct).ConfigureAwait(false);
            await SendAckIfDueAsync(ct).ConfigureAwait(false);

            string? stall = null;
            lock (_sync)
            {
                var oldestPeer = _pending.FirstOrDefault(p => p.ViaPeer);
                if (_peerReady && oldestPeer is not null && _time.GetElapsedTime(oldestPeer.SentAt) > PeerAckStallThreshold)
                {
                    _peerReady = false;
                    _replayPending = true;
                    stall = "peer_ack_stall";
                }
            }

            if (stall is not null)
            {
                Report(TransportPathKind.RelayTcp, stall);
                PeerRecoveryRequested?.Invoke(stall);
            }

            if (await _sendLock.WaitAsync(0, ct).ConfigureAwait(false))
            {
                try
                {
                    await ReplayIfPendingAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    _sendLock.Release();
                }
            }
        }
    }

    /// <summary>
    /// Before the stream closes: waits (up to 5 s) until the far end acknowledged everything sent,
    /// so bytes still on the way over a failing peer are replayed rather than lost.
    /// </summary>
    public async Task DrainAsync(CancellationToken ct)
    {
        var started = _time.GetTimestamp();
        while (_time.GetElapsedTime(started) < DrainTimeout)
        {
            await SendAckIfDueAsync(ct).ConfigureAwait(false);
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await ReplayIfPendingAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }

            lock (_sync)
            {
                if (_pending.Count == 0)
                    return;
            }

            await Task.Delay(TimeSpan.FromMilliseconds(10), _time, ct).ConfigureAwait(false);
        }
    }

    private async Task SendChunkAsync(PendingChunk pending, CancellationToken ct)
    {
        if (!pending.ViaPeer)
        {
            await _sendRelay(pending.Frame, ct).ConfigureAwait(false);
            return;
        }

        try
        {
            await _sendPeer(pending.Frame, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            lock (_sync)
            {
                _peerReady = false;
                _replayPending = true;
            }

            Report(TransportPathKind.RelayTcp, "peer_send_failed:" + ex.GetType().Name);
            PeerRecoveryRequested?.Invoke("peer_send_failed");
        }
    }

    /// <summary>Caller holds _sendLock, so a replay never races a send of the same chunk.</summary>
    private async Task ReplayIfPendingAsync(CancellationToken ct)
    {
        List<PendingChunk> replay;
        lock (_sync)
        {
            if (!_replayPending)
                return;
            _replayPending = false;
            replay = _pending.Where(p => p.ViaPeer).ToList();
            foreach (var chunk in replay)
                chunk.ViaPeer = false;
            if (replay.Count > 0)
                _peerReplayRounds++;
        }

        if (replay.Count == 0)
            return;

        Report(TransportPathKind.RelayTcp, "peer_replay");
        foreach (var chunk in replay)
            await _sendRelay(chunk.Frame, ct).ConfigureAwait(false);
    }

    private async Task SendAckIfDueAsync(CancellationToken ct)
    {
        ulong expected;
        await _deliverLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            expected = _expected;
        }
        finally
        {
            _deliverLock.Release();
        }

        if (expected == _lastAckSent)
            return;

        // Acknowledgements always take the relay: they are tiny and must arrive even while the
        // peer is failing.
        await _sendRelay(Encode(KindAck, expected, ReadOnlySpan<byte>.Empty), ct).ConfigureAwait(false);
        _lastAckSent = expected;
    }

    /// <summary>Everything below <paramref name="nextExpected"/> reached the far end.</summary>
    private void Acknowledge(ulong nextExpected)
    {
        lock (_sync)
        {
            var progressed = false;
            while (_pending.First is { } first && first.Value.Sequence < nextExpected)
            {
                _pendingBytes -= first.Value.Frame.Length;
                _pending.RemoveFirst();
                progressed = true;
            }

            if (progressed)
                _lastAckProgress = _time.GetTimestamp();
        }
    }

    private async Task WaitForWindowAsync(CancellationToken ct)
    {
        while (true)
        {
            lock (_sync)
            {
                if (_pendingBytes < MaxUnackedBytes)
                    return;
            }

            await ReplayIfPendingAsync(ct).ConfigureAwait(false);
            await Task.Delay(TimeSpan.FromMilliseconds(5), _time, ct).ConfigureAwait(false);
        }
    }

    private void Report(TransportPathKind applied, string reason)
    {
        if (_diagnostic is null)
            return;

        RdpPathSelectionState state;
        lock (_sync)
        {
            state = new RdpPathSelectionState(
                applied,
                reason,
                null,
                _pending.Count,
                _pendingBytes,
                (long)_time.GetElapsedTime(_lastAckProgress).TotalMilliseconds,
                _peerReplayRounds,
                _pending.Count(p => p.ViaPeer),
                (long)PeerAckStallThreshold.TotalMilliseconds);
        }

        _diagnostic(state.ToString());
    }

    private static byte[] Encode(byte kind, ulong sequence, ReadOnlySpan<byte> body)
    {
        var frame = new byte[HeaderSize + body.Length];
        frame[0] = kind;
        BinaryPrimitives.WriteUInt64BigEndian(frame.AsSpan(1), sequence);
        body.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    private static bool TryDecode(ReadOnlyMemory<byte> payload, out byte kind, out ulong sequence, out ReadOnlyMemory<byte> body)
    {
        kind = 0;
        sequence = 0;
        body = default;
        var span = payload.Span;
        if (span.Length < HeaderSize || span[0] is not (KindData or KindAck))
            return false;
        if (span[0] == KindAck && span.Length != HeaderSize)
            return false;

        kind = span[0];
        sequence = BinaryPrimitives.ReadUInt64BigEndian(span[1..]);
        body = payload[HeaderSize..];
        return true;
    }

    private sealed class PendingChunk(ulong sequence, byte[] frame, long sentAt, bool viaPeer)
    {
        public ulong Sequence { get; } = sequence;
        public byte[] Frame { get; } = frame;
        public long SentAt { get; } = sentAt;
        public bool ViaPeer { get; set; } = viaPeer;
    }
}
