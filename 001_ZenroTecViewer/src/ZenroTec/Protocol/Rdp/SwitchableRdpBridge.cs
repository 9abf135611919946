/*
 * Bridges a local RDP byte stream to a remote endpoint over a relay connection, moving traffic
 * between relay frames and a WebRTC data channel according to the peer readiness it reports
 * through SetPeerReady. RunAsync wires a SwitchableRdpStream between the local stream, relay frame
 * writes and an RdpWebrtcPeer. It then runs concurrent loops: one dispatches relay frames, one
 * reads the local stream, two monitor the stream and the transport, and one negotiates the peer
 * and rebuilds it after failures. Every frame write through the session frame stream shares one
 * semaphore. The session ends when any main loop finishes or throws; cleanup cancels everything,
 * waits for every task and sends a close-session frame.
 */
using System.Buffers;
using System.IO;
using System.Text.Json;
using ZenroTec.Protocol.Capture;
namespace ZenroTec.Protocol.Rdp;
internal static partial class SwitchableRdpBridge
{
    public static async Task RunAsync(Stream local, Stream relay, SemaphoreSlim write, Guid sessionId, string ticket, WebrtcIceServerDto[] servers, int timeoutMs, CancellationToken parentCt, Action<string>? transportChanged = null, Action<int>? received = null, Action<int>? sent = null, Func<CancellationToken, Task<DirectEndpointCandidate[]>>? resolveLan = null, Action<string>? diagnostic = null)
    {
        // One linked token covers every loop started here, so cancelling lifetime in the finally
        // block stops them all while the parent token can still end the whole bridge. stream
        // starts null because the frame callback on the next line captures it before it exists;
        // until it is set, that callback ignores Data frames.
        using var lifetime=CancellationTokenSource.CreateLinkedTokenSource(parentCt);var ct=lifetime.Token;SwitchableRdpStream? stream=null;
        // frameWrite serializes writes through paths so that signaling, data and heartbeat frames
        // from different loops never interleave.
        using var paths=new SessionFrameStream(relay,write,sessionId,async(frame,token)=>{if(frame.MessageType==MessageType.Data&&stream!=null)await stream.ReceiveAsync(frame.Payload,false,token).ConfigureAwait(false);});using var frameWrite=new SemaphoreSlim(1);
        // Without a resolver, laneTask is already complete, so the cleanup wait on it returns at
        // once.
        var laneTask=resolveLan==null?Task.CompletedTask:SessionLaneConnector.RunAsync(paths,sessionId,ticket,resolveLan,ct);
        // The initial peer sends its signaling messages as WebrtcSignaling frames under the shared
        // frameWrite lock; RunPeerAsync replaces it with an identically wired peer on every retry.
        RdpWebrtcPeer peer=new(sessionId,ticket,async(payload,token)=>{var bytes=HandshakeSerialization.ToUtf8Json(payload);await frameWrite.WaitAsync(token).ConfigureAwait(false);try{await FrameIo.WriteFrameAsync(paths,MessageType.WebrtcSignaling,sessionId,bytes,token).ConfigureAwait(false);}finally{frameWrite.Release();}},true);
        peer.Diagnostic+=message=>diagnostic?.Invoke(message);
        // The peer-send lambda reads the captured peer variable at call time, so sends follow
        // whichever peer RunPeerAsync installed last. Bytes written to the local stream are
        // counted through received.
        stream=new SwitchableRdpStream((bytes,token)=>SendFrameAsync(MessageType.Data,bytes,token),(bytes,token)=>peer.SendAsync(bytes,token),async(bytes,token)=>{await local.WriteAsync(bytes,token).ConfigureAwait(false);received?.Invoke(bytes.Length);},message=>diagnostic?.Invoke(message),null);
        // Completed when the remote side sends rdp-ready-ack; RunPeerAsync creates a fresh one
        // before each retried offer.
        var activation=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Lets only one restart request at a time check and dispose the current peer.
        var restart=new SemaphoreSlim(1,1);
        // The restart runs unawaited in the background and reports its own failures through
        // diagnostic.
        stream.PeerRecoveryRequested+=reason=>_=ReactivateDirectPath(reason);
        // Reads frames directly from relay and dispatches them by type; it ends only by throwing,
        // which ends the session.
        async Task ReceiveSignalsAsync()
        {
            while(true)
            {
                WireFrame frame;IMemoryOwner<byte>? owner;
                var received=await FrameIo.ReadFrameOwnedAsync(relay,ct).ConfigureAwait(false);
                // A null read means the relay closed; throwing here completes this task with a
                // fault and so ends the whole bridge.
                if(!received.HasValue)throw new IOException("RDP relay connection closed.");(frame,owner)=received.Value;
                try
                {
                    // Frames for another session are skipped, while Guid.Empty frames are
                    // accepted; the finally block still frees the pooled buffer on continue.
                    if(frame.SessionId!=sessionId&&frame.SessionId!=Guid.Empty)continue;
                    if(frame.MessageType==MessageType.Data)await stream.ReceiveAsync(frame.Payload,false,ct).ConfigureAwait(false);
                    else if(frame.MessageType==MessageType.TransportProbe)await paths.HandleRelayProbeAsync(frame.Payload,ct).ConfigureAwait(false);
                    else if(frame.MessageType==MessageType.WebrtcSignaling)
                    {
                        var payload=HandshakeSerialization.FromUtf8Json<WebrtcSignalingPayload>(frame.Payload);
                        if(payload==null)continue;
                        // A matching rdp-restart from the other side tears down the current peer
                        // without handing the message to it.
                        if(payload.Purpose=="rdp"&&payload.SessionId==sessionId.ToString("N")&&WebrtcSignalingTicket.FixedEquals(ticket,payload.Ticket)&&payload.Kind=="state"&&payload.State=="rdp-restart"){_=ReactivateDirectPath("remote_request");continue;}
                        // A peer failure other than bridge cancellation only drops the direct
                        // path; the session itself continues on the relay.
                        try{await peer.HandleAsync(payload,ct).ConfigureAwait(false);}
                        catch(OperationCanceledException)when(ct.IsCancellationRequested){throw;}
                        catch
                        {
                            stream.SetPeerReady(false);
                            await peer.DisposeAsync().ConfigureAwait(false);
                        }
                        // The ack check runs even after HandleAsync failed, so activation can
                        // still complete.
                        if(payload.Purpose=="rdp"&&payload.SessionId==sessionId.ToString("N")&&WebrtcSignalingTicket.FixedEquals(ticket,payload.Ticket)&&payload.State=="rdp-ready-ack")
                        {
                            diagnostic?.Invoke("rdp-ready-ack received");
                            activation.TrySetResult();
                        }
                    }
                    else if(frame.MessageType is MessageType.CloseSession)
                    {
                        diagnostic?.Invoke($"rdp remote close: frame={frame.MessageType} session={sessionId:N}");
                        throw new IOException("RDP session closed by remote endpoint.");
                    }
                }finally{owner?.Dispose();}
            }
        }
        // Captures the peer before waiting for the lock, so a request that targeted a peer
        // RunPeerAsync has since replaced does nothing.
        async Task ReactivateDirectPath(string reason)
        {
            RdpWebrtcPeer target=peer;
            try
            {
                await restart.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    if(!ReferenceEquals(peer,target))return;
                    diagnostic?.Invoke("rdp peer restart requested: reason="+reason);
                    stream.SetPeerReady(false);
                    await peer.DisposeAsync().ConfigureAwait(false);
                }
                finally{restart.Release();}
            }
            catch(OperationCanceledException)when(ct.IsCancellationRequested){}
            catch(Exception exception){diagnostic?.Invoke("rdp peer restart failed: "+exception.GetType().Name+": "+exception.Message);}
        }
        async Task RelaySignalsAsync()
        {
            // Local RDP bytes out through the switchable stream; local end of stream drains what
            // the peer still holds and ends the session.
            var buffer=new byte[65536];
            while(true)
            {
                var n=await local.ReadAsync(buffer.AsMemory(),ct).ConfigureAwait(false);
                if(n==0){await stream.DrainAsync(ct).ConfigureAwait(false);return;}
                await stream.SendAsync(buffer.AsMemory(0,n),ct).ConfigureAwait(false);sent?.Invoke(n);
            }
        }
        // peerTask is left out of WhenAny, so a failed or finished negotiation never ends the
        // session; only the relay reader, the local reader and the two monitors can.
        Task[] tasks={ReceiveSignalsAsync(),RelaySignalsAsync(),stream.MonitorAsync(ct),MonitorAsync()};
        Task peerTask=RunPeerAsync();
        // The inner await rethrows the first finished task's exception, so a relay close or a
        // remote close reaches the caller once cleanup has run.
        try{await await Task.WhenAny(tasks).ConfigureAwait(false);}
        finally{
            // Cancel first so every loop unwinds, then await each task with its exceptions
            // swallowed, so the close frame is written only after all of them have ended.
            lifetime.Cancel();await peer.DisposeAsync().ConfigureAwait(false);foreach(var t in tasks.Append(peerTask).Append(laneTask))try{await t.ConfigureAwait(false);}catch{}
            await FrameIo.TryWriteCloseSessionAsync(relay,write,sessionId).ConfigureAwait(false);
        }
        // Shared by the stream, signaling and heartbeat; holding the lock keeps each whole frame
        // contiguous on paths.
        async Task SendFrameAsync(MessageType type,ReadOnlyMemory<byte> bytes,CancellationToken token)
        {
            await frameWrite.WaitAsync(token).ConfigureAwait(false);
            try{await FrameIo.WriteFrameAsync(paths,type,sessionId,bytes,token).ConfigureAwait(false);}
            finally{frameWrite.Release();}
        }
        Task SendSignalAsync(WebrtcSignalingPayload payload,CancellationToken token)
        {
            return SendFrameAsync(MessageType.WebrtcSignaling,HandshakeSerialization.ToUtf8Json(payload),token);
        }
        async Task RunPeerAsync()
        {
            // With no ICE servers, no direct path is ever tried and data stays on the relay.
            if(servers.Length==0)return;bool first=true;
            while(!ct.IsCancellationRequested)try
            {
                // On a retry, wait 5 seconds, replace activation and peer, and send rdp-restart so
                // the remote side resets before the new offer.
                if(!first)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5),ct).ConfigureAwait(false);
                    activation=new(TaskCreationOptions.RunContinuationsAsynchronously);
                    peer=new(sessionId,ticket,async(payload,token)=>{var bytes=HandshakeSerialization.ToUtf8Json(payload);await frameWrite.WaitAsync(token).ConfigureAwait(false);try{await FrameIo.WriteFrameAsync(paths,MessageType.WebrtcSignaling,sessionId,bytes,token).ConfigureAwait(false);}finally{frameWrite.Release();}},true);
                    await SendSignalAsync(new(){Purpose="rdp",SessionId=sessionId.ToString("N"),Ticket=ticket,Kind="state",State="rdp-restart"},ct).ConfigureAwait(false);
                }first=false;
                await peer.OfferAsync(servers,ct).ConfigureAwait(false);
                // Each wait is bounded: timeoutMs for the connection, then 5 seconds for
                // rdp-ready-ack. A timeout throws into the general catch, and the loop retries.
                await peer.Ready.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs),ct).ConfigureAwait(false);
                await SendSignalAsync(new(){Purpose="rdp",SessionId=sessionId.ToString("N"),Ticket=ticket,Kind="state",State="rdp-ready"},ct).ConfigureAwait(false);
                await activation.Task.WaitAsync(TimeSpan.FromSeconds(5),ct).ConfigureAwait(false);
                stream.SetPeerReady(true);diagnostic?.Invoke("activated");
                // Feeds data received over the peer into the stream, flagged as peer traffic,
                // until receiving throws.
                while(true)
                {
                    var active=stream;var received=await peer.ReceiveAsync(ct).ConfigureAwait(false);
                    await active.ReceiveAsync(received,true,ct).ConfigureAwait(false);
                }
            }
            catch(OperationCanceledException)when(ct.IsCancellationRequested)
            {
                // Only cancellation of the bridge leaves the retry loop; any other failure lands
                // in the next catch, marks the peer not ready, disposes it and retries.
                break;
            }
            catch{stream.SetPeerReady(false);await peer.DisposeAsync().ConfigureAwait(false);}
        }
        // Reports the active transport once per delay. It sends an empty Heartbeat frame once at
        // least 15000 ms have passed since the last one; for example, starting at tick 0, the
        // check after the fifteenth one-second delay normally sends it.
        async Task MonitorAsync()
        {
            long last=Environment.TickCount64;
            while(true)
            {
                await Task.Delay(1000,ct).ConfigureAwait(false);transportChanged?.Invoke(stream.Transport=="WebRTC"?"WebRTC":paths.TcpTransport);if(Environment.TickCount64-last>=15000){await SendFrameAsync(MessageType.Heartbeat,ReadOnlyMemory<byte>.Empty,ct).ConfigureAwait(false);last=Environment.TickCount64;}
            }
        }
    }
}
