/*
 * Creates random URL-safe signaling tickets and compares strings using a fixed-time byte
 * comparison.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenroTec.Protocol.Capture;

public static class WebrtcSignalingTicket
{
    public static string Create()
    {
        Span<byte> raw = stackalloc byte[32];
        RandomNumberGenerator.Fill(raw);
        // 32 random bytes encode to 44 Base64 characters with one '=' pad. Trimming the pad and
        // swapping '+' and '/' for '-' and '_' leaves a 43-character string.
        return Convert.ToBase64String(raw)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public static bool FixedEquals(string? left, string? right)
    {
        // Null or empty on either side never matches. Inputs whose UTF-8 lengths differ also
        // compare as unequal.
        if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right))
            return false;
        byte[] a = Encoding.UTF8.GetBytes(left);
        byte[] b = Encoding.UTF8.GetBytes(right);
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
