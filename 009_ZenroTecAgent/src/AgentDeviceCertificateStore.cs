/*
 * Manages the agent's Linux device identity. CreateLinuxSigningRequest makes a new RSA key, stores
 * it under the state root and returns a PEM signing request. InstallLinuxCertificate later accepts
 * the issued certificate, checks its DNS name against the device id and its modulus against the
 * stored key, then writes it. TryLoadLinuxCertificate pairs both files for use. The key must be
 * written by the first call before the second can succeed, and every file write goes through a
 * temporary file restricted to its owner.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Agent;

public static class AgentDeviceCertificateStore
{
    public static string CertificatePath => Path.Combine(LinuxPathLayout.StateRoot, "device-cert.pem");

    public static string PrivateKeyPath => Path.Combine(LinuxPathLayout.StateRoot, "device-key.pem");

    public static string CreateLinuxSigningRequest(string deviceId)
    {
        Directory.CreateDirectory(LinuxPathLayout.StateRoot);
        // A 3072-bit key is created on each call and replaces any stored key, so a certificate
        // issued for an earlier request will no longer match at install.
        using var rsa = RSA.Create(3072);

        var request = new CertificateRequest(
            "CN=ZenroTec Device",
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);

        var csrPem = request.CreateSigningRequestPem();
        WritePrivateKey(rsa.ExportPkcs8PrivateKeyPem());
        return csrPem;
    }

    public static void InstallLinuxCertificate(string certificatePem, string deviceId)
    {
        using var certificate = X509Certificate2.CreateFromPem(certificatePem.AsSpan());
        // The certificate's DNS name must equal the policy's TLS name for this device id, ignoring
        // case. A mismatch aborts before anything is read or written.
        if (!string.Equals(certificate.GetNameInfo(X509NameType.DnsName, false), DeviceCertificatePolicy.GetTlsName(deviceId), StringComparison.OrdinalIgnoreCase))
        {
            throw new CryptographicException("Device certificate identity does not match this agent.");
        }

        var privateKeyPem = File.ReadAllText(PrivateKeyPath);
        using var privateKey = RSA.Create();
        privateKey.ImportFromPem(privateKeyPem.AsSpan());

        using var certificatePublicKey = certificate.GetRSAPublicKey()
            ?? throw new CryptographicException("Device certificate must contain an RSA public key.");
        // Matching RSA moduli show the certificate was issued for the stored key. A missing key
        // file has already thrown from ReadAllText above.
        if (!certificatePublicKey.ExportParameters(false).Modulus!.AsSpan().SequenceEqual(
            privateKey.ExportParameters(false).Modulus!.AsSpan()))
        {
            throw new CryptographicException("Device certificate does not match the stored private key.");
        }

        using var certificateWithKey = certificate.CopyWithPrivateKey(privateKey);
        WriteAtomic(CertificatePath, certificateWithKey.ExportCertificatePem());
        SetOwnerOnly(CertificatePath);
        SetOwnerOnly(PrivateKeyPath);
    }

    public static X509Certificate2? TryLoadLinuxCertificate()
    {
        if (!File.Exists(CertificatePath) || !File.Exists(PrivateKeyPath))
        {
            return null;
        }

        try
        {
            using var certificate = X509Certificate2.CreateFromPemFile(CertificatePath, PrivateKeyPath);
            // Round-tripping through PFX bytes returns a separate certificate with its private key
            // that outlives the disposed one. Any load or parse failure yields null instead of
            // throwing.
            return new X509Certificate2(certificate.Export(X509ContentType.Pfx));
        }
        catch
        {
            return null;
        }
    }

    private static void WritePrivateKey(string pem)
    {
        WriteAtomic(PrivateKeyPath, pem);
        SetOwnerOnly(PrivateKeyPath);
    }

    private static void WriteAtomic(string path, string content)
    {
        // A unique suffix keeps concurrent writers off the same temp file. The temp file is
        // restricted before the move, so the final file already has owner-only mode when it
        // appears.
        var temporaryPath = path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(temporaryPath, content);
            SetOwnerOnly(temporaryPath);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temp file is gone, so this only cleans up after a
                // failed write or move. Cleanup errors are ignored.
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch
            {
            }
        }
    }

    private static void SetOwnerOnly(string path)
    {
        try
        {
            // Does nothing on Windows. Failures to change the mode are swallowed, and the file
            // then keeps its default mode.
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch
        {
        }
    }
}
