using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ZenroTec.Protocol.Security;

/// <summary>
/// Rules a device certificate must meet: its DNS name is the device's TLS name and it chains to
/// the enrollment CA the caller trusts.
/// </summary>
public static class DeviceCertificatePolicy
{
    /// <summary>
    /// The DNS name bound to a device id: "device-" and the id lower-cased, with every character
    /// outside a-z, 0-9 and '-' dropped (so a GUID keeps its digits and dashes).
    /// </summary>
    public static string GetTlsName(string deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        var label = new StringBuilder();
        foreach (var c in deviceId.Trim().ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
                label.Append(c);
        }

        if (label.Length == 0)
            throw new ArgumentException("Device id has no usable characters.", nameof(deviceId));
        return "device-" + label;
    }

    /// <summary>True when the certificate names this device, is within its validity period and chains to <paramref name="trustedRoot"/>.</summary>
    public static bool ValidateCertificate(X509Certificate2 certificate, X509Certificate2 trustedRoot, string deviceId)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(trustedRoot);
        if (!string.Equals(certificate.GetNameInfo(X509NameType.DnsName, false), GetTlsName(deviceId), StringComparison.OrdinalIgnoreCase))
            return false;

        var now = DateTime.Now;
        if (now < certificate.NotBefore || now > certificate.NotAfter)
            return false;

        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(trustedRoot);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(certificate);
    }
}
