// Stand-in for xdg-desktop-portal on the desktop session bus (org.freedesktop.portal.Desktop at
// /org/freedesktop/portal/desktop): the ScreenCast, RemoteDesktop, Request and Session calls the
// Linux session host makes. Consent is granted at once (or refused when told to); the screen is
// not rebuilt: streams are the configured PipeWire nodes, the PipeWire remote is a connection to
// the running PipeWire daemon (or /dev/null when none runs), and injected input is only recorded.
// The Clipboard and host Registry interfaces are absent, as in Debian 12's portal.
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Tmds.DBus.Protocol;

namespace ZenroTec.StandIn.Portal;

public sealed record StandInStream(uint NodeId, int X, int Y, int Width, int Height);

public sealed class PortalStandIn : IPathMethodHandler
{
    public const string ServiceName = "org.freedesktop.portal.Desktop";
    public const string DesktopPath = "/org/freedesktop/portal/desktop";
    private const string RemoteDesktopInterface = "org.freedesktop.portal.RemoteDesktop";
    private const string ScreenCastInterface = "org.freedesktop.portal.ScreenCast";
    private const string SessionInterface = "org.freedesktop.portal.Session";

    private readonly DBusConnection _connection;
    private readonly ConcurrentDictionary<string, SessionState> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _issuedTokens = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<string> _log = new();

    public PortalStandIn(DBusConnection connection, IReadOnlyList<StandInStream> streams)
    {
        _connection = connection;
        Streams = streams;
    }

    /// <summary>The monitors Start grants (PipeWire node ids with their desktop geometry).</summary>
    public IReadOnlyList<StandInStream> Streams { get; set; }

    /// <summary>When set, Start answers 1 (cancelled by the user) instead of granting.</summary>
    public bool DenyStart { get; set; }

    /// <summary>Every call the portal took, as one line each ("start devices=3 restore=...").</summary>
    public IReadOnlyCollection<string> Log => _log;

    public event Action<string>? Logged;

    public string Path => DesktopPath;

    public bool HandlesChildPaths => true;

    public static async Task<PortalStandIn> StartAsync(DBusConnection connection, IReadOnlyList<StandInStream> streams)
    {
        var portal = new PortalStandIn(connection, streams);
        connection.AddMethodHandler(portal);
        await connection.RequestNameAsync(ServiceName, RequestNameOptions.None).ConfigureAwait(false);
        return portal;
    }

    public ValueTask HandleMethodAsync(MethodContext context)
    {
        var request = context.Request;
        var member = request.MemberAsString;
        var @interface = request.InterfaceAsString;
        var sender = request.SenderAsString ?? "";
        try
        {
            if (request.PathAsString != DesktopPath)
            {
                if (@interface == SessionInterface && member == "Close") CloseSession(context, request.PathAsString ?? "");
                else context.ReplyUnknownMethodError();
                return ValueTask.CompletedTask;
            }
            switch (@interface, member)
            {
                case ("org.freedesktop.DBus.Properties", "Get"):
                    GetProperty(context);
                    break;
                case (RemoteDesktopInterface, "CreateSession"):
                    CreateSession(context, sender);
                    break;
                case (RemoteDesktopInterface, "SelectDevices"):
                    SelectDevices(context, sender);
                    break;
                case (ScreenCastInterface, "SelectSources"):
                    SelectSources(context, sender);
                    break;
                case (RemoteDesktopInterface, "Start"):
                    Start(context, sender);
                    break;
                case (ScreenCastInterface, "OpenPipeWireRemote"):
                    OpenPipeWireRemote(context);
                    break;
                case (RemoteDesktopInterface, _) when member!.StartsWith("Notify", StringComparison.Ordinal):
                    Notify(context, member);
                    break;
                default:
                    context.ReplyError("org.freedesktop.DBus.Error.UnknownInterface", $"No such interface or method: {@interface}.{member}");
                    break;
            }
        }
        catch (PortalFailure failure)
        {
            context.ReplyError("org.freedesktop.portal.Error.Failed", failure.Message);
        }
        return ValueTask.CompletedTask;
    }

    private void GetProperty(MethodContext context)
    {
        var reader = context.Request.GetBodyReader();
        var @interface = reader.ReadString();
        var name = reader.ReadString();
        uint? version = (@interface, name) switch
        {
            (RemoteDesktopInterface, "version") => 2,
            (ScreenCastInterface, "version") => 4,
            _ => null,
        };
        if (version is null)
        {
            context.ReplyError("org.freedesktop.DBus.Error.UnknownInterface", $"No such interface: {@interface}");
            return;
        }
        using var writer = context.CreateReplyWriter("v");
        writer.WriteVariantUInt32(version.Value);
        context.Reply(writer.CreateMessage());
    }

    private void CreateSession(MethodContext context, string sender)
    {
        var options = context.Request.GetBodyReader().ReadDictionaryOfStringToVariantValue();
        var handleToken = RequireToken(options, "handle_token");
        var sessionPath = $"{DesktopPath}/session/{SenderPart(sender)}/{RequireToken(options, "session_handle_token")}";
        _sessions[sessionPath] = new SessionState(sender);
        Record($"create session={sessionPath}");
        Respond(context, sender, handleToken, 0, (ref MessageWriter writer) =>
        {
            var dict = writer.WriteDictionaryStart();
            writer.WriteDictionaryEntryStart();
            writer.WriteString("session_handle");
            writer.WriteVariantString(sessionPath);
            writer.WriteDictionaryEnd(dict);
        });
    }

    private void SelectDevices(MethodContext context, string sender)
    {
        var reader = context.Request.GetBodyReader();
        var session = Session(reader.ReadObjectPathAsString(), sender);
        var options = reader.ReadDictionaryOfStringToVariantValue();
        session.DeviceTypes = options.TryGetValue("types", out var types) ? Unwrap(types).GetUInt32() : 7;
        session.PersistMode = options.TryGetValue("persist_mode", out var persist) ? Unwrap(persist).GetUInt32() : 0;
        session.RestoreToken = options.TryGetValue("restore_token", out var token) ? Unwrap(token).GetString() : null;
        Record($"devices types={session.DeviceTypes} persist={session.PersistMode} restore={session.RestoreToken ?? "-"}");
        Respond(context, sender, RequireToken(options, "handle_token"), 0, EmptyResults);
    }

    private void SelectSources(MethodContext context, string sender)
    {
        var reader = context.Request.GetBodyReader();
        var session = Session(reader.ReadObjectPathAsString(), sender);
        var options = reader.ReadDictionaryOfStringToVariantValue();
        session.Multiple = options.TryGetValue("multiple", out var multiple) && Unwrap(multiple).GetBool();
        var sourceTypes = options.TryGetValue("types", out var types) ? Unwrap(types).GetUInt32() : 1;
        var cursor = options.TryGetValue("cursor_mode", out var mode) ? Unwrap(mode).GetUInt32() : 1;
        session.SourcesSelected = true;
        Record($"sources types={sourceTypes} multiple={session.Multiple} cursor={cursor}");
        Respond(context, sender, RequireToken(options, "handle_token"), 0, EmptyResults);
    }

    private void Start(MethodContext context, string sender)
    {
        var reader = context.Request.GetBodyReader();
        var session = Session(reader.ReadObjectPathAsString(), sender);
        reader.ReadString();
        var options = reader.ReadDictionaryOfStringToVariantValue();
        var handleToken = RequireToken(options, "handle_token");
        if (!session.SourcesSelected) throw new PortalFailure("Sources were not selected.");
        if (DenyStart)
        {
            Record("start denied");
            Respond(context, sender, handleToken, 1, EmptyResults);
            return;
        }
        // A token this portal issued restores the earlier grant; either way a persistent session
        // gets a fresh token for next time.
        var restored = session.RestoreToken is { } offered && _issuedTokens.TryRemove(offered, out _);
        string? newToken = null;
        if (session.PersistMode == 2)
        {
            newToken = Guid.NewGuid().ToString("N");
            _issuedTokens[newToken] = 0;
        }
        session.Started = true;
        var streams = session.Multiple ? Streams : Streams.Take(1).ToList();
        Record($"start devices={session.DeviceTypes} streams={streams.Count} restored={restored}");
        Respond(context, sender, handleToken, 0, (ref MessageWriter writer) =>
        {
            var dict = writer.WriteDictionaryStart();
            writer.WriteDictionaryEntryStart();
            writer.WriteString("devices");
            writer.WriteVariantUInt32(session.DeviceTypes);
            writer.WriteDictionaryEntryStart();
            writer.WriteString("streams");
            writer.WriteSignature("a(ua{sv})");
            var array = writer.WriteArrayStart(DBusType.Struct);
            foreach (var stream in streams)
            {
                writer.WriteStructureStart();
                writer.WriteUInt32(stream.NodeId);
                writer.WriteDictionary(new Dictionary<string, VariantValue>
                {
                    ["position"] = VariantValue.Struct(VariantValue.Int32(stream.X), VariantValue.Int32(stream.Y)),
                    ["size"] = VariantValue.Struct(VariantValue.Int32(stream.Width), VariantValue.Int32(stream.Height)),
                    ["source_type"] = VariantValue.UInt32(1),
                });
            }
            writer.WriteArrayEnd(array);
            if (newToken is not null)
            {
                writer.WriteDictionaryEntryStart();
                writer.WriteString("restore_token");
                writer.WriteVariantString(newToken);
            }
            writer.WriteDictionaryEnd(dict);
        });
    }

    /// <summary>
    /// A connection to the PipeWire daemon ($PIPEWIRE_REMOTE or $XDG_RUNTIME_DIR/pipewire-0), as
    /// the real portal hands out; /dev/null when no daemon runs, so a pipeline on it fails as it
    /// would without PipeWire.
    /// </summary>
    private void OpenPipeWireRemote(MethodContext context)
    {
        var reader = context.Request.GetBodyReader();
        var sessionPath = reader.ReadObjectPathAsString();
        if (!_sessions.TryGetValue(sessionPath, out var session) || !session.Started) throw new PortalFailure("Session is not started.");
        SafeHandle handle;
        var runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        var socketPath = Environment.GetEnvironmentVariable("PIPEWIRE_REMOTE")
            ?? (string.IsNullOrEmpty(runtime) ? null : System.IO.Path.Combine(runtime, "pipewire-0"));
        if (socketPath is not null && File.Exists(socketPath))
        {
            var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            socket.Connect(new UnixDomainSocketEndPoint(socketPath));
            handle = socket.SafeHandle;
            Record($"pipewire remote={socketPath}");
        }
        else
        {
            handle = File.OpenHandle("/dev/null");
            Record("pipewire remote=/dev/null");
        }
        // The reply owns the handle from here and closes it once sent.
        using var writer = context.CreateReplyWriter("h");
        writer.WriteHandle(handle);
        context.Reply(writer.CreateMessage());
    }

    private void Notify(MethodContext context, string member)
    {
        var reader = context.Request.GetBodyReader();
        var sessionPath = reader.ReadObjectPathAsString();
        if (!_sessions.TryGetValue(sessionPath, out var session) || !session.Started) throw new PortalFailure("Session is not started.");
        reader.ReadDictionaryOfStringToVariantValue();
        var pointer = (session.DeviceTypes & 2) != 0;
        var keyboard = (session.DeviceTypes & 1) != 0;
        string line = member switch
        {
            "NotifyPointerMotionAbsolute" when pointer => $"pointer-motion stream={reader.ReadUInt32()} x={reader.ReadDouble():0.##} y={reader.ReadDouble():0.##}",
            "NotifyPointerButton" when pointer => $"pointer-button button={reader.ReadInt32()} state={reader.ReadUInt32()}",
            "NotifyPointerAxisDiscrete" when pointer => $"pointer-axis axis={reader.ReadUInt32()} steps={reader.ReadInt32()}",
            "NotifyKeyboardKeycode" when keyboard => $"keyboard-keycode key={reader.ReadInt32()} state={reader.ReadUInt32()}",
            _ => throw new PortalFailure($"{member} is not allowed for this session."),
        };
        if (member == "NotifyPointerMotionAbsolute" && !Streams.Any(s => line.Contains($"stream={s.NodeId} ", StringComparison.Ordinal)))
            throw new PortalFailure("Unknown stream.");
        Record(line);
        context.Reply(context.CreateReplyWriter(null).CreateMessage());
    }

    private void CloseSession(MethodContext context, string sessionPath)
    {
        if (!_sessions.TryRemove(sessionPath, out _))
        {
            context.ReplyError("org.freedesktop.DBus.Error.UnknownObject", "No such session.");
            return;
        }
        Record($"close session={sessionPath}");
        context.Reply(context.CreateReplyWriter(null).CreateMessage());
        using var signal = _connection.GetMessageWriter();
        signal.WriteSignalHeader(null, sessionPath, SessionInterface, "Closed", "a{sv}");
        signal.WriteDictionary(new Dictionary<string, VariantValue>());
        _connection.TrySendMessage(signal.CreateMessage());
    }

    /// <summary>Replies with the request path, then emits its Response signal.</summary>
    private void Respond(MethodContext context, string sender, string handleToken, uint code, WriteResults results)
    {
        var requestPath = $"{DesktopPath}/request/{SenderPart(sender)}/{handleToken}";
        using (var reply = context.CreateReplyWriter("o"))
        {
            reply.WriteObjectPath(requestPath);
            context.Reply(reply.CreateMessage());
        }
        var signal = _connection.GetMessageWriter();
        try
        {
            signal.WriteSignalHeader(sender, requestPath, "org.freedesktop.portal.Request", "Response", "ua{sv}");
            signal.WriteUInt32(code);
            results(ref signal);
            _connection.TrySendMessage(signal.CreateMessage());
        }
        finally
        {
            signal.Dispose();
        }
    }

    private delegate void WriteResults(ref MessageWriter writer);

    private static void EmptyResults(ref MessageWriter writer) => writer.WriteDictionary(new Dictionary<string, VariantValue>());

    private SessionState Session(string path, string sender) =>
        _sessions.TryGetValue(path, out var session) && session.Owner == sender ? session : throw new PortalFailure("No such session.");

    private static string RequireToken(Dictionary<string, VariantValue> options, string name) =>
        options.TryGetValue(name, out var value) && Unwrap(value).GetString() is { Length: > 0 } token
            ? token
            : throw new PortalFailure($"{name} is required.");

    private static VariantValue Unwrap(VariantValue value) => value.Type == VariantValueType.Variant ? value.GetVariantValue() : value;

    private static string SenderPart(string sender) => sender.TrimStart(':').Replace('.', '_');

    private void Record(string line)
    {
        _log.Enqueue(line);
        Logged?.Invoke(line);
    }

    private sealed class SessionState(string owner)
    {
        public string Owner { get; } = owner;
        public uint DeviceTypes { get; set; }
        public uint PersistMode { get; set; }
        public string? RestoreToken { get; set; }
        public bool Multiple { get; set; }
        public bool SourcesSelected { get; set; }
        public bool Started { get; set; }
    }

    private sealed class PortalFailure(string message) : Exception(message);
}
