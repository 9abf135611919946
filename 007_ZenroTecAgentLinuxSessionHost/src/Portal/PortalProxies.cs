using Microsoft.Win32.SafeHandles;
using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

/// <summary>
/// Proxies for the xdg-desktop-portal interfaces the session host calls, written on the
/// Tmds.DBus.Protocol message API.
/// </summary>
internal static class ObjectFactory
{
    internal static RemoteDesktop CreateRemoteDesktop(DBusService service, ObjectPath path) => new(service, path);

    internal static ScreenCast CreateScreenCast(DBusService service, ObjectPath path) => new(service, path);

    internal static Session CreateSession(DBusService service, ObjectPath path) => new(service, path);
}

internal abstract class PortalProxy
{
    private readonly DBusService _service;
    private readonly ObjectPath _path;

    protected PortalProxy(DBusService service, ObjectPath path)
    {
        _service = service;
        _path = path;
    }

    protected DBusConnection Connection => _service.Connection;

    /// <summary>
    /// Writes a method call; the body writer gets the message writer after the header.
    /// </summary>
    protected MessageBuffer Call(string @interface, string member, string? signature, WriteBody? body)
    {
        var writer = Connection.GetMessageWriter();
        try
        {
            writer.WriteMethodCallHeader(destination: _service.Name, path: _path, @interface: @interface,
                member: member, signature: signature);
            body?.Invoke(ref writer);
            return writer.CreateMessage();
        }
        finally
        {
            writer.Dispose();
        }
    }

    protected delegate void WriteBody(ref MessageWriter writer);

    protected Task<ObjectPath> CallForRequestAsync(MessageBuffer message) =>
        Connection.CallMethodAsync(message, static (reply, _) => reply.GetBodyReader().ReadObjectPath());
}

internal sealed class RemoteDesktop : PortalProxy
{
    private const string Interface = "org.freedesktop.portal.RemoteDesktop";

    internal RemoteDesktop(DBusService service, ObjectPath path) : base(service, path) { }

    public Task<ObjectPath> CreateSessionAsync(Dictionary<string, VariantValue> options) =>
        CallForRequestAsync(Call(Interface, "CreateSession", "a{sv}", (ref MessageWriter w) => w.WriteDictionary(options)));

    public Task<ObjectPath> SelectDevicesAsync(ObjectPath session, Dictionary<string, VariantValue> options) =>
        CallForRequestAsync(Call(Interface, "SelectDevices", "oa{sv}", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session);
            w.WriteDictionary(options);
        }));

    public Task<ObjectPath> StartAsync(ObjectPath session, string parentWindow, Dictionary<string, VariantValue> options) =>
        CallForRequestAsync(Call(Interface, "Start", "osa{sv}", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session);
            w.WriteString(parentWindow);
            w.WriteDictionary(options);
        }));

    public Task NotifyPointerMotionAbsoluteAsync(ObjectPath session, Dictionary<string, VariantValue> options, uint stream, double x, double y) =>
        Connection.CallMethodAsync(Call(Interface, "NotifyPointerMotionAbsolute", "oa{sv}udd", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session);
            w.WriteDictionary(options);
            w.WriteUInt32(stream);
            w.WriteDouble(x);
            w.WriteDouble(y);
        }));

    public Task NotifyPointerButtonAsync(ObjectPath session, Dictionary<string, VariantValue> options, int button, uint state) =>
        Connection.CallMethodAsync(Call(Interface, "NotifyPointerButton", "oa{sv}iu", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session);
            w.WriteDictionary(options);
            w.WriteInt32(button);
            w.WriteUInt32(state);
        }));

    public Task NotifyPointerAxisDiscreteAsync(ObjectPath session, Dictionary<string, VariantValue> options, uint axis, int steps) =>
        Connection.CallMethodAsync(Call(Interface, "NotifyPointerAxisDiscrete", "oa{sv}ui", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session);
            w.WriteDictionary(options);
            w.WriteUInt32(axis);
            w.WriteInt32(steps);
        }));

    public Task NotifyKeyboardKeycodeAsync(ObjectPath session, Dictionary<string, VariantValue> options, int keycode, uint state) =>
        Connection.CallMethodAsync(Call(Interface, "NotifyKeyboardKeycode", "oa{sv}iu", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session);
            w.WriteDictionary(options);
            w.WriteInt32(keycode);
            w.WriteUInt32(state);
        }));
}

internal sealed class ScreenCast : PortalProxy
{
    private const string Interface = "org.freedesktop.portal.ScreenCast";

    internal ScreenCast(DBusService service, ObjectPath path) : base(service, path) { }

    public Task<ObjectPath> SelectSourcesAsync(ObjectPath session, Dictionary<string, VariantValue> options) =>
        CallForRequestAsync(Call(Interface, "SelectSources", "oa{sv}", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session);
            w.WriteDictionary(options);
        }));

    /// <summary>
    /// The reply carries one descriptor, owned by the caller.
    /// </summary>
    public Task<SafeFileHandle> OpenPipeWireRemoteAsync(ObjectPath session, Dictionary<string, VariantValue> options) =>
        Connection.CallMethodAsync(Call(Interface, "OpenPipeWireRemote", "oa{sv}", (ref MessageWriter w) =>
        {
            w.WriteObjectPath(session);
            w.WriteDictionary(options);
        }), static (reply, _) => reply.GetBodyReader().ReadHandle<SafeFileHandle>());
}

internal sealed class Session : PortalProxy
{
    internal Session(DBusService service, ObjectPath path) : base(service, path) { }

    public Task CloseAsync() => Connection.CallMethodAsync(Call("org.freedesktop.portal.Session", "Close", null, null));
}
