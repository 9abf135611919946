// Stand-in for xdg-desktop-portal (see PortalStandIn.cs): owns org.freedesktop.portal.Desktop on
// the session bus in DBUS_SESSION_BUS_ADDRESS until SIGTERM/SIGINT, and prints each call it takes.
// Options: --stream NODE:X,Y,WxH (repeatable; default 42:0,0,1280x720), --deny-start.
using System.Globalization;
using System.Runtime.InteropServices;
using Tmds.DBus.Protocol;
using ZenroTec.StandIn.Portal;

var streams = new List<StandInStream>();
var deny = false;
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--deny-start") deny = true;
    else if (args[i] == "--stream" && i + 1 < args.Length)
    {
        // NODE:X,Y,WxH
        var spec = args[++i];
        var parts = spec.Split(':', ',', 'x');
        if (parts.Length != 5 || !uint.TryParse(parts[0], CultureInfo.InvariantCulture, out var node))
        {
            Console.Error.WriteLine($"bad --stream {spec} (want NODE:X,Y,WxH)");
            return 2;
        }
        var n = parts.Skip(1).Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
        streams.Add(new StandInStream(node, n[0], n[1], n[2], n[3]));
    }
}
if (streams.Count == 0) streams.Add(new StandInStream(42, 0, 0, 1280, 720));

var address = DBusAddress.Session;
if (string.IsNullOrEmpty(address))
{
    Console.Error.WriteLine("DBUS_SESSION_BUS_ADDRESS is not set.");
    return 2;
}
using var connection = new DBusConnection(address);
await connection.ConnectAsync();
var portal = await PortalStandIn.StartAsync(connection, streams);
portal.DenyStart = deny;
portal.Logged += line => Console.WriteLine(line);
Console.WriteLine($"portal stand-in ready on {address} ({streams.Count} stream(s))");
var stop = new TaskCompletionSource();
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.TrySetResult(); });
using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.TrySetResult(); });
await Task.WhenAny(stop.Task, connection.DisconnectedAsync());
return 0;
