/*
 * Implements a two-line text handshake over a stream using the paired methods: one side writes
 * "hello" and reads "ready", while the other reads "hello" and writes "ready". Matches are exact
 * and case-sensitive, so "Hello" or " hello" is rejected.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ZenroTec.Agent.Capture;

internal static class CapturePipeHandshake
{
    public const string HelloLine = "hello";
    public const string ReadyLine = "ready";

    public static async Task<bool> ReadHelloAsync(Stream stream, CancellationToken ct)
    {
        var line = await ReadLineAsync(stream, ct).ConfigureAwait(false);
        return string.Equals(line, HelloLine, StringComparison.Ordinal);
    }

    public static Task WriteReadyAsync(Stream stream, CancellationToken ct)
    {
        return WriteLineAsync(stream, ReadyLine, ct);
    }

    public static Task WriteHelloAsync(Stream stream, CancellationToken ct)
    {
        return WriteLineAsync(stream, HelloLine, ct);
    }

    public static async Task<bool> ReadReadyAsync(Stream stream, CancellationToken ct)
    {
        var line = await ReadLineAsync(stream, ct).ConfigureAwait(false);
        return string.Equals(line, ReadyLine, StringComparison.Ordinal);
    }

    private static async Task<string?> ReadLineAsync(Stream stream, CancellationToken ct)
    {
        var sb = new StringBuilder();
        // Reading one byte at a time stops exactly at the newline, so no data that follows the
        // handshake is taken from the stream. Each byte becomes one char, which covers these ASCII
        // tokens.
        var buffer = new byte[1];
        while (true)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(0, 1), ct).ConfigureAwait(false);
            if (read == 0)
            {
                // At end of stream an empty buffer gives null, which never equals a token, while a
                // partial line is still returned. Trimming the trailing \r lets CRLF senders
                // match.
                return sb.Length == 0 ? null : sb.ToString().TrimEnd('\r');
            }

            var ch = (char)buffer[0];
            if (ch == '\n')
            {
                return sb.ToString().TrimEnd('\r');
            }

            sb.Append(ch);
        }
    }

    private static async Task WriteLineAsync(Stream stream, string line, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        // Flushing lets the peer's line read complete without waiting for more data.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
