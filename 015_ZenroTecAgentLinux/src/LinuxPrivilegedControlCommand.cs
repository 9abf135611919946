/*
 * Runs as the ctl proxy: reads one request line from standard input, sends it to the daemon's Unix
 * control socket and copies the single response line to standard output. Exit code 0 means a
 * response was printed and 2 means an empty request. Exit code 1 means an empty response or any
 * exception, and for an exception only its type name is written to standard error.
 */
using System.Net.Sockets;
using System.Text;

namespace ZenroTec.Agent.Linux;

internal static class LinuxPrivilegedControlCommand
{
    /// <summary>
    /// Upper bound on characters read from standard input; input with no newline in the first
    /// 262,144 characters is cut off at that length.
    /// </summary>
    private const int MaxRequestChars = 262_144;

    /// <summary>
    /// Forwards one JSON control request read from standard input to the
    /// daemon's local control socket.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        try
        {
            using var stdin = Console.OpenStandardInput();
            using var reader = new StreamReader(stdin, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var buffer = new char[MaxRequestChars];
            var read = 0;
            // Reads until end of input, a newline or a full buffer. The whole filled part is
            // rescanned after each read, so a newline anywhere ends the request and everything
            // after it is dropped.
            while (read < buffer.Length)
            {
                var count = await reader.ReadAsync(buffer.AsMemory(read)).ConfigureAwait(false);
                if (count == 0)
                {
                    break;
                }

                read += count;
                var delimiter = buffer.AsSpan(0, read).IndexOf('\n');
                if (delimiter >= 0)
                {
                    read = delimiter;
                    break;
                }
            }

            // Strip only the line delimiter and surrounding transport whitespace.
            var request = new string(buffer, 0, read).Trim();
            // Trim has already removed a CR from CRLF input, and whitespace-only input counts as
            // empty.
            if (request.Length == 0)
            {
                await Console.Error.WriteLineAsync("empty request").ConfigureAwait(false);
                return 2;
            }

            // The socket path is fixed; if nothing is listening there, the connect throws and the
            // proxy exits with 1.
            using var socket = new Socket(
                AddressFamily.Unix,
                SocketType.Stream,
                ProtocolType.IP);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(
                "/run/zenrotec-agent/control.sock")).ConfigureAwait(false);
            // The stream does not own the socket; the socket's own using declaration disposes it
            // after the stream and the readers.
            await using var stream = new NetworkStream(socket, ownsSocket: false);
            // UTF-8 without a byte order mark, with AutoFlush on so the request line is sent as
            // soon as it is written.
            await using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true)
            {
                AutoFlush = true
            };
            using var responseReader = new StreamReader(
                stream,
                Encoding.UTF8,
                detectEncodingFromByteOrderMarks: true,
                leaveOpen: true);
            await writer.WriteLineAsync(request).ConfigureAwait(false);
            // Only the first response line is read and printed; anything after it is ignored.
            var response = await responseReader.ReadLineAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(response))
            {
                await Console.Error.WriteLineAsync("empty response").ConfigureAwait(false);
                return 1;
            }

            await Console.Out.WriteLineAsync(response).ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception)
        {
            await Console.Error.WriteLineAsync("ctl failed: " + exception.GetType().Name).ConfigureAwait(false);
            return 1;
        }
    }
}
