using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenroTec.ConnectionFile;

/// <summary>
/// Reads and writes wrapped connection files: a JSON envelope whose profile is sealed with
/// AES-256-GCM under a random data key (DEK); the DEK itself is wrapped by the relay KMS, bound
/// to the password component when the file has a user password.
/// </summary>
public static class ConnectionProfileSerializer
{
    public const int CurrentFormatVersion = 1;
    private const int DekBytes = 32;
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// Returns the four wrap fields the KMS unwrap request carries; throws when any is missing, so a
    /// damaged file fails before anything is sent.
    /// </summary>
    public static (byte[] Salt, byte[] Nonce, byte[] WrappedDek, byte[] Tag) ToWrappedDekParts(ConnectionFileEnvelopeParts envelope)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        if (envelope.WrapSalt.Length == 0 || envelope.WrapNonce.Length != NonceBytes
            || envelope.WrappedDek.Length == 0 || envelope.WrapTag.Length != TagBytes)
        {
            throw new InvalidDataException("Файл подключения повреждён: нет обёрнутого ключа.");
        }

        return (envelope.WrapSalt, envelope.WrapNonce, envelope.WrappedDek, envelope.WrapTag);
    }

    /// <summary>PBKDF2-SHA256 of the user password over the wrap salt; empty when the file has no password.</summary>
    public static byte[] DerivePasswordComponent(string? password, byte[] wrapSalt, int iterations)
    {
        if (string.IsNullOrEmpty(password))
            return [];
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), wrapSalt, iterations, HashAlgorithmName.SHA256, DekBytes);
    }

    public static byte[] CreateDek() => RandomNumberGenerator.GetBytes(DekBytes);

    public static byte[] CreateWrapSalt() => RandomNumberGenerator.GetBytes(16);

    /// <summary>Seals the profile under <paramref name="dek"/> into the envelope's payload fields.</summary>
    public static void SealProfile(ConnectionFileEnvelopeParts envelope, ConnectionProfile profile, byte[] dek)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(profile);
        var plain = JsonSerializer.SerializeToUtf8Bytes(profile);
        envelope.PayloadNonce = RandomNumberGenerator.GetBytes(NonceBytes);
        envelope.Payload = new byte[plain.Length];
        envelope.PayloadTag = new byte[TagBytes];
        using var aes = new AesGcm(dek, TagBytes);
        aes.Encrypt(envelope.PayloadNonce, plain, envelope.Payload, envelope.PayloadTag, AssociatedData(envelope));
    }

    /// <summary>Opens the sealed profile; a wrong DEK or an altered file throws <see cref="CryptographicException"/>.</summary>
    public static ConnectionProfile OpenProfile(ConnectionFileEnvelopeParts envelope, byte[] dek)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var plain = new byte[envelope.Payload.Length];
        using var aes = new AesGcm(dek, TagBytes);
        aes.Decrypt(envelope.PayloadNonce, envelope.Payload, envelope.PayloadTag, plain, AssociatedData(envelope));
        return JsonSerializer.Deserialize<ConnectionProfile>(plain)
               ?? throw new InvalidDataException("Файл подключения не содержит профиля.");
    }

    public static string WriteEnvelope(ConnectionFileEnvelopeParts envelope) =>
        JsonSerializer.Serialize(envelope, EnvelopeJson);

    /// <summary>Parses a connection file's text; throws <see cref="InvalidDataException"/> for anything that is not a known envelope.</summary>
    public static ConnectionFileEnvelopeParts ReadEnvelope(string text)
    {
        ConnectionFileEnvelopeParts? envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<ConnectionFileEnvelopeParts>(text, EnvelopeJson);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Файл подключения повреждён.", ex);
        }

        if (envelope is null || envelope.FormatVersion != CurrentFormatVersion || envelope.Metadata is null)
            throw new InvalidDataException("Неизвестный формат файла подключения.");
        if (envelope.PayloadNonce.Length != NonceBytes || envelope.PayloadTag.Length != TagBytes)
            throw new InvalidDataException("Файл подключения повреждён.");
        return envelope;
    }

    // The clear metadata is bound to the sealed payload, so it can't be swapped between files.
    private static byte[] AssociatedData(ConnectionFileEnvelopeParts envelope) =>
        Encoding.UTF8.GetBytes($"{envelope.FormatVersion}|{envelope.Metadata.TargetAgentId}|{envelope.Metadata.ViewerToken}|{envelope.Metadata.HasUserPassword}");
}
