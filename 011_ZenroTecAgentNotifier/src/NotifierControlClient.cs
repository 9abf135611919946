using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ZenroTec.Agent.Notifier;

internal sealed class NotifierControlRequest
{
    public string Command { get; set; } = "";
    public string? AttemptId { get; set; }
}

internal sealed class NotifierControlResponse
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public AgentServiceStatusDto? Status { get; set; }
}

/// <summary>
/// Talks to the agent service as the agent's control client does: one camelCase JSON line each
/// way, over the named pipe ZenroTec.Agent.Service.Control.v1 on Windows, or the Linux agent's
/// root-only control.sock elsewhere (the notifier runs as root there, as the desktop admin window does).
/// </summary>
internal sealed class NotifierControlClient
{
    private const string PipeName = "ZenroTec.Agent.Service.Control.v1";
    private const int ConnectTimeoutMs = 5_000;

    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.DateTimeOffset
    };

    private readonly string _socketFolder;

    /// <summary>The Linux agent's socket folder (a test points it elsewhere).</summary>
    public NotifierControlClient(string socketFolder = "/run/zenrotec-agent") => _socketFolder = socketFolder;

    /// <summary>
    /// The status the tray polls. On Linux the private one, which carries the pending approvals
    /// (the public get_status on status.sock leaves them out).
    /// </summary>
    public NotifierControlResponse? GetStatus(out string? error)
        => Send(new NotifierControlRequest
        {
            Command = Environment.OSVersion.Platform == PlatformID.Unix ? "get_private_status" : "get_status"
        }, out error);

    /// <summary>Null when the service is unreachable or answered nothing; the reason goes to error.</summary>
    public NotifierControlResponse? Send(NotifierControlRequest request, out string? error)
    {
        error = null;
        try
        {
            using var stream = Environment.OSVersion.Platform == PlatformID.Unix
                ? OpenUnixSocket()
                : OpenPipe();
            var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, leaveOpen: true);
            writer.WriteLine(JsonConvert.SerializeObject(request, JsonSettings));
            var line = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(line))
            {
                error = "empty_response";
                return null;
            }

            return JsonConvert.DeserializeObject<NotifierControlResponse>(line, JsonSettings);
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return null;
        }
    }

    private static Stream OpenPipe()
    {
        var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
        try
        {
            pipe.Connect(ConnectTimeoutMs);
            return pipe;
        }
        catch
        {
            pipe.Dispose();
            throw;
        }
    }

    private Stream OpenUnixSocket()
    {
        var path = Path.Combine(_socketFolder, "control.sock");
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            socket.ReceiveTimeout = ConnectTimeoutMs;
            socket.Connect(new UnixSocketEndPoint(path));
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// .NET Framework has no Unix socket end point type; Mono accepts any end point that
    /// serializes to family + NUL-terminated path.
    /// </summary>
    private sealed class UnixSocketEndPoint : EndPoint
    {
        private readonly string _path;

        public UnixSocketEndPoint(string path) => _path = path;

        public override AddressFamily AddressFamily => AddressFamily.Unix;

        public override SocketAddress Serialize()
        {
            var bytes = Encoding.UTF8.GetBytes(_path);
            var address = new SocketAddress(AddressFamily.Unix, 2 + bytes.Length + 1);
            for (var i = 0; i < bytes.Length; i++)
            {
                address[2 + i] = bytes[i];
            }

            address[2 + bytes.Length] = 0;
            return address;
        }

        public override EndPoint Create(SocketAddress socketAddress)
        {
            var length = socketAddress.Size - 2;
            var bytes = new byte[Math.Max(0, length)];
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] = socketAddress[2 + i];
            }

            return new UnixSocketEndPoint(Encoding.UTF8.GetString(bytes).TrimEnd('\0'));
        }

        public override string ToString() => _path;
    }
}
