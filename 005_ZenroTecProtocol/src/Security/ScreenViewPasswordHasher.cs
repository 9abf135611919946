/*
 * Hashes passwords with PBKDF2-HMAC-SHA256 and a fresh random salt, and checks a password against
 * a stored hash. HashPassword returns the Base64 hash, the Base64 salt and the iteration count
 * actually used. All three must be stored and passed back to Verify.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenroTec.Protocol.Security;

public static class ScreenViewPasswordHasher
{
    public const int DefaultIterations = 100000;

    private const int SaltBytes = 16;
    private const int HashBytes = 32;

    public static (string Hash, string Salt, int Iterations) HashPassword(string password, int iterations = DefaultIterations)
    {
        var normalized = Normalize(password);
        // Zero or negative counts fall back to DefaultIterations, so the returned count may differ
        // from the argument.
        var resolvedIterations = iterations <= 0 ? DefaultIterations : iterations;
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(normalized),
            salt,
            resolvedIterations,
            HashAlgorithmName.SHA256,
            HashBytes);
        return (Convert.ToBase64String(hash), Convert.ToBase64String(salt), resolvedIterations);
    }

    public static bool Verify(string password, string expectedHash, string salt, int iterations)
    {
        // Missing or malformed stored values make Verify return false rather than throw.
        if (string.IsNullOrWhiteSpace(expectedHash) || string.IsNullOrWhiteSpace(salt) || iterations <= 0)
        {
            return false;
        }

        byte[] expected;
        byte[] saltBytes;
        try
        {
            expected = Convert.FromBase64String(expectedHash);
            saltBytes = Convert.FromBase64String(salt);
        }
        catch
        {
            return false;
        }

        // The output length comes from the stored hash, so a hash of any length can be checked.
        var actual = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(Normalize(password)),
            saltBytes,
            iterations,
            HashAlgorithmName.SHA256,
            expected.Length);
        // This compares in fixed time, so the time taken does not reveal how many leading bytes
        // match.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// A null password is hashed as the empty string.
    /// </summary>
    private static string Normalize(string? password) => password ?? "";
}
