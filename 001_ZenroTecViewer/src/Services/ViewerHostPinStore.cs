/*
 * Persists the host PIN settings in data/host-pin.dat under the given app directory. Save
 * normalizes the settings and serializes a length-prefixed UTF-8 secret, the digit count and the
 * period. It encrypts that payload with AES-GCM, then writes the magic bytes, format version, blob
 * length and blob. Load checks each header field in the same order, decrypts and deserializes. It
 * returns default Settings for a missing file, any mismatch or any exception inside its try block.
 * Normalize runs on both the write path and the read path, so loaded values pass the same trimming
 * and clamping as saved ones.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ZenroTec.Protocol.Security;

namespace ZenroTec.Viewer.Services;

/// <summary>
/// Owns the viewer's host-mode PIN configuration (secret, digits, period) and the encrypted
/// at-rest file that backs it. The payload is encrypted with AES-GCM before it is written.
/// </summary>
internal static class ViewerHostPinStore
{
    public const string PinFileName = "host-pin.dat";
    public const int DefaultPinPeriodSeconds = 3600;

    private const int FileFormatVersion = 1;
    /// <summary>
    /// These magic bytes are the first thing Load checks, before the version.
    /// </summary>
    private static ReadOnlySpan<byte> Magic => "DLHOSTPIN"u8;
    private const int NonceSize = 12; // GCM recommended nonce size
    private const int TagSize = 16;   // GCM standard tag size
    private static ReadOnlySpan<byte> ProtectionEntropy => "ZenroTec.Viewer.HostPin.v1"u8;

    public static string GetPinPath(string appDirectory) =>
        Path.Combine(appDirectory, "data", PinFileName);

    public static Settings Load(string appDirectory)
    {
        var path = GetPinPath(appDirectory);
        if (!File.Exists(path))
        {
            return new Settings();
        }

        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: false);
            var magic = reader.ReadBytes(Magic.Length);
            if (magic.Length != Magic.Length || !magic.AsSpan().SequenceEqual(Magic))
            {
                return new Settings();
            }

            var version = reader.ReadInt32();
            if (version != FileFormatVersion)
            {
                // Unknown future format — never silently rewrite + lose data.
                return new Settings();
            }

            var encryptedLen = reader.ReadInt32();
            // The 16 KiB cap rejects a corrupt length before a buffer of that size is allocated.
            if (encryptedLen <= 0 || encryptedLen > 16 * 1024)
            {
                return new Settings();
            }

            var encrypted = reader.ReadBytes(encryptedLen);
            if (encrypted.Length != encryptedLen)
            {
                return new Settings();
            }

            // UnprotectPayload throws on a short block or a failed tag check. The catch below
            // turns that into default settings.
            using var plainStream = new MemoryStream(UnprotectPayload(encrypted), writable: false);
            using var payloadReader = new BinaryReader(plainStream, Encoding.UTF8, leaveOpen: false);
            return ReadSettings(payloadReader);
        }
        catch
        {
            // This also covers EndOfStreamException from a payload that is too short for
            // ReadSettings.
            return new Settings();
        }
    }

    public static void Save(string appDirectory, Settings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var path = GetPinPath(appDirectory);
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        byte[] encrypted;
        using (var plain = new MemoryStream())
        using (var writer = new BinaryWriter(plain, Encoding.UTF8, leaveOpen: true))
        {
            WriteSettings(writer, settings);
            writer.Flush();
            encrypted = ProtectPayload(plain.ToArray());
        }

        // FileMode.Create truncates and overwrites any existing file in place.
        using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var fileWriter = new BinaryWriter(file, Encoding.UTF8, leaveOpen: false);
        // This writes the raw magic bytes with no length prefix. The layout is magic, then an
        // int32 version, an int32 blob length and the blob, which is the order Load reads.
        fileWriter.Write(Magic);
        fileWriter.Write(FileFormatVersion);
        fileWriter.Write(encrypted.Length);
        fileWriter.Write(encrypted);
    }

    /// <summary>
    /// Trim + clamp the settings so an empty/overflow value never gets persisted as-is.
    /// A blank secret is the legitimate "operator has not configured a PIN yet" state and
    /// stays blank.
    /// </summary>
    internal static Settings Normalize(Settings? settings)
    {
        settings ??= new Settings();
        var secret = (settings.PinSecret ?? "").Trim();
        return new Settings
        {
            PinSecret = secret,
            PinDigits = ScreenViewPinCode.NormalizeDigits(settings.PinDigits),
            PinPeriodSeconds = ScreenViewPinCode.NormalizePeriodSeconds(settings.PinPeriodSeconds > 0
                ? settings.PinPeriodSeconds
                : DefaultPinPeriodSeconds)
        };
    }

    /// <summary>
    /// Generate settings with a fresh secret and the default digits and period.
    /// </summary>
    internal static Settings CreateFresh()
    {
        return Normalize(new Settings
        {
            PinSecret = ScreenViewPinCode.GenerateSecret(),
            PinDigits = ScreenViewPinCode.DefaultDigits,
            PinPeriodSeconds = DefaultPinPeriodSeconds
        });
    }

    private static void WriteSettings(BinaryWriter writer, Settings settings)
    {
        var normalized = Normalize(settings);
        WriteString(writer, normalized.PinSecret);
        writer.Write(normalized.PinDigits);
        writer.Write(normalized.PinPeriodSeconds);
    }

    private static Settings ReadSettings(BinaryReader reader)
    {
        // The read order of secret, digits and period must match WriteSettings exactly.
        var secret = ReadString(reader);
        var digits = reader.ReadInt32();
        var period = reader.ReadInt32();
        return Normalize(new Settings
        {
            PinSecret = secret,
            PinDigits = digits,
            PinPeriodSeconds = period
        });
    }

    private static void WriteString(BinaryWriter writer, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        // The 16-bit length prefix is the count that ReadString reads back before taking the
        // bytes.
        writer.Write((ushort)bytes.Length);
        writer.Write(bytes);
    }

    private static string ReadString(BinaryReader reader)
    {
        var len = reader.ReadUInt16();
        var bytes = reader.ReadBytes(len);
        return Encoding.UTF8.GetString(bytes);
    }

    private static byte[] DeriveProtectionKey()
    {
        // The key is a SHA-256 hash of a constant, 32 bytes long and the same on every run. That
        // lets Load decrypt what any earlier Save wrote.
        return SHA256.HashData(ProtectionEntropy);
    }

    private static byte[] ProtectPayload(ReadOnlySpan<byte> plain)
    {
        var key = DeriveProtectionKey();
        Span<byte> nonce = stackalloc byte[NonceSize];
        // Each save draws a fresh random nonce, so saving the same settings twice gives different
        // blobs.
        RandomNumberGenerator.Fill(nonce);

        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aesGcm = new AesGcm(key, TagSize))
        {
            aesGcm.Encrypt(nonce, plain, cipher, tag);
        }

        // The blob is nonce (12 bytes), then tag (16), then ciphertext. For example, a 40-byte
        // payload becomes 68 bytes.
        var output = new byte[NonceSize + TagSize + cipher.Length];
        nonce.CopyTo(output);
        tag.CopyTo(output.AsSpan(NonceSize));
        cipher.CopyTo(output.AsSpan(NonceSize + TagSize));
        return output;
    }

    private static byte[] UnprotectPayload(ReadOnlySpan<byte> protectedBytes)
    {
        // Anything under 28 bytes cannot hold a nonce and a tag.
        if (protectedBytes.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Invalid protected host PIN block size.");
        }

        var key = DeriveProtectionKey();
        var nonce = protectedBytes[..NonceSize];
        var tag = protectedBytes.Slice(NonceSize, TagSize);
        var cipher = protectedBytes[(NonceSize + TagSize)..];
        var plain = new byte[cipher.Length];

        using (var aesGcm = new AesGcm(key, TagSize))
        {
            // Decrypt throws if the tag does not match, so tampered or foreign data never comes
            // back as plaintext.
            aesGcm.Decrypt(nonce, cipher, tag, plain);
        }

        return plain;
    }

    /// <summary>
    /// The defaults, a blank secret with default digits and period, are also what Load returns on
    /// any failure.
    /// </summary>
    internal sealed class Settings
    {
        public string PinSecret { get; init; } = "";
        public int PinDigits { get; init; } = ScreenViewPinCode.DefaultDigits;
        public int PinPeriodSeconds { get; init; } = DefaultPinPeriodSeconds;
    }
}

/// <summary>
/// Continuation rule for the background PIN-config sync.
/// </summary>
internal static class ViewerHostPinSyncRules
{
    /// <summary>
    /// Returns <c>true</c> while cancellation has not been requested and the sync has not
    /// completed yet.
    /// </summary>
    internal static bool ShouldContinueBackgroundSync(bool cancellationRequested, bool synced)
    {
        // Example: (false, false) keeps syncing, while (true, false) and (false, true) both stop.
        return !cancellationRequested && !synced;
    }
}
