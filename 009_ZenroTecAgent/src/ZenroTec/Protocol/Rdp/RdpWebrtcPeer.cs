/*
 * Carries a byte stream for one RDP session over WebRTC data channels. One side calls OfferAsync
 * and creates the channels; the other answers an offer passed to HandleAsync. Outgoing signaling
 * is stamped with purpose, session id and ticket, and incoming signaling is filtered on the same
 * three values. Remote ICE candidates that arrive before the remote description are queued and
 * flushed once it is applied. Outgoing bytes become sequence-numbered frames on a data lane, or on
 * a priority control lane for short payloads once a hello/acknowledge exchange confirms it. Each
 * lane reorders incoming frames into one bounded receive queue, and every close, failure or
 * protocol violation funnels into Fail.
 */
using System.Threading.Channels;
using System.Linq;
using ZenroTec.Protocol.Capture;
using SIPSorcery.Net;

namespace ZenroTec.Protocol.Rdp;

internal sealed class RdpWebrtcPeer : IAsyncDisposable
{
    /// <summary>
    /// Bind accepts only channels with these two labels, and the control label only when
    /// independent frames are enabled.
    /// </summary>
    private const string DataChannelLabel = "rdp-data";
    private const string ControlChannelLabel = "rdp-ctrl";
    /// <summary>
    /// The opener repeats ControlHello on the control lane until the answerer replies with
    /// ControlHelloAck. ConsumeControlHandshake swallows both, so neither reaches the receive
    /// queue.
    /// </summary>
    private static readonly byte[] ControlHello = "ZenroTec rdp-ctrl v1"u8.ToArray();
    private static readonly byte[] ControlHelloAck = "ZenroTec rdp-ctrl v1 acknowledged"u8.ToArray();
    /// <summary>
    /// Delay between hello retries in AnnounceControlChannelAsync, and the wait before its one-time
    /// ctrl-channel-pending diagnostic.
    /// </summary>
    internal static int ControlHelloIntervalMs = 5_000;
    /// <summary>
    /// Most out-of-order frames a lane may buffer while waiting for the next expected sequence;
    /// past this, ReceiveFrame fails the peer instead of growing.
    /// </summary>
    private const int IncomingReorderCapacity = 256;
    // 128 frames @ 16 KiB, bounding fragmented/decrypted payload residency before consumption.
    private readonly Channel<byte[]> _received = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(128) { SingleReader = true, SingleWriter = true, FullMode = BoundedChannelFullMode.Wait });
    /// <summary>
    /// SendAsync routes payloads shorter than this to the control lane; payloads of 256 bytes or
    /// more go on the data lane.
    /// </summary>
    private const int ControlFrameThreshold = 256;
    // 16 frames @ 16 KiB; bounds SCTP retransmit memory.
    private const int DataBacklogLimit = 256 * 1024;
    private readonly Guid _sessionId;
    private readonly string _ticket;
    private readonly bool _independentFrames;
    private readonly Func<WebrtcSignalingPayload, CancellationToken, Task> _signal;
    /// <summary>
    /// Completes when the data channel opens, faults in Fail and is cancelled on dispose.
    /// Continuations run asynchronously, so awaiting code does not run inline on the library's
    /// callback thread.
    /// </summary>
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Remote candidates received before a remote description is set; this list is also the lock
    /// that guards _remoteReady.
    /// </summary>
    private readonly List<RTCIceCandidateInit> _pendingIce = [];
    private readonly Lane _data = new();
    private readonly Lane _control = new();
    private RTCPeerConnection? _pc;
    private bool _remoteReady;
    /// <summary>
    /// True only on the OfferAsync side, which is the side that sends the control hello.
    /// </summary>
    private bool _opener;
    /// <summary>
    /// Stays 0 until the first handshake message or payload arrives on the control lane, then is
    /// set once through Interlocked; senders read it with Volatile.
    /// </summary>
    private int _controlConfirmed;
    private int _disposed;
    /// <summary>
    /// Only the first error is stored, through CompareExchange; SendFrame wraps it in the
    /// IOException it throws.
    /// </summary>
    private Exception? _failure;
    /// <summary>
    /// Last reported connection state, stored as an int so the delayed disconnect check can see
    /// whether the state moved on.
    /// </summary>
    private int _connectionState;

    public event Action<string>? Diagnostic;

    public RdpWebrtcPeer(Guid sessionId, string ticket,
        Func<WebrtcSignalingPayload, CancellationToken, Task> signal,
        bool independentFrames = false)
    { _sessionId = sessionId; _ticket = ticket; _signal = signal; _independentFrames = independentFrames; }

    public Task Ready => _ready.Task;
    /// <summary>
    /// Both lanes feed this one queue, so order holds within a lane but not across lanes. Reads
    /// fail once the queue is drained and completed by Fail or by dispose.
    /// </summary>
    public Task<byte[]> ReceiveAsync(CancellationToken ct) => _received.Reader.ReadAsync(ct).AsTask();

    /// <summary>
    /// These are the next sequence numbers per lane, so they also count control hello and ack
    /// frames.
    /// </summary>
    internal (uint Data, uint Control) FramesSent
        => (_data.Sent, _control.Sent);

    private RTCPeerConnection Create(WebrtcIceServerDto[] servers)
    {
        // Each selected server contributes one RTCIceServer per URL, and every entry shares that
        // server's username and credential.
        var pc = new RTCPeerConnection(new RTCConfiguration
        {
            iceServers = DirectWebrtcIcePolicy.SelectServers(servers)
                .SelectMany(s => s.Urls.Select(url => new RTCIceServer { urls = url, username = s.Username, credential = s.Credential }))
                .ToList(),
        }, 0, null, false);
        _pc = pc;
        // Counts local candidate types for the summary logged on connect. The sorted keys keep the
        // summary order stable, and the lock spans the gathering and state callbacks.
        var localCandidateTypes = new SortedDictionary<string, int>();
        pc.onicecandidate += c =>
        {
            // Null candidates, and candidates the policy rejects, are neither counted nor
            // signalled.
            if (c is null || _disposed != 0) return;
            if (!DirectWebrtcIcePolicy.AllowsCandidate(c.candidate)) return;
            var candidateType = ParseCandidateType(c.candidate);
            if (candidateType is not null)
                lock (localCandidateTypes)
                    localCandidateTypes[candidateType] = localCandidateTypes.TryGetValue(candidateType, out var count) ? count + 1 : 1;
            // CreateOffer gathers on a worker; SendAsync may synchronously write the
            // answerer's ICE response into this peer, so this must never block.
            _ = SendIceAsync(new WebrtcSignalingPayload { Kind = "ice-candidate", Candidate = c.candidate, SdpMid = c.sdpMid, SdpMLineIndex = c.sdpMLineIndex }, CancellationToken.None);
        };
        // The answerer gets its channels here, while the opener binds its own in OfferAsync; Bind
        // ignores a second channel for a lane that is already filled.
        pc.ondatachannel += Bind;
        pc.onconnectionstatechange += state =>
        {
            // Recorded before anything else so that FailDisconnectedAsync compares against the
            // latest state.
            Volatile.Write(ref _connectionState, (int)state);
            Diagnostic?.Invoke($"connection-state={state}");
            if (state == RTCPeerConnectionState.connected)
            {
                string candidateSummary;
                lock (localCandidateTypes)
                    candidateSummary = localCandidateTypes.Count == 0
                        ? "-"
                        : string.Join(" ", localCandidateTypes.Select(pair => $"{pair.Key}={pair.Value}"));
                Diagnostic?.Invoke("ice-local-candidates " + candidateSummary);
                if (TryDescribeNominatedPair(pc, out var local, out var remote))
                {
                    var route = ClassifyRoute(local.Type, remote.Type);
                    Diagnostic?.Invoke($"ice-nominated-pair route={route} localType={local.Type} localProtocol={local.Protocol} localAddress={local.Address} localPort={local.Port} " +
                        $"remoteType={remote.Type} remoteProtocol={remote.Protocol} remoteAddress={remote.Address} remotePort={remote.Port}");
                }
                else Diagnostic?.Invoke("ice-nominated-pair unavailable");
            }
            // closed and failed fail the peer at once, while disconnected gets a delayed recheck
            // instead.
            if (state is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
                Fail(new IOException("RDP WebRTC connection closed."));
            else if (state == RTCPeerConnectionState.disconnected)
                _ = FailDisconnectedAsync();
        };
        return pc;
    }

    /// <summary>
    /// Returns the token after "typ" in an SDP candidate line; for example, a line containing "typ
    /// srflx" gives srflx. Index 0 is skipped, and a trailing "typ" with nothing after it yields
    /// null.
    /// </summary>
    private static string? ParseCandidateType(string candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return null;
        var tokens = candidate.Split(' ');
        for (var i = 1; i < tokens.Length - 1; i++)
            if (tokens[i] == "typ") return tokens[i + 1];
        return null;
    }

    /// <summary>
    /// Picks the most indirect type on either side: relay beats srflx/prflx, which beats host. For
    /// example, host with prflx gives srflx, and two unrecognised types give unknown.
    /// </summary>
    private static string ClassifyRoute(string localType, string remoteType)
        => localType == "relay" || remoteType == "relay" ? "relay"
            : localType is "srflx" or "prflx" || remoteType is "srflx" or "prflx" ? "srflx"
            : localType == "host" || remoteType == "host" ? "host" : "unknown";

    /// <summary>
    /// Reads the nominated pair from the library's non-public ICE channel through reflection. Any
    /// missing member, null or exception yields false. A pair is reported only if at least one side
    /// has a non-empty type.
    /// </summary>
    private static bool TryDescribeNominatedPair(RTCPeerConnection pc, out IceCandidateDescription local, out IceCandidateDescription remote)
    {
        local = remote = default;
        try
        {
            var ice = pc.GetType().GetField("_rtpIceChannel", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(pc);
            var entry = ice?.GetType().GetProperty("NominatedEntry", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(ice);
            if (entry is null) return false;
            var localCandidate = entry.GetType().GetField("LocalCandidate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(entry);
            var remoteCandidate = entry.GetType().GetField("RemoteCandidate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)?.GetValue(entry);
            if (localCandidate is null || remoteCandidate is null) return false;
            local = DescribeIceCandidate(localCandidate);
            remote = DescribeIceCandidate(remoteCandidate);
            return local.Type.Length > 0 || remote.Type.Length > 0;
        }
        catch { return false; }
    }

    private static IceCandidateDescription DescribeIceCandidate(object candidate)
    {
        // Public, case-insensitive property lookup whose result is trimmed; a missing property or
        // a null value reads as an empty string.
        string Read(object value, string name) => value.GetType()
            .GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.IgnoreCase)
            ?.GetValue(value)?.ToString()?.Trim() ?? "";
        return new(Read(candidate, "type").ToLowerInvariant(), Read(candidate, "protocol"), Read(candidate, "address"), Read(candidate, "port"));
    }

    private readonly record struct IceCandidateDescription(string Type, string Protocol, string Address, string Port);

    /// <summary>
    /// Fails only if, after three seconds, the peer is not disposed and the last recorded state is
    /// still disconnected; a reconnect during the wait avoids the failure.
    /// </summary>
    private async Task FailDisconnectedAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
        if (_disposed != 0 || Volatile.Read(ref _connectionState) != (int)RTCPeerConnectionState.disconnected) return;
        Fail(new IOException("RDP WebRTC connection remained disconnected."));
    }

    /// <summary>
    /// The opener path. It sends the selected server list inside the offer, and the answerer builds
    /// its connection from that list in HandleAsync.
    /// </summary>
    public async Task OfferAsync(WebrtcIceServerDto[] servers, CancellationToken ct)
    {
        servers = DirectWebrtcIcePolicy.SelectServers(servers);
        Diagnostic?.Invoke($"offer-start iceMode=direct-only stunServers={servers.Length} turnServers=0");
        var pc = Create(servers);
        // Because _pc is now set, a later offer arriving through HandleAsync is ignored.
        _opener = true;
        // Channels are unordered; ReceiveFrame restores order per lane from frame sequence
        // numbers.
        var data = await pc.createDataChannel(DataChannelLabel, new RTCDataChannelInit { ordered = false }).ConfigureAwait(false);
        Bind(data);
        if (_independentFrames)
        {
            var control = await pc.createDataChannel(ControlChannelLabel, new RTCDataChannelInit { ordered = false }).ConfigureAwait(false);
            control.SendPriority = true;
            Bind(control);
        }
        var offer = pc.createOffer(new RTCOfferOptions());
        await pc.setLocalDescription(offer).ConfigureAwait(false);
        await SendSignalAsync(new WebrtcSignalingPayload { Kind = "offer", SdpType = "offer", Sdp = offer.sdp, IceServers = servers }, ct).ConfigureAwait(false);
        Diagnostic?.Invoke("offer-sent");
    }

    /// <summary>
    /// Silently drops payloads after dispose or for another purpose, session or ticket. Oversized
    /// SDP (over 64 KiB) or candidate text (over 4 KiB) throws to the caller rather than failing
    /// the peer.
    /// </summary>
    public async Task HandleAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        if (_disposed != 0 || payload.Purpose != "rdp" ||
            payload.SessionId != _sessionId.ToString("N") ||
            !WebrtcSignalingTicket.FixedEquals(_ticket, payload.Ticket)) return;
        Diagnostic?.Invoke("signal kind=" + payload.Kind + " state=" + (payload.State ?? "-"));
        if ((payload.Sdp?.Length ?? 0) > 64 * 1024 || (payload.Candidate?.Length ?? 0) > 4 * 1024)
            throw new InvalidDataException("RDP signaling exceeds limits.");
        if (payload.Kind == "offer")
        {
            // Only the first offer is answered; repeat offers and offers after OfferAsync are
            // ignored.
            if (_pc is not null) return;
            var pc = Create(payload.IceServers);
            ApplyRemote(pc, RTCSdpType.offer, payload.Sdp);
            var answer = pc.createAnswer(null);
            await pc.setLocalDescription(answer).ConfigureAwait(false);
            await SendSignalAsync(new WebrtcSignalingPayload { Kind = "answer", SdpType = "answer", Sdp = answer.sdp }, ct).ConfigureAwait(false);
        }
        else if (payload.Kind == "answer" && _pc is { } answerPc) ApplyRemote(answerPc, RTCSdpType.answer, payload.Sdp);
        else if (payload.Kind == "ice-candidate" && !string.IsNullOrWhiteSpace(payload.Candidate))
        {
            if (!DirectWebrtcIcePolicy.AllowsCandidate(payload.Candidate)) return;
            // A missing line index becomes 0, and the value is clamped before the cast, so -1
            // becomes 0 and 70000 becomes 65535.
            var ice = new RTCIceCandidateInit { candidate = payload.Candidate, sdpMid = payload.SdpMid, sdpMLineIndex = (ushort)Math.Clamp(payload.SdpMLineIndex ?? 0, 0, ushort.MaxValue) };
            lock (_pendingIce)
            {
                // Candidates are added directly once the remote description is set. Before that,
                // up to 128 are queued and the 129th throws.
                if (_remoteReady) _pc!.addIceCandidate(ice);
                else if (_pendingIce.Count < 128) _pendingIce.Add(ice);
                else throw new InvalidDataException("Too many ICE candidates.");
            }
        }
    }

    /// <summary>
    /// Setting _remoteReady and flushing under the same lock that HandleAsync uses means no
    /// candidate can be queued after the flush and then left behind.
    /// </summary>
    private void ApplyRemote(RTCPeerConnection pc, RTCSdpType type, string? sdp)
    {
        if (pc.setRemoteDescription(new RTCSessionDescriptionInit { type = type, sdp = DirectWebrtcIcePolicy.FilterRemoteSdp(sdp) }) != SetDescriptionResultEnum.OK)
            throw new InvalidDataException("RDP WebRTC SDP rejected.");
        lock (_pendingIce)
        {
            _remoteReady = true;
            foreach (var ice in _pendingIce) pc.addIceCandidate(ice);
            _pendingIce.Clear();
        }
    }

    /// <summary>
    /// A channel with any other label is ignored, as is a second channel for an already bound lane.
    /// </summary>
    private void Bind(RTCDataChannel channel)
    {
        var control = channel.label == ControlChannelLabel;
        if (control ? !_independentFrames : channel.label != DataChannelLabel) return;
        var lane = control ? _control : _data;
        if (lane.Channel is not null) return;
        lane.Channel = channel;
        if (control) channel.SendPriority = true;
        channel.onopen += () =>
        {
            Diagnostic?.Invoke(control ? "ctrl-channel-open" : "datachannel-open");
            // Ready tracks the data channel only; opening the control lane does not complete it.
            if (!control) _ready.TrySetResult();
            else if (_opener) _ = AnnounceControlChannelAsync();
        };
        channel.onclose += () =>
        {
            Diagnostic?.Invoke(control ? "ctrl-channel-close" : "datachannel-close");
            // Closing either lane fails the whole peer.
            Fail(new IOException("RDP DataChannel closed."));
        };
        channel.onmessage += (_, _, data) => ReceiveFrame(lane, data);
        // Covers a channel that is already open when bound; TrySetResult makes a second Ready
        // signal harmless.
        if (channel.readyState == RTCDataChannelState.open)
        {
            Diagnostic?.Invoke(control ? "ctrl-channel-open" : "datachannel-open");
            if (!control) _ready.TrySetResult();
            else if (_opener) _ = AnnounceControlChannelAsync();
        }
    }
    /// <summary>
    /// Rejects frames larger than 16 KiB plus the header, and frames that do not parse. Every
    /// consecutive frame from Expected is then released. For example, with Expected 5, frames 7 and
    /// 6 are held; frame 5 then releases 5, 6 and 7 and leaves Expected at 8.
    /// </summary>
    private void ReceiveFrame(Lane lane, byte[] data)
    {
        if (data.Length > 16 * 1024 + RdpWebrtcFrame.HeaderSize || !RdpWebrtcFrame.TryParse(data, out var sequence, out var payload))
        {
            Fail(new InvalidDataException("Invalid or overflowing RDP DataChannel stream."));
            return;
        }
        // TryWrite cannot await and therefore cannot inline-run the writer.
        lock (lane.Incoming)
        {
            // Sequences already released are dropped as duplicates.
            if (sequence < lane.Expected) return;
            // A repeat of a sequence that is already buffered is accepted even at capacity, since
            // it only replaces that entry.
            if (lane.Incoming.Count >= IncomingReorderCapacity && !lane.Incoming.ContainsKey(sequence))
            {
                Fail(new InvalidDataException("RDP DataChannel reorder window exceeded."));
                return;
            }
            lane.Incoming[sequence] = payload.ToArray();
            while (lane.Incoming.Remove(lane.Expected, out var next))
            {
                lane.Expected++;
                // On the control lane each released payload first goes through the handshake
                // check; hello and ack are consumed instead of queued.
                if (ReferenceEquals(lane, _control) && ConsumeControlHandshake(next)) continue;
                // Fails when 128 payloads are already waiting unread, so the peer fails rather
                // than dropping or blocking.
                if (!_received.Writer.TryWrite(next))
                {
                    Fail(new InvalidDataException("RDP DataChannel receive queue overflow."));
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Any control-lane payload confirms the lane. A hello makes this side reply with an ack, and
    /// an ordinary payload passes through (returns false) after confirming the lane for this side's
    /// own role.
    /// </summary>
    private bool ConsumeControlHandshake(byte[] payload)
    {
        if (payload.AsSpan().SequenceEqual(ControlHello))
        {
            ConfirmControlChannel("answerer");
            _ = SendOnLaneAsync(_control, ControlHelloAck);
            return true;
        }
        if (payload.AsSpan().SequenceEqual(ControlHelloAck))
        {
            ConfirmControlChannel("opener");
            return true;
        }
        ConfirmControlChannel(_opener ? "opener" : "answerer");
        return false;
    }

    private void ConfirmControlChannel(string side)
    {
        // Only the first confirmation logs, whichever message or side triggers it.
        if (Interlocked.Exchange(ref _controlConfirmed, 1) == 0)
            Diagnostic?.Invoke("ctrl-channel-confirmed side=" + side);
    }

    /// <summary>
    /// Runs on the opener only. It sends hello, waits the interval and repeats until the lane is
    /// confirmed or shutdown; the pending diagnostic appears at most once, after the first
    /// unanswered interval.
    /// </summary>
    private async Task AnnounceControlChannelAsync()
    {
        var reported = false;
        while (!_shutdown.IsCancellationRequested && Volatile.Read(ref _controlConfirmed) == 0)
        {
            await SendOnLaneAsync(_control, ControlHello).ConfigureAwait(false);
            try { await Task.Delay(ControlHelloIntervalMs, _shutdown.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { break; }
            if (!reported && Volatile.Read(ref _controlConfirmed) == 0)
            {
                reported = true;
                Diagnostic?.Invoke("ctrl-channel-pending");
            }
        }
    }

    /// <summary>
    /// Sends handshake frames in the background under the lane lock, so their sequence numbers
    /// cannot interleave with SendAsync. Cancellation from shutdown is swallowed; other errors call
    /// Fail only while the peer is neither failed nor disposed.
    /// </summary>
    private async Task SendOnLaneAsync(Lane lane, ReadOnlyMemory<byte> payload)
    {
        try
        {
            await lane.SendLock.WaitAsync(_shutdown.Token).ConfigureAwait(false);
            // Sent is read and incremented under the lock, which keeps each lane's sequence
            // numbers unique and gap-free.
            try { SendFrame(lane, lane.Sent++, payload.Span); }
            finally { lane.SendLock.Release(); }
        }
        catch (OperationCanceledException) when (_shutdown.IsCancellationRequested) { }
        catch (Exception ex) when (_failure is null && _disposed == 0) { Fail(ex); }
    }

    /// <summary>
    /// Throws IOException before framing if the peer has failed, the lane has no channel, or the
    /// channel is not open, checked in that order.
    /// </summary>
    private void SendFrame(Lane lane, uint sequence, ReadOnlySpan<byte> bytes)
    {
        if (_failure is not null) throw new IOException("RDP channel failed.", _failure);
        var channel = lane.Channel;
        if (channel is null) throw new IOException("RDP channel is not ready.");
        if (channel.readyState != RTCDataChannelState.open) throw new IOException("RDP channel closed.");
        var frame = RdpWebrtcFrame.Create(sequence, bytes);
        channel.send(frame, 0, frame.Length);
    }

    /// <summary>
    /// Splits bytes into 16 KiB chunks, each with its own sequence number; for example, 40000 bytes
    /// go as 16384, 16384 and 7232. The lane lock is held across all chunks, so one call gets
    /// consecutive numbers. An empty payload sends nothing.
    /// </summary>
    public async Task SendAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct)
    {
        // Short frames use the low-volume control lane once it is confirmed;
        // full frames keep data sequences dense on the media lane.
        var lane = _independentFrames && bytes.Length < ControlFrameThreshold && Volatile.Read(ref _controlConfirmed) != 0
            ? _control : _data;
        await lane.SendLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            for (var offset = 0; offset < bytes.Length; offset += 16 * 1024)
            {
                // Only the data lane waits on the buffer; control payloads are under 256 bytes and
                // are sent at once.
                if (ReferenceEquals(lane, _data))
                {
                    // >30s with the SCTP queue still over 256 KiB is a dead association.
                    var waitStarted = Environment.TickCount64;
                    // Polls every 10 ms and throws if the channel closes or the peer fails while
                    // waiting.
                    while (lane.Channel!.bufferedAmount > DataBacklogLimit)
                    {
                        if (lane.Channel.readyState != RTCDataChannelState.open) throw new IOException("RDP channel closed.");
                        if (_failure is not null || Environment.TickCount64 - waitStarted > 30_000)
                            throw new IOException("RDP DataChannel send stalled.", _failure);
                        await Task.Delay(10, ct).ConfigureAwait(false);
                    }
                }
                var length = Math.Min(16 * 1024, bytes.Length - offset);
                SendFrame(lane, lane.Sent++, bytes.Span.Slice(offset, length));
            }
        }
        finally { lane.SendLock.Release(); }
    }

    private Task SendSignalAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    {
        // The "N" format gives 32 hex digits without hyphens, the same form HandleAsync compares
        // against.
        payload.Purpose = "rdp"; payload.SessionId = _sessionId.ToString("N"); payload.Ticket = _ticket;
        return _signal(payload, ct);
    }

    /// <summary>
    /// Candidates are sent fire-and-forget, so a signaling error here fails the peer instead of
    /// going unobserved.
    /// </summary>
    private async Task SendIceAsync(WebrtcSignalingPayload payload, CancellationToken ct)
    { try { await SendSignalAsync(payload, ct).ConfigureAwait(false); } catch (Exception ex) { Fail(ex); } }

    /// <summary>
    /// Fail may run many times, but the first error is the one kept by _failure, Ready and the
    /// queue. Cancelling _shutdown stops the hello loop and pending handshake sends. Reading
    /// Ready's exception marks the faulted task observed even if nobody awaits it.
    /// </summary>
    private void Fail(Exception error)
    {
        Diagnostic?.Invoke("failed=" + error.GetType().Name + ":" + error.Message);
        _shutdown.Cancel();
        Interlocked.CompareExchange(ref _failure, error, null);
        if (_ready.TrySetException(error)) _ = _ready.Task.Exception;
        _received.Writer.TryComplete(error);
    }

    public ValueTask DisposeAsync()
    {
        // Runs once. The queue completes without an error, so readers first drain what is left; a
        // Ready that is still pending becomes cancelled; then the connection is closed.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Diagnostic?.Invoke("disposed");
            _shutdown.Cancel();
            _ready.TrySetCanceled();
            _received.Writer.TryComplete();
            _pc?.close();
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Per-channel state. Sent is the next outgoing sequence and Expected the next incoming one.
    /// Incoming buffers out-of-order frames by sequence and also serves as the receive lock, while
    /// SendLock serializes senders.
    /// </summary>
    private sealed class Lane
    {
        public RTCDataChannel? Channel;
        public uint Sent;
        public uint Expected;
        public readonly SemaphoreSlim SendLock = new(1);
        public SortedDictionary<uint, byte[]> Incoming = [];
    }
}
