using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

/// <summary>
/// The portal calls the handshake makes: the RemoteDesktop version, one request per step
/// ("create", "devices", "sources", "start") answered by its Request.Response, and Session.Close.
/// </summary>
internal interface IPortalHandshakePeer
{
    Task<uint> GetVersionAsync(CancellationToken cancellationToken);

    Task<PortalRequestResponse> RequestAsync(string operation, ObjectPath session, Dictionary<string, VariantValue> options, CancellationToken cancellationToken);

    Task CloseAsync(ObjectPath session);
}
