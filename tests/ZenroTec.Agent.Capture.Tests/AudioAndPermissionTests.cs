using ZenroTec.Agent.Capture.Audio;
using ZenroTec.Agent.Capture.Session;
using ZenroTec.Protocol.Session;

namespace ZenroTec.Agent.Capture.Tests;

public class AudioAndPermissionTests
{
    [Fact]
    public void Opus_RoundTripsATwentyMillisecondStereoFrame()
    {
        using var encoder = new OpusAudioEncoder(48000, 2, 96000);
        using var decoder = new OpusAudioDecoder(48000, 2);
        var pcm = new short[encoder.InterleavedFrameSamples];
        Assert.False(encoder.TryEncode(pcm.AsSpan(0, 100), out _));

        double inputEnergy = 0, outputEnergy = 0;
        for (var frame = 0; frame < 5; frame++)
        {
            for (var i = 0; i < 960; i++)
            {
                var sample = (short)(Math.Sin(2 * Math.PI * 440 * ((frame * 960) + i) / 48000.0) * 12000);
                pcm[2 * i] = sample;
                pcm[(2 * i) + 1] = sample;
            }

            Assert.True(encoder.TryEncode(pcm, out var packet));
            Assert.InRange(packet.Count, 10, 1500);
            Assert.True(decoder.TryDecode(packet, out var decoded));
            Assert.Equal(1920, decoded.Length);
            if (frame == 4)
            {
                foreach (var s in pcm) inputEnergy += s * (double)s;
                foreach (var s in decoded) outputEnergy += s * (double)s;
            }
        }

        Assert.InRange(outputEnergy / inputEnergy, 0.5, 1.5);
    }

    [Fact]
    public void Resample_44100DevicePackets_KeepTheStreamsLengthAcrossPackets()
    {
        // 448-frame packets, as a 44.1 kHz device delivers them, 100 of them in 16-bit stereo.
        var mix = new WasapiMixFormatInfo(44100, 2, 16, 4, false);
        var state = new AudioPcmConvert.ResampleState();
        var output = 0;
        for (var packet = 0; packet < 100; packet++)
        {
            output += AudioPcmConvert.ToStereo48kS16(new byte[448 * 4], mix, 48000, ref state).Length / 2;
        }

        // 44 800 frames at 44.1 kHz are 48 761.9 frames at 48 kHz.
        Assert.InRange(output, 48761, 48762);
    }

    [Fact]
    public void PermissionToggle_IsSharedThroughTheSessionFile_AndDisposeEndsTheSession()
    {
        var relaySession = Guid.NewGuid().ToString("N");
        try
        {
            var first = new SessionPermissionManager(relaySession);
            var second = new SessionPermissionManager(relaySession);
            Assert.True(second.IsEnabled(SessionPermissionId.MouseControl));
            var changed = 0;
            second.Changed += () => changed++;

            first.SetEnabled(SessionPermissionId.MouseControl, false);
            first.UpdateOperatorInfo("Иван", "PC-1");

            Assert.True(second.RefreshFromStore());
            Assert.False(second.IsEnabled(SessionPermissionId.MouseControl));
            Assert.Equal("Иван", second.Snapshot.OperatorName);
            Assert.Equal(1, changed);
            Assert.False(second.RefreshFromStore());

            first.Dispose();
            Assert.True(SessionPermissionStore.TryLoad(relaySession, out var stored));
            Assert.True(stored.SessionEnded);
            Assert.True(stored.IsEnabled(SessionPermissionId.ScreenView));
        }
        finally
        {
            var directory = SessionPermissionsPaths.BuildSessionDirectory(relaySession);
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
    }
}
