/*
 * Turns decrypted capture-protocol frames into complete Annex B H.264 access units for an RTP
 * sender. A VideoConfig frame stores the dimensions and config NALs, resets the fragment
 * reassembler and re-arms the wait for an IDR. VideoAccessUnit fragments go to the reassembler,
 * and only a finished unit continues. While waiting, non-keyframes are dropped. The wait ends only
 * on a keyframe that carries an SPS, either its own or the stored config prepended to it.
 * ResetForPeer and ArmIdr perform the same reset, discarding partial fragments.
 */
namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Reassembles capture-protocol video into Annex B access units suitable for RTP/H.264.
/// Does not touch TCP video sockets.
/// </summary>
public sealed class WebrtcH264AccessUnitSource
{
    private readonly H264AccessUnitReassembler _reassembler = new();
    private readonly object _sync = new();
    private byte[]? _configNals;
    private int _width;
    private int _height;
    private bool _waitingForIdr = true;

    public int Width
    {
        get
        {
            lock (_sync)
            {
                return _width;
            }
        }
    }

    public int Height
    {
        get
        {
            lock (_sync)
            {
                return _height;
            }
        }
    }

    public bool IsWaitingForIdr
    {
        get
        {
            lock (_sync)
            {
                return _waitingForIdr;
            }
        }
    }

    public void ResetForPeer()
    {
        lock (_sync)
        {
            _reassembler.Reset();
            _waitingForIdr = true;
        }
    }

    public void ArmIdr()
    {
        lock (_sync)
        {
            _reassembler.Reset();
            _waitingForIdr = true;
        }
    }

    /// <summary>
    /// Ingest a decrypted capture-protocol payload. Returns true when <paramref name="annexB"/> holds a complete access unit.
    /// </summary>
    public bool TryOnCaptureProtocolFrame(ReadOnlySpan<byte> payload, out byte[] annexB, out bool isKeyframe, out ulong timestampUs)
    {
        annexB = [];
        isKeyframe = false;
        // On a false return, timestampUs may still hold the parsed fragment's timestamp rather
        // than 0.
        timestampUs = 0;
        if (!CaptureProtocol.TryReadFrameHeader(payload, out var type, out var body))
        {
            return false;
        }

        if (type == (byte)CaptureMessageType.VideoConfig)
        {
            if (!CaptureProtocol.TryParseVideoConfigFrame(body, out var w, out var h, out var avcC))
            {
                return false;
            }

            lock (_sync)
            {
                _width = w;
                _height = h;
                _configNals = H264AnnexB.TryBuildAnnexBConfigNals(avcC);
                _reassembler.Reset();
                _waitingForIdr = true;
            }

            // A config frame never yields a unit by itself.
            return false;
        }

        if (type != (byte)CaptureMessageType.VideoAccessUnit)
        {
            return false;
        }

        if (!CaptureProtocol.TryParseVideoAccessUnitFrame(
                body,
                out var flags,
                out var sequence,
                out var fragmentIndex,
                out var fragmentCount,
                out timestampUs,
                out var fragment))
        {
            return false;
        }

        H264AccessUnitPacket? complete;
        lock (_sync)
        {
            // The reassembler is only touched under _sync, the same lock the resets use to clear
            // it.
            if (!_reassembler.TryAddFragment(flags, sequence, fragmentIndex, fragmentCount, timestampUs, fragment, out complete)
                || complete is null)
            {
                return false;
            }
        }

        var au = complete.Value;
        isKeyframe = au.IsKeyframe;
        timestampUs = au.TimestampUs;

        byte[]? config;
        bool waiting;
        lock (_sync)
        {
            config = _configNals;
            waiting = _waitingForIdr;
        }

        // Non-keyframes before the first usable keyframe would reference frames the decoder never
        // received.
        if (waiting && !isKeyframe)
        {
            return false;
        }

        var payloadAnnexB = H264AnnexB.ToAnnexB(au.AccessUnit);
        if (payloadAnnexB.Length == 0)
        {
            return false;
        }

        // Only keyframes that lack their own SPS get the config prepended, so in-band parameter
        // sets are not duplicated.
        if (isKeyframe && config is { Length: > 0 } && !H264AnnexB.ContainsSps(payloadAnnexB))
        {
            payloadAnnexB = H264AnnexB.Concat(config, payloadAnnexB);
        }

        // A keyframe still without an SPS, for example when no config frame has arrived, is
        // dropped and the wait stays armed.
        if (isKeyframe && !H264AnnexB.ContainsSps(payloadAnnexB))
        {
            return false;
        }

        if (isKeyframe)
        {
            lock (_sync)
            {
                _waitingForIdr = false;
            }
        }

        annexB = payloadAnnexB;
        return true;
    }
}
