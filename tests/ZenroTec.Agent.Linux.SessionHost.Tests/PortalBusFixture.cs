using System.Diagnostics;
using Tmds.DBus.Protocol;
using ZenroTec.StandIn.Portal;

namespace ZenroTec.Agent.Linux.SessionHost.Tests;

/// <summary>
/// A private dbus-daemon session bus with the portal stand-in on it. The session host reads
/// DBUS_SESSION_BUS_ADDRESS once per process, so every portal test shares this one bus; the
/// consent store goes to a temporary XDG_STATE_HOME.
/// </summary>
public sealed class PortalBusFixture : IAsyncLifetime
{
    private Process? _daemon;
    private Process? _pipeWire;
    private Process? _sessionManager;
    private uint? _screenNode;
    private DBusConnection? _connection;
    public string Root { get; } = Directory.CreateTempSubdirectory("zt-portal-").FullName;
    public PortalStandIn Portal { get; private set; } = null!;
    public string StateHome => Path.Combine(Root, "state");
    public string TokenPath => Path.Combine(StateHome, "zenrotec-agent", "remote-desktop.restore-token");

    public async Task InitializeAsync()
    {
        var socket = Path.Combine(Root, "bus");
        _daemon = Process.Start(new ProcessStartInfo("dbus-daemon", $"--session --nofork --nopidfile --print-address=1 --address=unix:path={socket}")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        var address = (await _daemon.StandardOutput.ReadLineAsync())!.Trim();
        Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", address);
        Environment.SetEnvironmentVariable("XDG_STATE_HOME", StateHome);
        _connection = new DBusConnection(address);
        await _connection.ConnectAsync();
        // Two monitors, the left one at a negative origin, as a dual-head desktop reports them.
        Portal = await PortalStandIn.StartAsync(_connection, [new StandInStream(51, -1920, 0, 1920, 1080), new StandInStream(52, 0, 0, 1280, 720)]);
    }

    /// <summary>
    /// The stand-in screen: a PipeWire daemon publishing its video test pattern as node
    /// zt-screen (stubs/ZenroTec.StandIn.Portal/pipewire-standin.conf) and WirePlumber to link
    /// the capture stream to it, in a private runtime directory. Returns the node id.
    /// </summary>
    public async Task<uint> StartPipeWireAsync()
    {
        if (_screenNode is { } started) return started;
        var runtime = Directory.CreateDirectory(Path.Combine(Root, "runtime"));
        runtime.UnixFileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime.FullName);
        var config = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "pipewire-standin.conf"));
        _pipeWire = Start("pipewire", "-c " + config, daemon: true);
        for (var i = 0; i < 100 && !File.Exists(Path.Combine(runtime.FullName, "pipewire-0")); i++) await Task.Delay(20);
        _sessionManager = Start("wireplumber", "", daemon: true);
        for (var i = 0; i < 100; i++)
        {
            using var list = Start("pw-cli", "ls Node");
            var lines = (await list.StandardOutput.ReadToEndAsync()).Split('\n');
            var at = Array.FindIndex(lines, l => l.Contains("node.name = \"zt-screen\"", StringComparison.Ordinal));
            var id = at < 0 ? null : lines.Take(at).LastOrDefault(l => l.TrimStart().StartsWith("id ", StringComparison.Ordinal));
            if (id is not null) return (_screenNode = uint.Parse(id.Trim()[3..id.Trim().IndexOf(',')])).Value;
            await Task.Delay(50);
        }
        throw new InvalidOperationException("PipeWire did not publish the zt-screen node.");
    }

    private static Process Start(string program, string arguments, bool daemon = false)
    {
        var process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        // A daemon's logs are drained and dropped, so a full pipe never stalls it.
        if (daemon)
        {
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        return process;
    }

    public Task DisposeAsync()
    {
        _connection?.Dispose();
        foreach (var process in new[] { _sessionManager, _pipeWire, _daemon })
        {
            if (process is { HasExited: false }) process.Kill();
            process?.Dispose();
        }
        Directory.Delete(Root, true);
        return Task.CompletedTask;
    }
}

[CollectionDefinition("portal")]
public sealed class PortalCollection : ICollectionFixture<PortalBusFixture>;
