namespace ZenroTec.Agent.Capture.Audio;

/// <summary>The parts of a WASAPI wave format the PCM conversion reads.</summary>
internal readonly record struct WasapiMixFormatInfo(int SampleRate, int Channels, int BitsPerSample, int BlockAlign, bool IsFloat);
