using ZenroTec.Agent;
using ZenroTec.Protocol;
using ZenroTec.Protocol.Security;
using ZenroTec.Viewer.Services;

namespace ZenroTec.Viewer.Tests;

/// <summary>
/// Viewer-host rules the session rests on: the PIN taken over from the local agent's settings file
/// into host-pin.dat, what a damaged host-pin.dat means, and the helper's launch arguments.
/// </summary>
public sealed class ViewerHostRulesTests : IDisposable
{
    private readonly string _work = Path.Combine(Path.GetTempPath(), "zenrotec-viewer-host-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_work))
        {
            Directory.Delete(_work, recursive: true);
        }
    }

    [Fact]
    public void Agent_pin_saved_by_the_agent_becomes_the_host_pin_and_a_changed_agent_pin_replaces_it()
    {
        var optionsPath = Path.Combine(_work, "agent", "agent-options.json");
        var secret = ScreenViewPinCode.GenerateSecret();
        SaveAgentPin(optionsPath, secret, digits: 8);

        Assert.True(AgentSettingsDatStore.TryLoadPinSettings(optionsPath, out var agentPin));
        Assert.True(ViewerHostService.TryImportAgentPin(_work, ToHostSettings(agentPin)));

        var host = ViewerHostPinStore.Load(_work);
        var now = DateTimeOffset.UtcNow;
        Assert.True(ScreenViewPinCode.Verify(ScreenViewPinCode.Compute(secret, now, 8, host.PinPeriodSeconds), host.PinSecret, now, host.PinDigits, host.PinPeriodSeconds));
        Assert.Equal(ScreenViewPinCode.DefaultPeriodSeconds, host.PinPeriodSeconds);

        var newSecret = ScreenViewPinCode.GenerateSecret();
        SaveAgentPin(optionsPath, newSecret, digits: 6);
        Assert.True(AgentSettingsDatStore.TryLoadPinSettings(optionsPath, out agentPin));
        Assert.True(ViewerHostService.TryImportAgentPin(_work, ToHostSettings(agentPin)));
        Assert.Equal(newSecret, ViewerHostPinStore.Load(_work).PinSecret);
        Assert.Equal(6, ViewerHostPinStore.Load(_work).PinDigits);

        // No agent settings (or none with a PIN): nothing is taken over, the sync keeps trying.
        Assert.False(AgentSettingsDatStore.TryLoadPinSettings(Path.Combine(_work, "missing.json"), out _));
        Assert.False(ViewerHostService.TryImportAgentPin(_work, null));
        Assert.Equal(newSecret, ViewerHostPinStore.Load(_work).PinSecret);
    }

    [Fact]
    public void Pin_settings_compare_after_normalising_and_a_damaged_pin_file_reads_as_no_pin()
    {
        var stored = new ViewerHostPinStore.Settings { PinSecret = "SECRET", PinDigits = 6, PinPeriodSeconds = 3600 };
        Assert.True(ViewerHostAgentPinImporter.PinSettingsMatch(stored, new ViewerHostPinStore.Settings { PinSecret = "  SECRET ", PinDigits = 0, PinPeriodSeconds = 0 }));
        Assert.False(ViewerHostAgentPinImporter.PinSettingsMatch(stored, new ViewerHostPinStore.Settings { PinSecret = "SECRET", PinDigits = 8 }));
        Assert.False(ViewerHostAgentPinImporter.PinSettingsMatch(stored, new ViewerHostPinStore.Settings { PinSecret = "secret" }));

        ViewerHostPinStore.Save(_work, stored);
        var path = ViewerHostPinStore.GetPinPath(_work);
        var bytes = File.ReadAllBytes(path);
        Assert.True(bytes.AsSpan().IndexOf("SECRET"u8) < 0);

        bytes[^1] ^= 0x5A;
        File.WriteAllBytes(path, bytes);
        Assert.Equal("", ViewerHostPinStore.Load(_work).PinSecret);

        File.WriteAllBytes(path, "not a pin file"u8.ToArray());
        Assert.Equal("", ViewerHostPinStore.Load(_work).PinSecret);
    }

    [Fact]
    public void Helper_arguments_carry_the_session_pipes_and_host_mode_and_the_secure_desktop_forces_gdi_and_software()
    {
        var sessionId = Guid.NewGuid();
        var request = new ViewerRequestPayload { CaptureCapabilities = ["h264", "nvenc", "backpressure", "opus-audio"], CaptureMaxLongEdge = 2560 };
        var open = ViewerHostCaptureLaunch.CreateDirectOpenSession(request);
        open.CaptureDisplayId = @"\\.\DISPLAY 1";
        var negotiated = ViewerHostCaptureLaunch.Negotiate(open)!;

        var normal = ViewerHostCaptureLaunch.BuildHelperArguments("frame-pipe", "input-pipe", sessionId, open, negotiated,
            ViewerUacCaptureSupport.ResolveCaptureBackendForHost(secureDesktop: false));
        Assert.StartsWith($"--pipe frame-pipe --input-pipe input-pipe --relay-session {sessionId:N} --display-mode all --display-id \"\\\\.\\DISPLAY 1\" --max-long-edge 2560 --max-bitrate-kbps 9000 --backpressure --encoder nvenc", normal);
        Assert.EndsWith("--host-mode --audio-codec opus", normal);
        Assert.DoesNotContain("--target-fps", normal);
        Assert.DoesNotContain("--secure-desktop", normal);
        Assert.DoesNotContain("--capture-backend", normal);

        var secure = ViewerHostCaptureLaunch.BuildHelperArguments("frame-pipe", "input-pipe", sessionId, open, negotiated,
            ViewerUacCaptureSupport.ResolveCaptureBackendForHost(secureDesktop: true), secureDesktop: true);
        Assert.Contains("--encoder software --capture-backend gdi --secure-desktop", secure);
        Assert.DoesNotContain("nvenc", secure);
        Assert.Contains("--host-mode", secure);
    }

    [Fact]
    public void Negotiation_needs_h264_and_keeps_p2p_only_with_a_signaling_ticket()
    {
        Assert.Null(ViewerHostCaptureLaunch.Negotiate(new OpenSessionPayload { CaptureCapabilities = ["vp8"] }));

        var withoutTicket = ViewerHostCaptureLaunch.Negotiate(new OpenSessionPayload { CaptureCapabilities = ["h264", "webrtc-p2p"] })!;
        Assert.False(withoutTicket.UseWebrtcP2p);

        var withTicket = ViewerHostCaptureLaunch.Negotiate(new OpenSessionPayload { CaptureCapabilities = ["h264", "webrtc-p2p"], WebrtcSignalingTicket = "ticket" })!;
        Assert.True(withTicket.UseWebrtcP2p);
    }

    private static void SaveAgentPin(string optionsPath, string secret, int digits) =>
        AgentOptionsStore.SaveAdminOptions(
            new AgentOptions { ScreenViewSecurityPolicy = new ScreenViewSecurityPolicy { PinSecret = secret, PinDigits = digits } },
            new OptionsFileLayout(optionsPath));

    private static ViewerHostPinStore.Settings ToHostSettings(AgentSettingsDatStore.PinSettings pin) =>
        new() { PinSecret = pin.PinSecret, PinDigits = pin.PinDigits, PinPeriodSeconds = pin.PinPeriodSeconds };

    private sealed class OptionsFileLayout(string optionsPath) : IAgentPathLayout
    {
        public string GetOptionsPath() => optionsPath;
        public string GetConnectionRegistryPath() => Path.Combine(Path.GetDirectoryName(optionsPath)!, "connections.json");
        public string GetStateRoot() => Path.GetDirectoryName(optionsPath)!;
        public string GetViewerTokenPath() => Path.Combine(Path.GetDirectoryName(optionsPath)!, "viewer-token.txt");
    }
}
