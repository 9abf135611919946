using Tmds.DBus.Protocol;

namespace ZenroTec.Agent.Linux.SessionHost.Portal;

/// <summary>
/// The org.freedesktop.portal.Clipboard calls of one portal session.
/// </summary>
internal interface IClipboardPortalTransport : IAsyncDisposable
{
    Task<uint> GetVersionAsync(CancellationToken cancellationToken);

    Task RequestAsync(CancellationToken cancellationToken);

    Task SetSelectionAsync(string[] mimeTypes, CancellationToken cancellationToken);

    Task WriteDoneAsync(uint serial, bool success, CancellationToken cancellationToken);

    Task<Stream> ReadAsync(string mimeType, CancellationToken cancellationToken);

    Task<Stream> WriteAsync(uint serial, CancellationToken cancellationToken);

    Task SubscribeAsync(Action<ObjectPath, string[], bool> ownerChanged, Action<ObjectPath, string, uint> transfer,
        Action closed, Action<Exception> error, CancellationToken cancellationToken);
}
