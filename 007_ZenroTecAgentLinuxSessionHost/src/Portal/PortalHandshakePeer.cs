/*
 * Carries out each handshake step over the session bus. Every request gets a unique handle_token,
 * starts the matching RemoteDesktop or ScreenCast method, and waits on the bus for that request's
 * response. For create it also sets a session token and works out the session path in advance. A
 * session the portal created can then be closed even if the response is unusable.
 */
using System.Threading;
using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

internal sealed class PortalHandshakePeer : IPortalHandshakePeer
{
    private PortalSessionBus _bus;

    public PortalHandshakePeer(PortalSessionBus bus)
    {
        _bus = bus;
    }

    public Task<uint> GetVersionAsync(CancellationToken cancellationToken) => _bus.GetRemoteDesktopVersionAsync(cancellationToken);

    public async Task<PortalRequestResponse> RequestAsync(string operation, ObjectPath session, Dictionary<string, VariantValue> options, CancellationToken cancellationToken)
    {
        var token = $"zenrotec_{operation}_{Guid.NewGuid():N}";
        // Written into the caller's dictionary, which comes back changed.
        options["handle_token"] = token;
        var remote = ObjectFactory.CreateRemoteDesktop(_bus.Portal, PortalSessionBus.DesktopPath);
        ObjectPath? predictedSession = null;
        if (operation == "create")
        {
            // Predict the Session path so it can be closed if the request fails.
            var sessionToken = $"zenrotec_session_{Guid.NewGuid():N}";
            options["session_handle_token"] = sessionToken;
            predictedSession = _bus.GetSessionPath(sessionToken);
        }
        try
        {
            // The method call starts inside this lambda, so an unknown operation throws there and
            // still goes through the catch below.
            var response = await _bus.WaitForResponseAsync(token, () => operation switch
            {
                "create" => remote.CreateSessionAsync(options),
                "devices" => remote.SelectDevicesAsync(session, options),
                "sources" => ObjectFactory.CreateScreenCast(_bus.Portal, PortalSessionBus.DesktopPath).SelectSourcesAsync(session, options),
                "start" => remote.StartAsync(session, string.Empty, options),
                _ => throw new ArgumentOutOfRangeException(nameof(operation)),
            }, cancellationToken).ConfigureAwait(false);
            // A create response without a session handle throws and triggers the cleanup below.
            if (operation == "create") response.RequireSessionHandle("creating the remote desktop session");
            return response;
        }
        catch
        {
            // A Session created before this failure must not outlive its
            // handshake, especially when consent was denied at a later step.
            if (predictedSession.HasValue)
            {
                // Only create predicts a path, so sessions from later steps are closed by the
                // caller. Close errors are swallowed so the original exception propagates.
                try { await CloseAsync(predictedSession.Value).ConfigureAwait(false); }
                catch { }
            }
            throw;
        }
    }

    public Task CloseAsync(ObjectPath session) => ObjectFactory.CreateSession(_bus.Portal, session).CloseAsync();
}
