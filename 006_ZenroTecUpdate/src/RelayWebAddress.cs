namespace ZenroTec.Update;

/// <summary>
/// Единый формат HTTPS-URL встроенного web-интерфейса Linux-gateway (<c>https://{host}:{port}/</c>).
/// Протокол фиксирован — TLS всегда включён.
/// </summary>
public static class RelayWebAddress
{
    public static string BuildBaseUrl(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("Relay web host is required.", nameof(host));
        }

        // Valid ports are 1 to 65535.
        if (port is <= 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        // Only the host is trimmed; it is inserted as given, so an IPv6 literal needs brackets
        // from the caller.
        return $"https://{host.Trim()}:{port}/";
    }

    /// <summary>URL с нормализованным базовым адресом (<see cref="BuildBaseUrl"/>).</summary>
    public static string BuildUrl(string host, int port, string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return BuildBaseUrl(host, port).TrimEnd('/') + "/" + path.TrimStart('/');
    }
}
