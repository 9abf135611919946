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

    public Task DisposeAsync()
    {
        _connection?.Dispose();
        if (_daemon is { HasExited: false }) _daemon.Kill();
        _daemon?.Dispose();
        Directory.Delete(Root, true);
        return Task.CompletedTask;
    }
}

[CollectionDefinition("portal")]
public sealed class PortalCollection : ICollectionFixture<PortalBusFixture>;
