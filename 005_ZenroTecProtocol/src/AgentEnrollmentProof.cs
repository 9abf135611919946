/*
 * Derives and checks a Base64 HMAC tag that binds an agent id to a per-Agent secret. ComputeProof
 * produces the tag, and VerifyProof recomputes it from the same UTF-8 inputs and compares it with
 * the tag it was given.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenroTec.Protocol;

/// <summary>
/// Proof that the holder of the per-Agent enrollment secret also owns the
/// claimed public agentId.
/// HMAC-SHA256(enrollmentSecret, agentId) as Base64, compared constant-time.
/// </summary>
public static class AgentEnrollmentProof
{
    public static string ComputeProof(string enrollmentSecret, string agentId)
    {
        // Null inputs throw here, but empty strings still produce a tag; VerifyProof returns false
        // for blank inputs instead of throwing.
        ArgumentNullException.ThrowIfNull(enrollmentSecret);
        ArgumentNullException.ThrowIfNull(agentId);
        var key = Encoding.UTF8.GetBytes(enrollmentSecret);
        var msg = Encoding.UTF8.GetBytes(agentId);
        using var hmac = new HMACSHA256(key);
        var mac = hmac.ComputeHash(msg);
        return Convert.ToBase64String(mac);
    }

    public static bool VerifyProof(string enrollmentSecret, string agentId, string? proofBase64)
    {
        if (string.IsNullOrWhiteSpace(enrollmentSecret) ||
            string.IsNullOrWhiteSpace(proofBase64) ||
            string.IsNullOrWhiteSpace(agentId))
        {
            return false;
        }

        byte[] theirs;
        try
        {
            // Surrounding whitespace is trimmed first, and malformed Base64 gives a false result
            // instead of an exception.
            theirs = Convert.FromBase64String(proofBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(enrollmentSecret));
        var expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(agentId));
        return theirs.Length == expected.Length &&
               CryptographicOperations.FixedTimeEquals(expected, theirs);
    }
}
