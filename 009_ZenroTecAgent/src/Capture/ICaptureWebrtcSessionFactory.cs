/*
 * Reports whether WebRTC capture is enabled and builds a session over the relay stream, guarded by
 * a write semaphore; Create may return null.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace ZenroTec.Agent.Capture;

internal interface ICaptureWebrtcSessionFactory
{
    bool Enabled { get; }

    ICaptureWebrtcSession? Create(
        Guid sessionId,
        string ticket,
        Stream relayStream,
        SemaphoreSlim relayWrite,
        CapturePipeServer pipeServer,
        ILogger logger);
}
