/*
 * Carries session frames over a relay stream that is always used, plus an optional LAN lane that
 * Data and CaptureFrame traffic moves onto while it looks healthy. StartReader runs a pump on the
 * relay, and RunLaneAsync attaches a lane and pumps it until it fails. Both pumps answer
 * keep-alive probes, fold round-trip times into smoothed estimates and pass other frames on: relay
 * frames go to a bounded channel that ReadFrameAsync drains, and lane frames go to that channel or
 * to an optional callback. MonitorAsync probes both paths every second and flips _useLane, which
 * WriteFrameAsync reads to route each write. Capacity probes let one side ask the other to pin a
 * path explicitly, which turns off automatic lane upgrades.
 */
using System.Buffers;
using System.Text.Json;
using System.Threading.Channels;

namespace ZenroTec.Protocol;

/// <summary>Session frame transport over an always-present relay stream, with an optional
/// LAN lane that carries data and video frames while it is healthy.</summary>
public sealed class SessionFrameStream : Stream, ISessionFrameStream
{
    /// <summary>
    /// Minimum time between path flips; MonitorAsync and HandleRelayProbeAsync both compare it
    /// against _lastChoice.
    /// </summary>
    private const int PathSwitchHoldDownMs = 15000;
    /// <summary>
    /// A lane counts as fresh only if its last probe reply came back less than this many
    /// milliseconds ago.
    /// </summary>
    private const int LaneProbeTimeoutMs = 3000;
    /// <summary>
    /// If the relay has had no probe reply for longer than this, the lane is favoured whatever the
    /// round-trip times are.
    /// </summary>
    private const int RelayProbeTimeoutMs = 4000;
    /// <summary>
    /// Consecutive favourable evaluations needed before an upgrade; with MonitorAsync ticking once
    /// a second this is about six seconds of evidence.
    /// </summary>
    private const int LaneUpgradeStreak = 6;
    /// <summary>
    /// The lane must beat the relay round trip by more than this. For example, with relay 10 ms and
    /// lane 7 ms, 7 + 3 &lt; 10 is false, so the streak resets.
    /// </summary>
    private const int LaneUpgradeMarginMs = 3;
    /// <summary>
    /// After a lane failure or a stale lane, no upgrade is considered until this many milliseconds
    /// have passed.
    /// </summary>
    private const int LaneCooldownMs = 20000;
    private readonly Stream _relay;
    /// <summary>
    /// Supplied by the caller, so other code holding the same semaphore cannot interleave its relay
    /// frames with the frames written here.
    /// </summary>
    private readonly SemaphoreSlim _relayWrite;
    private readonly Guid _sessionId;
    /// <summary>
    /// Set by RunLaneAsync through compare-exchange and cleared when that lane's pump ends; other
    /// code reads it with Volatile.Read.
    /// </summary>
    private Stream? _lane;
    /// <summary>
    /// Tick of the latest accepted probe reply on each path. Zero means none yet, which AgeOf maps
    /// to long.MaxValue.
    /// </summary>
    private long _relayProbe;
    private long _laneProbe;
    /// <summary>
    /// Tick of the last path flip. It starts at zero, so the first flip is only held down while the
    /// machine's uptime is under the hold-down.
    /// </summary>
    private long _lastChoice;
    private int _laneStreak;
    private long _laneCooldownUntil;
    /// <summary>
    /// Read by writers without a lock. True sends Data and CaptureFrame writes to the lane.
    /// </summary>
    private volatile bool _useLane;
    /// <summary>
    /// When set, lane frames go to this callback instead of the shared channel.
    /// </summary>
    private readonly Func<WireFrame, CancellationToken, Task>? _onLaneFrame;
    /// <summary>
    /// Raised on the requesting side for each Response capacity probe, with its path, request id
    /// and size.
    /// </summary>
    public event Action<Protocol.Transport.TransportPathKind, uint, int>? CapacityChunk;
    /// <summary>
    /// Capacity probes work only after this enables them. The responder answers Request and Select;
    /// the other side consumes Response and Accept.
    /// </summary>
    public void ConfigureCapacityProbes(bool enabled, bool responder = false) { _capacityEnabled = enabled; _capacityResponder = responder; }
    /// <summary>
    /// Asks the peer for response chunks on the given path. It throws InvalidOperationException if
    /// probes are off, and a failed write disposes that path's stream.
    /// </summary>
    public Task RequestCapacityAsync(Protocol.Transport.TransportPathKind path, uint id, CancellationToken ct)
        => WriteExplicitAsync(path, Protocol.Transport.TcpCapacityProbe.Encode(Protocol.Transport.TcpCapacityKind.Request, path, id, 0, 0), ct);
    /// <summary>
    /// Proposes a path to the responder and waits up to two seconds for a matching Accept. On
    /// success it pins the path and turns off automatic upgrades.
    /// </summary>
    public async Task<bool> SelectOutboundPathAsync(Protocol.Transport.TransportPathKind path, CancellationToken ct)
    {
        // Only one selection may be pending, so a call made while another is waiting returns false
        // at once.
        if (!_capacityEnabled || _selectionReply is not null) return false;
        var reply = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _selectionPath = path;
        // The id wraps from uint.MaxValue to 1, not 0.
        _selectionId++; if (_selectionId == 0) _selectionId = 1;
        _selectionReply = reply;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The two-second deadline covers both the write and the wait for the Accept.
            deadline.CancelAfter(TimeSpan.FromSeconds(2));
            // With abortPathOnCancellation false, a write that times out leaves the path stream
            // open instead of disposing it.
            await WriteExplicitAsync(path, Protocol.Transport.TcpCapacityProbe.Encode(Protocol.Transport.TcpCapacityKind.Select, path, _selectionId, 0, 0), deadline.Token, abortPathOnCancellation: false)
                .ConfigureAwait(false);
            if (!await reply.Task.WaitAsync(deadline.Token).ConfigureAwait(false)) return false;
            _explicitSelection = true;
            _useLane = path == Protocol.Transport.TransportPathKind.LanTcp;
            PathChanged?.Invoke();
            return true;
        }
        catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return false; }
        finally { _selectionReply = null; }
    }
    /// <summary>
    /// Writes a capacity probe on the named path. Any failure, except a cancellation the caller
    /// asked to keep, disposes that path's stream, which ends its pump.
    /// </summary>
    private async Task WriteExplicitAsync(
        Protocol.Transport.TransportPathKind path,
        byte[] payload,
        CancellationToken ct,
        bool abortPathOnCancellation = true)
    {
        if (!_capacityEnabled) throw new InvalidOperationException("Capacity probe not negotiated.");
        bool lan = path == Protocol.Transport.TransportPathKind.LanTcp;
        // A missing lane surfaces as IOException, which SelectOutboundPathAsync turns into false.
        var stream = lan ? Volatile.Read(ref _lane) ?? throw new IOException("LAN unavailable.") : _relay;
        try { await WritePathAsync(stream, lan ? _laneWrite : _relayWrite, MessageType.TransportProbe, payload, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (!abortPathOnCancellation) { throw; }
        catch { stream.Dispose(); throw; }
    }
    /// <summary>
    /// Ignores the probe if probes are off, if it fails to decode, or if it names a path other than
    /// the one it arrived on.
    /// </summary>
    private async Task HandleCapacityAsync(ReadOnlyMemory<byte> bytes, bool lane, CancellationToken ct)
    {
        if (!_capacityEnabled || !Protocol.Transport.TcpCapacityProbe.TryDecode(bytes.Span, out var kind, out var path, out var id, out var size)
            || lane != (path == Protocol.Transport.TransportPathKind.LanTcp)) return;
        // Requester side: Response chunks go straight to CapacityChunk subscribers.
        if (kind == Protocol.Transport.TcpCapacityKind.Response && !_capacityResponder) { CapacityChunk?.Invoke(path, id, size); return; }
        // Requester side: an Accept completes the pending selection only if both its id and its
        // path match the current attempt.
        if (kind == Protocol.Transport.TcpCapacityKind.Accept && !_capacityResponder)
        { if (id == _selectionId && path == _selectionPath) _selectionReply?.TrySetResult(true); return; }
        if (!_capacityResponder) return;
        if (kind == Protocol.Transport.TcpCapacityKind.Select)
        {
            long now = Environment.TickCount64;
            // Rate limit: a Select within one second of the last accepted one is dropped without a
            // reply. long.MinValue means none has been accepted yet.
            if (_lastSelectionAt != long.MinValue && unchecked(now - _lastSelectionAt) < 1000) return;
            // The responder pins the path the Select arrived on, which the earlier check already
            // made equal to path.
            _lastSelectionAt = now; _explicitSelection = true; _useLane = lane;
            await WriteExplicitAsync(path, Protocol.Transport.TcpCapacityProbe.Encode(Protocol.Transport.TcpCapacityKind.Accept, path, id, 0, 0), ct).ConfigureAwait(false);
            PathChanged?.Invoke();
            return;
        }
        // Only one burst of responses runs at a time. WaitAsync(0) returns false at once while a
        // burst is in progress, and the request is dropped.
        if (kind != Protocol.Transport.TcpCapacityKind.Request || !await _capacitySend.WaitAsync(0, ct).ConfigureAwait(false)) return;
        try
        {
            // The budget is asked with 16 and the chunk size. If it refuses, nothing is sent;
            // otherwise up to count chunks are attempted.
            if (!_capacityBudget.TryAccept(16, Protocol.Transport.PathProbeLimits.ChunkSizeBytes, Environment.TickCount64, out var count, out _)) return;
            // The burst stops after 1.5 s even if fewer than count chunks have gone out.
            long windowEndsAt = Environment.TickCount64 + 1500;
            for (int i = 0; i < count; i++)
            {
                if (Environment.TickCount64 >= windowEndsAt) break;
                using var frameCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Each chunk gets its own 10 s limit. A timeout keeps the path open, but any
                // exception ends the burst, and the semaphore is still released.
                frameCts.CancelAfter(10000);
                await WriteExplicitAsync(path, Protocol.Transport.TcpCapacityProbe.Encode(
                    Protocol.Transport.TcpCapacityKind.Response, path, id, i,
                    Protocol.Transport.PathProbeLimits.ChunkSizeBytes), frameCts.Token, abortPathOnCancellation: false).ConfigureAwait(false);
            }
        }
        finally { _capacitySend.Release(); }
    }
    public string TcpTransport => _useLane ? "LAN" : "Relay TCP";
    /// <summary>
    /// Round trip of the active path; PositiveInfinity until the first reply arrives on it.
    /// </summary>
    public double TcpRttMs => _useLane ? _laneMs : _relayMs;
    public double RelayRttMs => _relayMs;
    public double LaneRttMs => _laneMs;
    public long RelayProbeAgeMs => AgeOf(_relayProbe);
    public long LaneProbeAgeMs => AgeOf(_laneProbe);
    /// <summary>Age of the last keep-alive round trip on a path. Clamped at zero;
    /// <see cref="long.MaxValue"/> when no probe has arrived.</summary>
    private static long AgeOf(long lastProbeTick)
        => lastProbeTick == 0 ? long.MaxValue : Math.Max(0, Environment.TickCount64 - lastProbeTick);
    public bool HasLane => Volatile.Read(ref _lane) is not null;
    public bool UsingLane => _useLane;
    public bool HasRelayProbe => Volatile.Read(ref _relayProbe) != 0;
    public event Action? PathChanged;
    /// <summary>
    /// 0/1 flag, flipped atomically so only the first ReportNoUsablePath call raises the event.
    /// </summary>
    private int _noUsablePathReported;
    /// <summary>Raised once with a diagnostic when no usable path remains.</summary>
    public event Action<string>? NoUsablePath;
    /// <summary>Reports, at most once per stream, that no usable path remains.
    /// Calling it again is a no-op.</summary>
    public void ReportNoUsablePath(string reason)
    {
        if (Interlocked.Exchange(ref _noUsablePathReported, 1) != 0) return;
        try { NoUsablePath?.Invoke(reason); } catch { /* subscriber faults must not kill the reporter */ }
    }
    /// <summary>
    /// Bounded at 128, so the relay pump waits, and stops reading, whenever consumers fall behind.
    /// </summary>
    private readonly Channel<WireFrame> _frames = Channel.CreateBounded<WireFrame>(128);
    private readonly SemaphoreSlim _laneWrite = new(1);
    private Task? _relayPump;
    private int _disposed;
    /// <summary>
    /// Cancelled on dispose. This stops the relay pump and, through the linked token, any lane
    /// pump.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// PositiveInfinity marks no sample yet, so the first sample is taken as it is instead of being
    /// averaged.
    /// </summary>
    private double _relayMs = double.PositiveInfinity;
    private double _laneMs = double.PositiveInfinity;
    private readonly Protocol.Transport.PathProbeBudget _capacityBudget = new();
    private readonly SemaphoreSlim _capacitySend = new(1);
    private bool _capacityEnabled;
    private bool _capacityResponder;
    private bool _explicitSelection;
    private uint _selectionId;
    private Protocol.Transport.TransportPathKind _selectionPath;
    private TaskCompletionSource<bool>? _selectionReply;
    /// <summary>
    /// long.MinValue means no Select has been accepted yet, which the one-second rate limit checks
    /// for.
    /// </summary>
    private long _lastSelectionAt = long.MinValue;

    public SessionFrameStream(Stream relay, SemaphoreSlim relayWrite, Guid sessionId
        , Func<WireFrame, CancellationToken, Task>? onLaneFrame = null)
    {
        _relay = relay;
        _relayWrite = relayWrite;
        _sessionId = sessionId;
        _onLaneFrame = onLaneFrame;
    }

    /// <summary>
    /// The ??= makes this idempotent: the relay pump starts once, and DisposeAsync later awaits it.
    /// </summary>
    public void StartReader() => _relayPump ??= PumpAsync(_relay, supplementary: false, _cts.Token);

    /// <summary>
    /// Attaches one lane and pumps it until it fails or either token is cancelled. Attaching a
    /// second lane while one is present throws IOException.
    /// </summary>
    public async Task RunLaneAsync(Stream lane, CancellationToken ct)
    {
        if (Interlocked.CompareExchange(ref _lane, lane, null) is not null)
            throw new IOException("LAN lane already attached.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        try
        {
            await PumpAsync(lane, supplementary: true, linked.Token).ConfigureAwait(false);
        }
        finally
        {
            // Clears the field only if it still holds this lane, then forces relay routing and
            // raises PathChanged.
            Interlocked.CompareExchange(ref _lane, null, lane);
            _useLane = false;
            PathChanged?.Invoke();
        }
    }

    /// <summary>
    /// base.Dispose() runs Dispose(true), which cancels _cts. The method then waits for the relay
    /// pump to finish and swallows its failure.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        base.Dispose();
        if (_relayPump is not null)
        {
            try { await _relayPump.ConfigureAwait(false); }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested) { }
            catch { }
        }
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Reads frames until the path closes or fails. Relay errors complete the channel with the
    /// exception; lane errors propagate to RunLaneAsync.
    /// </summary>
    private async Task PumpAsync(Stream source, bool supplementary, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var frame = await FrameIo.ReadFrameOwnedAsync(source, ct).ConfigureAwait(false)
                    ?? throw new IOException("Session path closed.");
                var (message, owner) = frame;
                try
                {
                // Frames for another session are dropped, and Guid.Empty is accepted. The finally
                // block still disposes the pooled buffer on continue.
                if (message.SessionId != _sessionId && message.SessionId != Guid.Empty) continue;
                if (message.MessageType == MessageType.TransportProbe)
                {
                    if (Protocol.Transport.TcpCapacityProbe.IsEnvelope(message.Payload.Span))
                    { await HandleCapacityAsync(message.Payload, supplementary, ct).ConfigureAwait(false); continue; }
                    var probe = JsonSerializer.Deserialize<PathProbe>(message.Payload.Span);
                    if (probe is null) continue;
                    // A request is echoed back on the same path with Reply set, carrying the
                    // sender's own tick back to it.
                    if (!probe.Reply)
                    {
                        await WritePathAsync(source, supplementary ? _laneWrite : _relayWrite, MessageType.TransportProbe,
                            JsonSerializer.SerializeToUtf8Bytes(probe with { Reply = true }), ct).ConfigureAwait(false);
                        continue;
                    }
                    // The round trip is the local tick minus the echoed tick. Samples below 0 or
                    // above 10 s are discarded.
                    long now = Environment.TickCount64, ms = unchecked(now - probe.Tick);
                    if (ms < 0 || ms > 10_000) continue;
                    // Exponential average: with a previous value of 20 ms and a sample of 30 ms,
                    // 20*.8 + 30*.2 gives 22 ms.
                    if (supplementary) { _laneMs = double.IsFinite(_laneMs) ? _laneMs * .8 + ms * .2 : ms; _laneProbe = now; }
                    else { _relayMs = double.IsFinite(_relayMs) ? _relayMs * .8 + ms * .2 : ms; _relayProbe = now; }
                    continue;
                }
                // Copy the payload before the pooled buffer is returned.
                var received = new WireFrame(message.MessageType, message.SessionId,
                    message.Payload.ToArray());
                // The lane may carry only Data and CaptureFrame. Any other type ends the lane pump
                // with InvalidDataException.
                if (supplementary && received.MessageType is not (
                    MessageType.Data
                    or MessageType.CaptureFrame)) throw new InvalidDataException("Unexpected supplementary path message.");
                if (supplementary && _onLaneFrame is not null)
                    await _onLaneFrame(received, ct).ConfigureAwait(false);
                else
                    await _frames.Writer.WriteAsync(received, ct).ConfigureAwait(false);
                }
                finally { owner?.Dispose(); }
            }
        }
        catch (Exception ex) when (!supplementary)
        {
            // Readers of the channel receive this exception once the buffered frames have been
            // read.
            _frames.Writer.TryComplete(ex);
        }
    }

    /// <summary>
    /// Runs until ct is cancelled. Each second it probes the relay, probes the lane with a 750 ms
    /// limit, and then re-evaluates the path.
    /// </summary>
    public async Task MonitorAsync(CancellationToken ct)
    {
        while (true)
        {
            await Task.Delay(1_000, ct).ConfigureAwait(false);
            // A relay probe failure is not caught, so it ends MonitorAsync.
            await WritePathAsync(_relay, _relayWrite, MessageType.TransportProbe,
                JsonSerializer.SerializeToUtf8Bytes(new PathProbe(Environment.TickCount64, false)), ct).ConfigureAwait(false);
            var lane = Volatile.Read(ref _lane);
            if (lane is not null)
            {
                try
                {
                    using var laneCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    laneCts.CancelAfter(750);
                    await WritePathAsync(lane, _laneWrite, MessageType.TransportProbe,
                        JsonSerializer.SerializeToUtf8Bytes(new PathProbe(Environment.TickCount64, false)), laneCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch
                {
                    // A failed lane probe starts the cooldown and disposes the lane, which makes
                    // its pump fail so RunLaneAsync detaches it.
                    _laneCooldownUntil = Environment.TickCount64 + LaneCooldownMs;
                    lane.Dispose();
                }
            }
            long now = Environment.TickCount64;
            bool desired = _useLane;
            bool laneFresh = lane is not null && unchecked(now - _laneProbe) < LaneProbeTimeoutMs;
            // Downgrade when the lane is stale, even if the path was pinned by explicit selection.
            if (_useLane && !laneFresh)
            {
                desired = false;
                _laneCooldownUntil = now + LaneCooldownMs;
            }
            else if (!_explicitSelection && !_useLane && laneFresh && unchecked(now - _lastChoice) > PathSwitchHoldDownMs
                && now > _laneCooldownUntil)
                if (unchecked(now - _relayProbe) > RelayProbeTimeoutMs || _laneMs + LaneUpgradeMarginMs < _relayMs) { if (++_laneStreak >= LaneUpgradeStreak) { desired = true; _laneStreak = 0; } }
                else _laneStreak = 0;
            // A flip still waits out the hold-down. For example, a lane that goes stale 5 s after
            // an upgrade is abandoned only 15 s after that upgrade.
            if (unchecked(now - _lastChoice) > PathSwitchHoldDownMs && desired != _useLane)
            {
                _useLane = desired;
                _lastChoice = now;
                PathChanged?.Invoke();
            }
        }
    }

    /// <summary>Handles a keep-alive probe that arrived on the relay, then re-evaluates
    /// whether the lane should be used.</summary>
    public async Task HandleRelayProbeAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        // Capacity envelopes arriving through this entry point are treated as relay probes.
        if (Protocol.Transport.TcpCapacityProbe.IsEnvelope(bytes.Span))
        { await HandleCapacityAsync(bytes, lane: false, ct).ConfigureAwait(false); return; }
        var probe = JsonSerializer.Deserialize<PathProbe>(bytes.Span);
        if (probe is null) return;
        if (!probe.Reply)
            await WritePathAsync(_relay, _relayWrite, MessageType.TransportProbe,
                JsonSerializer.SerializeToUtf8Bytes(probe with { Reply = true }), ct).ConfigureAwait(false);
        else
        {
            long now = Environment.TickCount64;
            long ms = unchecked(now - probe.Tick);
            if (ms < 0 || ms > 10_000) return;
            // Here the relay round trip is replaced by the latest sample, not averaged.
            _relayMs = ms;
            _relayProbe = now;
        }
        // Applies the same upgrade and downgrade rule as MonitorAsync, so a relay probe can
        // trigger a flip between monitor ticks.
        long t = Environment.TickCount64;
        bool desired = _useLane;
        bool laneFresh = Volatile.Read(ref _lane) is not null && t - _laneProbe < LaneProbeTimeoutMs;
        if (_useLane && !laneFresh) { desired = false; _laneCooldownUntil = t + LaneCooldownMs; }
        else if (!_explicitSelection && !_useLane && laneFresh && t - _lastChoice > PathSwitchHoldDownMs
            && t > _laneCooldownUntil)
            if (t - _relayProbe > RelayProbeTimeoutMs || _laneMs + LaneUpgradeMarginMs < _relayMs) { if (++_laneStreak >= LaneUpgradeStreak) { desired = true; _laneStreak = 0; } }
            else _laneStreak = 0;
        if (t - _lastChoice > PathSwitchHoldDownMs && desired != _useLane)
        {
            _useLane = desired;
            _lastChoice = t;
            PathChanged?.Invoke();
        }
    }

    public async Task WriteFrameAsync(MessageType type, Guid sessionId, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        // Throws once Dispose has set the flag.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // Capture input always travels on the relay.
        if (type == MessageType.CaptureInput)
        {
            await WritePathAsync(_relay, _relayWrite, type, payload, ct).ConfigureAwait(false);
            return;
        }
        var lane = Volatile.Read(ref _lane);
        // Only Data and CaptureFrame go to the lane, and only while _useLane is set and a lane is
        // attached.
        if (_useLane && lane is not null && type is MessageType.Data
            or MessageType.CaptureFrame)
        {
            try
            {
                // Bound the lane write; on failure drop the lane and fall back to the relay.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A one-second bound, so a stalled lane delays the frame by at most that long
                // before the relay fallback.
                deadline.CancelAfter(TimeSpan.FromSeconds(1));
                await WritePathAsync(lane, _laneWrite, type, payload, deadline.Token).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch
            {
                // Turns off the lane, starts the cooldown and disposes the lane so its pump ends.
                // The same frame is then sent on the relay below.
                _useLane = false; _laneCooldownUntil = Environment.TickCount64 + LaneCooldownMs; lane.Dispose();
                PathChanged?.Invoke();
            }
        }
        await WritePathAsync(_relay, _relayWrite, type, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The per-path semaphore keeps whole frames from interleaving on one stream.
    /// </summary>
    private async Task WritePathAsync(Stream path, SemaphoreSlim write, MessageType type,
        ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        await write.WaitAsync(ct).ConfigureAwait(false);
        try { await FrameIo.WriteFrameAsync(path, type, _sessionId, bytes, ct).ConfigureAwait(false); }
        finally { write.Release(); }
    }

    /// <summary>
    /// The owner is always null because the pumps have already copied payloads into arrays.
    /// </summary>
    public async Task<(WireFrame Frame, IMemoryOwner<byte>? Owner)?> ReadFrameAsync(CancellationToken ct)
        => (await _frames.Reader.ReadAsync(ct).ConfigureAwait(false), null);

    protected override void Dispose(bool disposing)
    {
        // The interlocked exchange makes the cleanup run only once, even if Dispose is called
        // repeatedly.
        if (disposing && Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _cts.Cancel();
            _lane?.Dispose();
            _frames.Writer.TryComplete();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Not a byte stream: frames move only through WriteFrameAsync and ReadFrameAsync, and the
    /// byte-level Stream members are unsupported.
    /// </summary>
    public override bool CanRead => false;
    public override bool CanWrite => false;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// JSON keep-alive body holding the sender's tick; Reply is false on the request and true on
    /// the echo.
    /// </summary>
    private sealed record PathProbe(long Tick, bool Reply);
}
