/*
 * Builds HTTP clients and request authorization for portal calls. A device certificate, when one
 * is found, is attached to the handler as a client certificate. Only when none is usable does a
 * request carry the internal key header instead. On Windows the certificate is looked up by
 * configured thumbprint; elsewhere it is read from the Linux certificate and key files.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Agent;

public static class AgentPortalHttpClientFactory
{
    public static bool HasUsableDeviceCertificate(AgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (!OperatingSystem.IsWindows())
        {
            return AgentDeviceCertificateStore.TryLoadLinuxCertificate() is not null;
        }

        // On Windows this checks only that a thumbprint is configured, not that the certificate
        // exists in the store.
        return !string.IsNullOrWhiteSpace(NormalizeThumbprint(options.DeviceCertificateThumbprint));
    }

    public static void AddAuthorization(HttpRequestMessage request, AgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(options);
        if (!HasUsableDeviceCertificate(options))
        {
            var internalApiKey = AgentBillingSettings.ResolveInternalApiKey(options);
            if (!string.IsNullOrWhiteSpace(internalApiKey))
            {
                // TryAddWithoutValidation skips header format checks, and it adds to any value
                // already present.
                request.Headers.TryAddWithoutValidation("X-ZenroTec-Internal-Key", internalApiKey);
            }
        }
    }

    public static HttpClient Create(AgentOptions options, TimeSpan timeout)
    {
        ArgumentNullException.ThrowIfNull(options);
        var handler = new HttpClientHandler();
        var certificate = LoadDeviceCertificate(options);
        if (certificate is not null)
        {
            handler.ClientCertificates.Add(certificate);
        }

        return new HttpClient(handler)
        {
            Timeout = timeout
        };
    }

    /// <summary>The device certificate the portal calls present (the chat's WebSocket too), or null.</summary>
    public static X509Certificate2? LoadDeviceCertificate(AgentOptions options)
    {
        var thumbprint = NormalizeThumbprint(options.DeviceCertificateThumbprint);
        if (!string.IsNullOrWhiteSpace(thumbprint) && OperatingSystem.IsWindows())
        {
            return WindowsDeviceIdentity.LoadCertificate(
                thumbprint,
                machineScope: true);
        }

        return OperatingSystem.IsWindows() ? null : AgentDeviceCertificateStore.TryLoadLinuxCertificate();
    }

    private static string NormalizeThumbprint(string? value)
    {
        // Every space is removed, not just the ends: " AB CD 12 " becomes "ABCD12". Other
        // whitespace at the ends is then trimmed.
        return (value ?? string.Empty)
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .Trim();
    }
}
