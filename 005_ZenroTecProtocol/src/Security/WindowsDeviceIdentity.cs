/*
 * Manages a Windows device identity backed by a persisted, non-exportable CNG RSA key named after
 * the device ID. CreateSigningRequest and InstallCertificate both open that same key, so the
 * certificate issued for the request can later be bound to it and stored in the user or machine
 * "My" store. LoadCertificate then retrieves it by thumbprint. The same machineScope value must be
 * used for all three calls, because it selects both the key scope and the store location.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;

namespace ZenroTec.Protocol.Security;

[SupportedOSPlatform("windows")]
public static class WindowsDeviceIdentity
{
    /// <summary>
    /// Opening the key creates it on first use. The request carries a fixed subject name, is signed
    /// with SHA-256 and PKCS#1 padding, and is returned as PEM.
    /// </summary>
    public static string CreateSigningRequest(string deviceId, bool machineScope)
    {
        using var key = OpenKey(deviceId, machineScope);
        using var rsa = new RSACng(key);
        var request = new CertificateRequest(
            "CN=ZenroTec Device",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        return request.CreateSigningRequestPem();
    }

    public static void InstallCertificate(string deviceId, bool machineScope, string certificatePem, X509Certificate2 trustedRoot)
    {
        using var certificate = X509Certificate2.CreateFromPem(certificatePem.AsSpan());
        // The certificate is checked against the trusted root and device ID before any key or
        // store is touched. A mismatch throws and nothing is installed.
        if (!DeviceCertificatePolicy.ValidateCertificate(certificate, trustedRoot, deviceId))
        {
            throw new CryptographicException("Device certificate does not match the approved identity and CA.");
        }
        using var key = OpenKey(deviceId, machineScope);
        using var rsa = new RSACng(key);
        // This pairs the certificate with the key from the signing request. That only works if the
        // certificate's public key matches that key.
        using var certificateWithKey = certificate.CopyWithPrivateKey(rsa);
        var location = machineScope ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
        using var store = new X509Store(StoreName.My, location);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificateWithKey);
    }

    public static X509Certificate2 LoadCertificate(string thumbprint, bool machineScope)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(thumbprint);
        var location = machineScope ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
        using var store = new X509Store(StoreName.My, location);
        store.Open(OpenFlags.ReadOnly);
        // The search uses validOnly false, so expired or untrusted certificates are still found.
        // Zero matches, several matches, or a match without a private key all throw.
        var matches = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, validOnly: false);
        if (matches.Count != 1 || !matches[0].HasPrivateKey)
        {
            throw new CryptographicException("Enrolled device certificate/private key is unavailable.");
        }
        return matches[0];
    }

    private static CngKey OpenKey(string deviceId, bool machineScope)
    {
        // The key name is derived from the device ID, so the same device ID always reopens the
        // same key.
        var keyName = "ZenroTec.Device." + DeviceCertificatePolicy.GetTlsName(deviceId);
        var options = machineScope ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;
        var provider = CngProvider.MicrosoftSoftwareKeyStorageProvider;
        if (CngKey.Exists(keyName, provider, options))
        {
            return CngKey.Open(keyName, provider, options);
        }
        // A new key is 3072-bit RSA in the software key storage provider. It cannot be exported
        // and may be used for signing and decryption.
        var creation = new CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = CngExportPolicies.None,
            KeyUsage = CngKeyUsages.Signing | CngKeyUsages.Decryption,
            KeyCreationOptions = machineScope ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None
        };
        creation.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(3072), CngPropertyOptions.None));
        return CngKey.Create(CngAlgorithm.Rsa, keyName, creation);
    }
}
