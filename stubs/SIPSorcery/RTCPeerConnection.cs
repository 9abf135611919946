// Stand-in for the SIPSorcery WebRTC library (namespace SIPSorcery.Net), which is not served here.
// Only the members that the viewer (001) and the agent core (009) call. There is no network: descriptions
// are built and checked as text, but no candidate is gathered and no ICE check runs, so once both
// descriptions are set the connection goes connecting -> failed, and the callers' own fallback to the
// relay/TCP path is what runs.
using System.Net;
using System.Text;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Net;

public enum RTCPeerConnectionState { @new, connecting, connected, disconnected, failed, closed }

public enum RTCIceConnectionState { @new, checking, connected, disconnected, failed, closed }

public enum RTCSdpType { offer, answer }

public enum SetDescriptionResultEnum { OK, Error }

public enum SDPMediaTypesEnum { audio, video, application }

public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

public sealed class RTCIceServer
{
    public string urls { get; set; } = "";
    public string? username { get; set; }
    public string? credential { get; set; }
}

public sealed class RTCConfiguration
{
    public List<RTCIceServer> iceServers { get; set; } = [];
}

public sealed class RTCSessionDescriptionInit
{
    public RTCSdpType type { get; set; }
    public string? sdp { get; set; }
}

public sealed class RTCIceCandidateInit
{
    public string? candidate { get; set; }
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public sealed class RTCIceCandidate
{
    public string candidate { get; set; } = "";
    public string? sdpMid { get; set; }
    public ushort sdpMLineIndex { get; set; }
}

public sealed class RTCOfferOptions;

public sealed class RTCAnswerOptions;

public sealed class MediaStreamTrack(VideoFormat format, MediaStreamStatusEnum streamStatus)
{
    public SDPMediaTypesEnum Kind => SDPMediaTypesEnum.video;
    public VideoFormat Format { get; } = format;
    public MediaStreamStatusEnum StreamStatus { get; } = streamStatus;
}

public sealed class ReceptionReportSample
{
    public byte FractionLost { get; set; }
    public uint Jitter { get; set; }
}

public sealed class RTCPReceiverReport
{
    public List<ReceptionReportSample> ReceptionReports { get; set; } = [];
}

public sealed class RTCPCompoundPacket
{
    public RTCPReceiverReport? ReceiverReport { get; set; }
}

public class RTCPeerConnection
{
    private readonly object _sync = new();
    private readonly RTCConfiguration _configuration;
    private readonly List<MediaStreamTrack> _tracks = [];
    private readonly List<RTCDataChannel> _channels = [];
    private readonly List<RTCIceCandidateInit> _remoteCandidates = [];
    private readonly string _iceUfrag = RandomToken(4);
    private readonly string _icePwd = RandomToken(24);
    private RTCSessionDescriptionInit? _local;
    private RTCSessionDescriptionInit? _remote;
    private bool _iceStarted;

    public RTCPeerConnection(RTCConfiguration configuration)
        : this(configuration, 0, null, false)
    {
    }

    public RTCPeerConnection(RTCConfiguration configuration, int bindPort, object? portRange, bool videoAsPrimary)
    {
        _configuration = configuration ?? new RTCConfiguration();
    }

    public event Action<RTCIceCandidate>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCIceConnectionState>? oniceconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;
    public event Action<List<VideoFormat>>? OnVideoFormatsNegotiated;
    public event Action<IPEndPoint, uint, byte[], VideoFormat>? OnVideoFrameReceived;
    public event Action<SDPMediaTypesEnum, RTCPCompoundPacket>? OnSendReport;

    public RTCPeerConnectionState connectionState { get; private set; } = RTCPeerConnectionState.@new;

    public bool HasVideo
    {
        get
        {
            lock (_sync)
                return _tracks.Count > 0;
        }
    }

    public void addTrack(MediaStreamTrack track)
    {
        lock (_sync)
            _tracks.Add(track);
    }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var channel = new RTCDataChannel(label, init ?? new RTCDataChannelInit());
        lock (_sync)
        {
            if (connectionState == RTCPeerConnectionState.closed)
                throw new InvalidOperationException("The peer connection is closed.");
            _channels.Add(channel);
        }
        return Task.FromResult(channel);
    }

    public RTCSessionDescriptionInit createOffer(RTCOfferOptions? options = null)
        => new() { type = RTCSdpType.offer, sdp = BuildLocalSdp() };

    public RTCSessionDescriptionInit createAnswer(RTCAnswerOptions? options = null)
    {
        lock (_sync)
        {
            if (_remote is not { type: RTCSdpType.offer })
                throw new InvalidOperationException("createAnswer needs a remote offer.");
        }
        return new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = BuildLocalSdp() };
    }

    public Task setLocalDescription(RTCSessionDescriptionInit init)
    {
        if (string.IsNullOrWhiteSpace(init?.sdp))
            throw new ArgumentException("The local description has no SDP.", nameof(init));
        lock (_sync)
        {
            if (connectionState == RTCPeerConnectionState.closed)
                throw new InvalidOperationException("The peer connection is closed.");
            _local = init;
        }
        StartIceIfReady();
        return Task.CompletedTask;
    }

    public SetDescriptionResultEnum setRemoteDescription(RTCSessionDescriptionInit init)
    {
        var sdp = init?.sdp;
        if (string.IsNullOrWhiteSpace(sdp) || !sdp.TrimStart().StartsWith("v=0", StringComparison.Ordinal) || !sdp.Contains("\nm=", StringComparison.Ordinal))
            return SetDescriptionResultEnum.Error;
        lock (_sync)
        {
            if (connectionState == RTCPeerConnectionState.closed)
                return SetDescriptionResultEnum.Error;
            _remote = init;
        }

        var videoFormats = ParseVideoFormats(sdp);
        if (videoFormats.Count > 0)
            OnVideoFormatsNegotiated?.Invoke(videoFormats);
        StartIceIfReady();
        return SetDescriptionResultEnum.OK;
    }

    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        // Kept like a real peer keeps them, but with no network no check is ever made against them.
        lock (_sync)
            _remoteCandidates.Add(candidate);
    }

    public void SendVideo(uint durationRtpUnits, byte[] sample)
    {
        if (connectionState != RTCPeerConnectionState.connected)
            throw new InvalidOperationException("The peer connection is not connected.");
    }

    public void close()
    {
        RTCDataChannel[] channels;
        lock (_sync)
        {
            if (connectionState == RTCPeerConnectionState.closed)
                return;
            connectionState = RTCPeerConnectionState.closed;
            channels = [.. _channels];
        }
        foreach (var channel in channels)
            channel.SetClosed();
        oniceconnectionstatechange?.Invoke(RTCIceConnectionState.closed);
        onconnectionstatechange?.Invoke(RTCPeerConnectionState.closed);
    }

    private void StartIceIfReady()
    {
        lock (_sync)
        {
            if (_iceStarted || _local is null || _remote is null || connectionState == RTCPeerConnectionState.closed)
                return;
            _iceStarted = true;
        }

        // With no network there is no local candidate, so the checks end at once without a pair.
        _ = Task.Run(() =>
        {
            if (!TrySetState(RTCPeerConnectionState.connecting))
                return;
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.checking);
            onconnectionstatechange?.Invoke(RTCPeerConnectionState.connecting);
            if (!TrySetState(RTCPeerConnectionState.failed))
                return;
            RTCDataChannel[] channels;
            lock (_sync)
                channels = [.. _channels];
            foreach (var channel in channels)
                channel.SetClosed();
            oniceconnectionstatechange?.Invoke(RTCIceConnectionState.failed);
            onconnectionstatechange?.Invoke(RTCPeerConnectionState.failed);
        });
    }

    private bool TrySetState(RTCPeerConnectionState state)
    {
        lock (_sync)
        {
            if (connectionState is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
                return false;
            connectionState = state;
            return true;
        }
    }

    private string BuildLocalSdp()
    {
        MediaStreamTrack[] tracks;
        bool hasChannels;
        lock (_sync)
        {
            tracks = [.. _tracks];
            hasChannels = _channels.Count > 0 || _remote?.sdp?.Contains("m=application", StringComparison.Ordinal) == true;
        }

        var sb = new StringBuilder();
        sb.Append("v=0\r\n");
        sb.Append("o=- ").Append(Random.Shared.NextInt64(1, long.MaxValue)).Append(" 2 IN IP4 127.0.0.1\r\n");
        sb.Append("s=-\r\nt=0 0\r\n");
        var mid = 0;
        foreach (var track in tracks)
        {
            var f = track.Format;
            sb.Append("m=video 9 UDP/TLS/RTP/SAVP ").Append(f.FormatID).Append("\r\n");
            sb.Append("c=IN IP4 0.0.0.0\r\n");
            AppendIce(sb, mid++);
            sb.Append("a=rtpmap:").Append(f.FormatID).Append(' ').Append(f.FormatName).Append('/').Append(f.ClockRate).Append("\r\n");
            if (!string.IsNullOrEmpty(f.Parameters))
                sb.Append("a=fmtp:").Append(f.FormatID).Append(' ').Append(f.Parameters).Append("\r\n");
            sb.Append(track.StreamStatus switch
            {
                MediaStreamStatusEnum.SendOnly => "a=sendonly\r\n",
                MediaStreamStatusEnum.RecvOnly => "a=recvonly\r\n",
                MediaStreamStatusEnum.Inactive => "a=inactive\r\n",
                _ => "a=sendrecv\r\n"
            });
        }
        if (hasChannels || tracks.Length == 0)
        {
            sb.Append("m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n");
            sb.Append("c=IN IP4 0.0.0.0\r\n");
            AppendIce(sb, mid);
            sb.Append("a=sctp-port:5000\r\n");
        }
        return sb.ToString();
    }

    private void AppendIce(StringBuilder sb, int mid)
    {
        sb.Append("a=ice-ufrag:").Append(_iceUfrag).Append("\r\n");
        sb.Append("a=ice-pwd:").Append(_icePwd).Append("\r\n");
        sb.Append("a=setup:actpass\r\na=mid:").Append(mid).Append("\r\n");
    }

    private static List<VideoFormat> ParseVideoFormats(string sdp)
    {
        var formats = new List<VideoFormat>();
        var inVideo = false;
        foreach (var raw in sdp.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.StartsWith("m=", StringComparison.Ordinal))
            {
                inVideo = line.StartsWith("m=video", StringComparison.Ordinal);
                continue;
            }
            if (!inVideo || !line.StartsWith("a=rtpmap:", StringComparison.Ordinal))
                continue;
            // a=rtpmap:<payload type> <name>/<clock rate>
            var parts = line["a=rtpmap:".Length..].Split(' ', 2);
            if (parts.Length != 2 || !int.TryParse(parts[0], out var payloadType))
                continue;
            var nameClock = parts[1].Split('/');
            var clock = nameClock.Length > 1 && int.TryParse(nameClock[1], out var c) ? c : 90000;
            formats.Add(new VideoFormat(nameClock[0], payloadType, clock));
        }
        return formats;
    }

    private static string RandomToken(int length)
    {
        const string alphabet = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        var chars = new char[length];
        for (var i = 0; i < chars.Length; i++)
            chars[i] = alphabet[Random.Shared.Next(alphabet.Length)];
        return new string(chars);
    }
}
