/*
 * A recording sink is started with a request, fed timestamped BGRA video frames and PCM audio,
 * then completed; it is disposable.
 */
using System;

namespace ZenroTec.Viewer.Services;

internal enum HostCaptureSessionMode
{
    Normal,
    UacEnabled,
}

internal interface ICaptureSessionRecordingSink : IDisposable
{
    void Start(CaptureSessionRecordingRequest request);

    void WriteVideo(ReadOnlySpan<byte> bgra, int width, int height, TimeSpan timestamp);

    void WriteAudio(ReadOnlySpan<byte> pcm, TimeSpan timestamp);

    void Complete();
}
