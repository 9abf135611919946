/*
 * Carries the output path, frame size and audio settings for recording a capture session.
 */
namespace ZenroTec.Viewer.Services;

internal readonly record struct CaptureSessionRecordingRequest(
    string OutputPath,
    int Width,
    int Height,
    bool IncludeAudio,
    int AudioSampleRate,
    int AudioChannels);
