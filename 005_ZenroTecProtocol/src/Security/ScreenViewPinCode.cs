/*
 * Generates shared secrets and time-based numeric codes in the style of RFC 4226/6238 TOTP, using
 * HMAC-SHA256. Compute maps a secret and a timestamp to a zero-padded code. Verify normalizes the
 * submitted code and compares it with Compute for the current time slot and, optionally, the slot
 * before it. The digit count and period are clamped by the Normalize helpers, so callers must pass
 * the same settings to Compute and Verify.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenroTec.Protocol.Security;

public static class ScreenViewPinCode
{
    public const int DefaultDigits = 6;
    public const int DefaultPeriodSeconds = 3600;

    public static string GenerateSecret()
    {
        // The secret is 32 random bytes in Base64, the form Compute decodes directly.
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes);
    }

    public static string Compute(string? secret, DateTimeOffset timestampUtc, int digits = DefaultDigits, int periodSeconds = DefaultPeriodSeconds)
    {
        var normalizedSecret = (secret ?? "").Trim();
        var normalizedDigits = NormalizeDigits(digits);
        var normalizedPeriodSeconds = NormalizePeriodSeconds(periodSeconds);
        // With a blank secret, Compute returns all zeros, for example "000000"; Verify rejects a
        // blank secret before reaching this.
        if (string.IsNullOrWhiteSpace(normalizedSecret))
        {
            return new string('0', normalizedDigits);
        }

        byte[] keyBytes;
        try
        {
            keyBytes = Convert.FromBase64String(normalizedSecret);
        }
        catch
        {
            // Text that is not valid Base64 is still usable, because its UTF-8 bytes are hashed
            // with SHA-256 into a 32-byte key.
            keyBytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalizedSecret));
        }

        var timeSlot = GetTimeSlot(timestampUtc, normalizedPeriodSeconds);
        Span<byte> counter = stackalloc byte[8];
        // This writes the slot number into the counter big-endian, most significant byte first;
        // for example, slot 2 becomes 00 00 00 00 00 00 00 02.
        for (var index = 7; index >= 0; index--)
        {
            counter[index] = (byte)(timeSlot & 0xFF);
            timeSlot >>= 8;
        }

        using var hmac = new HMACSHA256(keyBytes);
        var hash = hmac.ComputeHash(counter.ToArray());
        // Dynamic truncation uses the low nibble of the last byte to pick an offset from 0 to 15.
        // The four bytes from there form a 31-bit number, because the top bit is masked off.
        var offset = hash[^1] & 0x0F;
        var binaryCode =
            ((hash[offset] & 0x7F) << 24) |
            ((hash[offset + 1] & 0xFF) << 16) |
            ((hash[offset + 2] & 0xFF) << 8) |
            (hash[offset + 3] & 0xFF);

        var modulo = 1L;
        for (var index = 0; index < normalizedDigits; index++)
        {
            modulo *= 10;
        }

        // With 6 digits the modulo is 1,000,000, so a binaryCode of 1,234,567,890 gives 567890.
        // Smaller values are left-padded with zeros.
        var value = binaryCode % modulo;
        return value.ToString($"D{normalizedDigits}");
    }

    public static bool Verify(string? code, string? secret, DateTimeOffset timestampUtc, int digits = DefaultDigits, int periodSeconds = DefaultPeriodSeconds, bool allowPreviousSlot = true)
    {
        // Non-digits are stripped, so "123 456" is compared as "123456".
        var normalizedCode = NormalizeCode(code);
        var normalizedDigits = NormalizeDigits(digits);
        if (normalizedCode.Length != normalizedDigits)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(secret))
        {
            return false;
        }

        var current = Compute(secret, timestampUtc, normalizedDigits, periodSeconds);
        if (CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(normalizedCode),
                Encoding.ASCII.GetBytes(current)))
        {
            return true;
        }

        if (!allowPreviousSlot)
        {
            return false;
        }

        // The previous slot lets a code from the period that just ended still pass. With the
        // default 3600-second period, that accepts codes up to two hours old.
        var previous = Compute(secret, timestampUtc.AddSeconds(-NormalizePeriodSeconds(periodSeconds)), normalizedDigits, periodSeconds);
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(normalizedCode),
            Encoding.ASCII.GetBytes(previous));
    }

    public static string NormalizeCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return "";
        }

        var builder = new StringBuilder(code.Length);
        foreach (var ch in code)
        {
            if (char.IsDigit(ch))
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Zero or negative gives 6 digits, and other values are clamped to 4–9. For example, 2 becomes
    /// 4 and 12 becomes 9. At 9 digits the modulo of 1e9 still fits the long arithmetic.
    /// </summary>
    public static int NormalizeDigits(int digits) => digits > 0 ? Math.Clamp(digits, 4, 9) : DefaultDigits;

    /// <summary>
    /// Zero or negative gives 3600 seconds, and other values are clamped to between 30 seconds and
    /// one day.
    /// </summary>
    public static int NormalizePeriodSeconds(int periodSeconds) => periodSeconds > 0 ? Math.Clamp(periodSeconds, 30, 86400) : DefaultPeriodSeconds;

    public static DateTimeOffset GetSlotExpiresUtc(DateTimeOffset timestampUtc, int periodSeconds = DefaultPeriodSeconds)
    {
        var normalizedPeriodSeconds = NormalizePeriodSeconds(periodSeconds);
        // At Unix time 7200 with a 3600-second period, the slot is 2. The code expires at the
        // start of slot 3, which is 10800.
        var nextSlot = GetTimeSlot(timestampUtc, normalizedPeriodSeconds) + 1;
        return DateTimeOffset.FromUnixTimeSeconds(nextSlot * normalizedPeriodSeconds);
    }

    private static long GetTimeSlot(DateTimeOffset timestampUtc, int periodSeconds)
        => timestampUtc.ToUnixTimeSeconds() / NormalizePeriodSeconds(periodSeconds);
}
