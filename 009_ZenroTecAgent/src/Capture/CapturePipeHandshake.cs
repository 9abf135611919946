/*
 * Exchanges a one-line "hello" / "ready" handshake over any stream. Each line is written as UTF-8
 * text plus a newline and flushed, and is read back one byte at a time up to the newline. The read
 * side compares ordinally, so a closed stream or any other text yields false.
 */
using System.Text;

namespace ZenroTec.Agent.Capture;

// Public: the Linux session host (007) is the client side of this handshake.
public static class CapturePipeHandshake
{
    public const string HelloLine = "hello";
    public const string ReadyLine = "ready";

    public static async Task<bool> ReadHelloAsync(Stream stream, CancellationToken ct) =>
        string.Equals(await ReadLineAsync(stream, ct).ConfigureAwait(false), HelloLine, StringComparison.Ordinal);

    public static Task WriteReadyAsync(Stream stream, CancellationToken ct) => WriteLineAsync(stream, ReadyLine, ct);

    public static Task WriteHelloAsync(Stream stream, CancellationToken ct) => WriteLineAsync(stream, HelloLine, ct);

    public static async Task<bool> ReadReadyAsync(Stream stream, CancellationToken ct) =>
        string.Equals(await ReadLineAsync(stream, ct).ConfigureAwait(false), ReadyLine, StringComparison.Ordinal);

    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var buffer = new byte[1];
        while (true)
        {
            // A single byte is read per call so reading stops right at the newline, leaving any
            // bytes after it in the stream for the next reader.
            var n = await stream.ReadAsync(buffer.AsMemory(0, 1), ct).ConfigureAwait(false);
            // End of stream with nothing read returns null, which matches neither constant.
            // Trailing '\r' is trimmed so CRLF lines still match.
            if (n == 0) return sb.Length == 0 ? null : sb.ToString().TrimEnd('\r');
            var ch = (char)buffer[0];
            if (ch == '\n') return sb.ToString().TrimEnd('\r');
            sb.Append(ch);
        }
    }

    private static async Task WriteLineAsync(Stream stream, string line, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
