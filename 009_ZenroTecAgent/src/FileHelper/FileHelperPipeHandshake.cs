/*
 * Runs a two-line exchange over a connected stream. The connecting side writes "hello " plus a
 * shared token, and the accepting side compares it with its own copy. The accepting side then
 * answers "ready", which the first side confirms. GenerateToken makes the secret both sides must
 * hold, and every line is framed with a trailing newline by WriteLineAsync and ReadLineAsync.
 */
using System.Security.Cryptography;
using System.Text;

namespace ZenroTec.Agent.FileHelper;

/// <summary>Line protocol for the ephemeral named-pipe auth connection.</summary>
internal static class FileHelperPipeHandshake
{
    public const string HelloPrefix = "hello ";
    public const string ReadyLine = "ready";

    public static string GenerateToken()
    {
        // 32 random bytes become a 44-character Base64 string of ASCII characters with no
        // whitespace, so it survives the Trim calls and the byte-by-byte reader unchanged.
        Span<byte> buf = stackalloc byte[32];
        RandomNumberGenerator.Fill(buf);
        return Convert.ToBase64String(buf);
    }

    public static Task WriteHelloAsync(Stream stream, string token, CancellationToken ct)
    {
        string normalized = (token ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new ArgumentException("pipe_token_required", nameof(token));
        }

        return WriteLineAsync(stream, HelloPrefix + normalized, ct);
    }

    public static async Task<bool> ReadHelloAsync(Stream stream, string expectedToken, CancellationToken ct)
    {
        string? line = await ReadLineAsync(stream, ct).ConfigureAwait(false);
        // End of stream before any byte, or a line without the exact lowercase prefix, fails
        // before any token comparison.
        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith(HelloPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        string actual = line[HelloPrefix.Length..].Trim();
        string expected = (expectedToken ?? string.Empty).Trim();
        // A blank expected token rejects every peer, so an empty hello can never match an empty
        // secret.
        if (string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }

        // Both tokens are compared as UTF-8 bytes. Differing lengths fail at once; otherwise the
        // time taken does not depend on where the bytes differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(actual),
            Encoding.UTF8.GetBytes(expected));
    }

    public static Task WriteReadyAsync(Stream stream, CancellationToken ct)
        => WriteLineAsync(stream, ReadyLine, ct);

    public static async Task<bool> ReadReadyAsync(Stream stream, CancellationToken ct)
    {
        string? line = await ReadLineAsync(stream, ct).ConfigureAwait(false);
        return string.Equals(line, ReadyLine, StringComparison.Ordinal);
    }

    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var buffer = new byte[1];
        while (true)
        {
            // Reads one byte at a time so nothing past the newline is consumed, leaving any
            // following data in the stream for the caller.
            int read = await stream.ReadAsync(buffer.AsMemory(0, 1), ct).ConfigureAwait(false);
            if (read == 0)
            {
                // At end of stream a partial line is still returned, and null means nothing was
                // read. Both Read methods treat null as failure.
                return sb.Length == 0 ? null : sb.ToString().TrimEnd('\r');
            }

            char ch = (char)buffer[0];
            if (ch == '\n')
            {
                // Dropping a trailing carriage return lets CRLF-terminated lines compare equal.
                return sb.ToString().TrimEnd('\r');
            }

            sb.Append(ch);
        }
    }

    private static async Task WriteLineAsync(Stream stream, string line, CancellationToken ct)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        // Flushing pushes the line out now to the peer blocked on its read.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
