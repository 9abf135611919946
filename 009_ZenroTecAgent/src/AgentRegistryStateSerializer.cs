using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenroTec.Agent.Core;

/// <summary>How a registry file was read.</summary>
public enum AgentRegistryReadOutcome
{
    /// <summary>Machine-bound file of this machine.</summary>
    Current,

    /// <summary>Older portable file (sealed only with the product key); the caller rewrites it.</summary>
    MigratedFromLegacy,
}

public sealed class AgentRegistryReadResult
{
    public AgentConnectionRegistryState State { get; init; } = new();

    public AgentRegistryReadOutcome Outcome { get; init; }
}

/// <summary>A legacy portable file that cannot be opened with the key given.</summary>
public sealed class AgentRegistryLegacyMigrationException(string message, Exception? inner = null)
    : Exception(message, inner);

/// <summary>A machine-bound file sealed on another machine, or whose DPAPI blob cannot be opened.</summary>
public sealed class AgentRegistryMachineBindingException(string message, Exception? inner = null)
    : Exception(message, inner);

public static class AgentRegistryEncryptionKeyHelper
{
    /// <summary>
    /// The product's own 256-bit key. It opens legacy portable files; machine-bound files add a key
    /// that only this machine can produce (<see cref="AgentRegistryStateSerializer"/>).
    /// </summary>
    public static byte[] GetDefaultKey()
        => SHA256.HashData(Encoding.UTF8.GetBytes("ZenroTec.Agent.ConnectionRegistry.v1"));
}

/// <summary>
/// Encrypted <c>agent-connections.dat</c>. Layout: "ZTRG", a version byte, then
/// <list type="bullet">
/// <item>version 1 (legacy, portable): AES-256-GCM under the given key: nonce(12) tag(16) ciphertext;</item>
/// <item>version 2 (machine-bound): a binding byte, its key material, then nonce, tag, ciphertext.
/// Binding 1 (Windows): a random data key protected with DPAPI for the local machine (length-prefixed blob).
/// Binding 2 (Linux): the data key is HMAC-SHA256(product key, /etc/machine-id).</item>
/// </list>
/// The plaintext is the state as UTF-8 JSON. A file that is not in this layout is
/// <see cref="InvalidDataException"/>.
/// </summary>
public static class AgentRegistryStateSerializer
{
    private static readonly byte[] Magic = "ZTRG"u8.ToArray();
    private const byte LegacyVersion = 1;
    private const byte MachineBoundVersion = 2;
    private const byte BindingWindowsDpapi = 1;
    private const byte BindingLinuxMachineId = 2;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const string LinuxMachineIdPath = "/etc/machine-id";
    private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("ZenroTec.Agent.ConnectionRegistry.DataKey");

    public static AgentRegistryReadResult ReadFile(string path, byte[] legacyKey)
        => Read(File.ReadAllBytes(path), legacyKey);

    /// <summary>Always writes the machine-bound version, replacing the file in one move.</summary>
    public static void WriteFile(string path, AgentConnectionRegistryState state)
    {
        var bytes = Write(state);
        var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, bytes);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    internal static AgentRegistryReadResult Read(ReadOnlySpan<byte> data, byte[] legacyKey)
    {
        if (data.Length < Magic.Length + 1 || !data[..Magic.Length].SequenceEqual(Magic))
            throw new InvalidDataException("Not an agent connection registry file.");

        var version = data[Magic.Length];
        var body = data[(Magic.Length + 1)..];
        if (version == LegacyVersion)
        {
            byte[] plain;
            try
            {
                plain = Open(legacyKey, body);
            }
            catch (CryptographicException ex)
            {
                throw new AgentRegistryLegacyMigrationException("Legacy registry file cannot be decrypted.", ex);
            }

            return new AgentRegistryReadResult { State = Parse(plain), Outcome = AgentRegistryReadOutcome.MigratedFromLegacy };
        }

        if (version != MachineBoundVersion || body.Length < 1)
            throw new InvalidDataException("Unsupported agent connection registry version.");

        var binding = body[0];
        var rest = body[1..];
        byte[] key;
        switch (binding)
        {
            case BindingWindowsDpapi:
                if (rest.Length < 4)
                    throw new InvalidDataException("Truncated agent connection registry file.");
                var blobLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(rest);
                if (blobLength <= 0 || blobLength > rest.Length - 4)
                    throw new InvalidDataException("Truncated agent connection registry file.");
                key = UnprotectDataKey(rest.Slice(4, blobLength).ToArray());
                rest = rest[(4 + blobLength)..];
                break;
            case BindingLinuxMachineId:
                key = GetLinuxMachineKey();
                break;
            default:
                throw new InvalidDataException("Unknown agent connection registry binding.");
        }

        try
        {
            return new AgentRegistryReadResult { State = Parse(Open(key, rest)), Outcome = AgentRegistryReadOutcome.Current };
        }
        catch (CryptographicException ex)
        {
            throw new AgentRegistryMachineBindingException("Registry file is bound to another machine.", ex);
        }
    }

    internal static byte[] Write(AgentConnectionRegistryState state)
    {
        var plain = JsonSerializer.SerializeToUtf8Bytes(state);
        using var output = new MemoryStream();
        output.Write(Magic);
        output.WriteByte(MachineBoundVersion);
        byte[] key;
        if (OperatingSystem.IsWindows())
        {
            key = RandomNumberGenerator.GetBytes(32);
            var blob = ProtectedData.Protect(key, DpapiEntropy, DataProtectionScope.LocalMachine);
            output.WriteByte(BindingWindowsDpapi);
            Span<byte> length = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(length, blob.Length);
            output.Write(length);
            output.Write(blob);
        }
        else
        {
            key = GetLinuxMachineKey();
            output.WriteByte(BindingLinuxMachineId);
        }

        output.Write(Seal(key, plain));
        return output.ToArray();
    }

    private static byte[] UnprotectDataKey(byte[] blob)
    {
        if (!OperatingSystem.IsWindows())
            throw new AgentRegistryMachineBindingException("Registry file was sealed with Windows DPAPI.");
        try
        {
            return ProtectedData.Unprotect(blob, DpapiEntropy, DataProtectionScope.LocalMachine);
        }
        catch (CryptographicException ex)
        {
            throw new AgentRegistryMachineBindingException("Registry DPAPI blob cannot be opened on this machine.", ex);
        }
    }

    private static byte[] GetLinuxMachineKey()
    {
        string machineId;
        try
        {
            machineId = File.ReadAllText(LinuxMachineIdPath).Trim().ToLowerInvariant();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new AgentRegistryMachineBindingException("Machine id is unavailable: " + LinuxMachineIdPath, ex);
        }

        if (machineId.Length == 0)
            throw new AgentRegistryMachineBindingException("Machine id is empty: " + LinuxMachineIdPath);
        return HMACSHA256.HashData(AgentRegistryEncryptionKeyHelper.GetDefaultKey(), Encoding.UTF8.GetBytes(machineId));
    }

    private static byte[] Seal(byte[] key, byte[] plain)
    {
        var sealedBytes = new byte[NonceSize + TagSize + plain.Length];
        var nonce = sealedBytes.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, sealedBytes.AsSpan(NonceSize + TagSize), sealedBytes.AsSpan(NonceSize, TagSize));
        return sealedBytes;
    }

    /// <summary>Throws <see cref="CryptographicException"/> for a wrong key or altered bytes.</summary>
    private static byte[] Open(byte[] key, ReadOnlySpan<byte> sealedBytes)
    {
        if (sealedBytes.Length < NonceSize + TagSize)
            throw new InvalidDataException("Truncated agent connection registry file.");
        var plain = new byte[sealedBytes.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(sealedBytes[..NonceSize], sealedBytes[(NonceSize + TagSize)..], sealedBytes.Slice(NonceSize, TagSize), plain);
        return plain;
    }

    private static AgentConnectionRegistryState Parse(byte[] json)
    {
        try
        {
            return JsonSerializer.Deserialize<AgentConnectionRegistryState>(json) ?? new AgentConnectionRegistryState();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Agent connection registry content is not valid.", ex);
        }
    }
}
