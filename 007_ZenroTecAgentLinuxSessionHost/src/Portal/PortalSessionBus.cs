/*
 * Owns one connection to the user session D-Bus and the conventions for talking to
 * xdg-desktop-portal over it. ConnectAsync opens the connection. The other members check that the
 * portal service is registered, read the RemoteDesktop interface version, register the
 * application, and compute the request and session object paths the portal derives from the
 * connection's unique name. WaitForResponseAsync ties a portal method call to its later Response
 * signal, and WaitForSuccessAsync adds the denial check on top. DisposeAsync disposes the
 * connection that every member uses.
 */
using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

internal sealed class PortalSessionBus : IAsyncDisposable
{
    private const string PortalServiceName = "org.freedesktop.portal.Desktop";

    internal static readonly ObjectPath DesktopPath =
        new("/org/freedesktop/portal/desktop");
    private readonly DBusConnection _connection;

    private PortalSessionBus(DBusConnection connection)
    {
        _connection = connection;
    }

    /// <summary>
    /// A new DBusService is built on each access, and all of them share the one connection.
    /// </summary>
    internal DBusService Portal => new(_connection, PortalServiceName);

    internal DBusConnection Connection => _connection;

    /// <summary>
    /// Reads the version property through Properties.Get, whose reply body is a variant that is
    /// unwrapped once before reading the uint. On cancellation, WaitAsync only stops waiting; the
    /// call already sent is not withdrawn.
    /// </summary>
    internal Task<uint> GetRemoteDesktopVersionAsync(CancellationToken cancellationToken) =>
        _connection.CallMethodAsync(
                CreateVersionRequest(),
                (Message message, object? _) =>
                {
                    var reader = message.GetBodyReader();
                    return PortalRequestResponse.Unwrap(reader.ReadVariantValue()).GetUInt32();
                }).WaitAsync(cancellationToken);

    private MessageBuffer CreateVersionRequest()
    {
        using var writer = _connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: PortalServiceName,
            path: DesktopPath,
            @interface: "org.freedesktop.DBus.Properties",
            member: "Get",
            signature: "ss");
        writer.WriteString("org.freedesktop.portal.RemoteDesktop");
        writer.WriteString("version");
        return writer.CreateMessage();
    }

    internal async Task RegisterApplicationAsync(CancellationToken cancellationToken)
    {
        // Only UnknownMethod, UnknownInterface and AccessDenied replies are swallowed, so a portal
        // without the host registry interface, or one that refuses the call, still lets setup
        // continue. Any other error propagates.
        try
        {
            await _connection.CallMethodAsync(CreateRegistrationRequest())
                .WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DBusErrorReplyException exception) when (
            exception.ErrorName == "org.freedesktop.DBus.Error.UnknownMethod" ||
            exception.ErrorName == "org.freedesktop.DBus.Error.UnknownInterface" ||
            exception.ErrorName == "org.freedesktop.DBus.Error.AccessDenied")
        {
        }
    }

    private MessageBuffer CreateRegistrationRequest()
    {
        using var writer = _connection.GetMessageWriter();
        writer.WriteMethodCallHeader(
            destination: PortalServiceName,
            path: DesktopPath,
            @interface: "org.freedesktop.host.portal.Registry",
            member: "Register",
            signature: "sa{sv}");
        // Application id sent with an empty options dictionary, matching the sa{sv} signature
        // written above.
        writer.WriteString("zenrotec-agent");
        writer.WriteDictionary(new Dictionary<string, VariantValue>());
        return writer.CreateMessage();
    }

    internal async Task EnsurePortalAvailableAsync(CancellationToken cancellationToken)
    {
        var services = await _connection.ListServicesAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
        // Ordinal comparison, so only the exact well-known name counts as present.
        if (!services.Contains(PortalServiceName, StringComparer.Ordinal))
            throw new InvalidOperationException("xdg-desktop-portal is not registered on the user session bus.");
    }

    internal async Task WaitForSuccessAsync(
        string requestToken,
        Func<Task<ObjectPath>> request,
        string operation,
        CancellationToken cancellationToken) =>
        (await WaitForResponseAsync(requestToken, request, cancellationToken).ConfigureAwait(false))
            .ThrowIfDenied(operation);

    internal async Task<PortalRequestResponse> WaitForResponseAsync(
        string requestToken,
        Func<Task<ObjectPath>> request,
        CancellationToken cancellationToken)
    {
        // Predicted from the token before the call so the signal match can be installed first. A
        // blank token throws ArgumentException here.
        var requestPath = GetRequestPath(requestToken);
        var completion = new TaskCompletionSource<PortalRequestResponse>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation completes the task as canceled, which ends the final await even if no
        // Response signal ever arrives.
        using var registration = cancellationToken.Register(static state =>
            {
                ((TaskCompletionSource<PortalRequestResponse>)state!).TrySetCanceled();
            },
            completion);
        // The match is added before request() runs, so a Response sent right after the call cannot
        // be missed. Disposing the observer when the method exits removes the match.
        using var observer = await _connection.AddMatchAsync(
            new()
            {
                Type = MessageType.Signal,
                Sender = PortalServiceName,
                Path = requestPath.ToString(),
                Interface = "org.freedesktop.portal.Request",
                Member = "Response",
            },
            static (message, _) =>
            {
                // The Response body is the uint code followed by the a{sv} results, read in that
                // order into PortalRequestResponse.
                var reader = message.GetBodyReader();
                return new PortalRequestResponse(
                    reader.ReadUInt32(),
                    reader.ReadDictionaryOfStringToVariantValue());
            },
            static (exception, response, _, state) =>
            {
                var source = (TaskCompletionSource<PortalRequestResponse>)state!;
                if (exception is not null) source.TrySetException(exception);
                else source.TrySetResult(response);
            },
            ObserverFlags.None,
            null,
            completion,
            false).ConfigureAwait(false);

        // request must return the request handle path. If it differs from the predicted path, the
        // installed match is watching another object, so the method throws instead of awaiting a
        // signal on that path.
        var requestResult = await request().WaitAsync(cancellationToken).ConfigureAwait(false);
        if (!string.Equals(requestResult.ToString(), requestPath, StringComparison.Ordinal))
            throw new InvalidOperationException("Portal returned an unexpected request handle.");
        return await completion.Task.ConfigureAwait(false);
    }

    private string GetRequestPath(string requestToken)
    {
        if (string.IsNullOrWhiteSpace(requestToken))
            throw new ArgumentException("A portal request token is required.", nameof(requestToken));
        // The leading colon is dropped and dots become underscores. For example, unique name :1.42
        // with token t7 gives /org/freedesktop/portal/desktop/request/1_42/t7.
        var sender = (_connection.UniqueName ?? throw new InvalidOperationException(
                "The user session D-Bus has no unique connection name.")).TrimStart(':').Replace('.', '_');
        return "/org/freedesktop/portal/desktop/request/" + sender + "/" + requestToken;
    }

    /// <summary>
    /// Uses the same sender encoding under the session prefix. For example, :1.42 with token s1
    /// gives /org/freedesktop/portal/desktop/session/1_42/s1.
    /// </summary>
    internal ObjectPath GetSessionPath(string sessionToken)
    {
        var sender = (_connection.UniqueName ?? throw new InvalidOperationException(
                "D-Bus connection has no name.")).TrimStart(':').Replace('.', '_');
        return new("/org/freedesktop/portal/desktop/session/" + sender + "/" + sessionToken);
    }

    public static async Task<PortalSessionBus> ConnectAsync(CancellationToken cancellationToken)
    {
        // A null session bus address fails at once, before any connection object is created.
        var address = DBusAddress.Session
            ?? throw new InvalidOperationException("The user session D-Bus is not available.");
        var connection = new DBusConnection(address);
        // If connecting fails or is cancelled, the connection is disposed before the exception
        // propagates, so only a connected instance is returned.
        try
        {
            await connection.ConnectAsync().AsTask().WaitAsync(cancellationToken).ConfigureAwait(false);
            return new PortalSessionBus(connection);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    public ValueTask DisposeAsync()
    {
        // Disposal is synchronous, and the returned ValueTask is already complete.
        _connection.Dispose();
        return ValueTask.CompletedTask;
    }
}
