/*
 * Agent-side capture session contract: a sink for encoded capture protocol frames with a TCP video
 * suppression flag, plus asynchronous signaling handling and disposal.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZenroTec.Protocol.Capture;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Capture;

internal interface ICaptureEncodedVideoSink
{
    void OnCaptureProtocolFrame(ReadOnlySpan<byte> payload);

    bool SuppressTcpVideo { get; }
}

internal interface ICaptureWebrtcSession : ICaptureEncodedVideoSink, IAsyncDisposable
{
    Task HandleSignalingAsync(WebrtcSignalingPayload payload, CancellationToken ct);
}
