/*
 * Turns a connected TcpClient into the Stream that framing reads and writes. The result is either
 * the raw NetworkStream or an SslStream that has already completed its handshake. The bool client
 * overload checks the host and then delegates to the options overload with TLS 1.2 and 1.3
 * enabled. The server method turns on TLS only when a certificate is supplied. A failed handshake
 * disposes the SslStream before the exception reaches the caller.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace ZenroTec.Protocol;

public static class RelayTls
{
    /// <summary>
    /// Wraps the relay TCP connection in client TLS when <paramref name="useTls"/> is set.
    /// Returns a <see cref="Stream"/> for framing.
    /// </summary>
    public static async Task<Stream> AuthenticateClientAsync(
        TcpClient tcp,
        string targetHost,
        bool useTls,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tcp);
        if (!useTls)
        {
            // In plain mode the NetworkStream is returned unwrapped, and the host is not needed.
            return tcp.GetStream();
        }

        if (string.IsNullOrWhiteSpace(targetHost))
        {
            // The host is required because the handshake sends it as the server name and checks
            // the certificate against it.
            throw new InvalidOperationException("TLS target host is required when relay TLS is enabled.");
        }

        return await AuthenticateClientAsync(
                tcp,
                new SslClientAuthenticationOptions
                {
                    TargetHost = targetHost,
                    EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                },
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Client TLS using caller-supplied options (for example a custom RemoteCertificateValidationCallback).
    /// </summary>
    public static async Task<Stream> AuthenticateClientAsync(
        TcpClient tcp,
        SslClientAuthenticationOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tcp);
        ArgumentNullException.ThrowIfNull(options);
        // Because the inner stream is not left open, disposing the returned SslStream also closes
        // the TCP stream.
        var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsClientAsync(options, cancellationToken).ConfigureAwait(false);
            return ssl;
        }
        catch
        {
            // Disposing the stream here tears down the half-open connection, so a failed handshake
            // leaves nothing for the caller to clean up.
            ssl.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Wraps the relay TCP connection in server-side TLS when <paramref name="serverCertificate"/> is provided;
    /// otherwise returns the raw stream (plain deployments).
    /// </summary>
    public static async Task<Stream> AuthenticateServerAsync(
        TcpClient tcp,
        X509Certificate2? serverCertificate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(tcp);
        if (serverCertificate is null)
        {
            // Plain deployments skip the handshake, and the caller receives the socket stream
            // directly.
            return tcp.GetStream();
        }

        var ssl = new SslStream(tcp.GetStream(), leaveInnerStreamOpen: false);
        try
        {
            await ssl.AuthenticateAsServerAsync(
                    new SslServerAuthenticationOptions
                    {
                        ServerCertificate = serverCertificate,
                        ClientCertificateRequired = false,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        CertificateRevocationCheckMode = X509RevocationMode.NoCheck
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            return ssl;
        }
        catch
        {
            ssl.Dispose();
            throw;
        }
    }
}
