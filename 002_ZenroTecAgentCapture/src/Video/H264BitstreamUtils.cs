using System.Buffers.Binary;

namespace ZenroTec.Agent.Capture.Video;

/// <summary>
/// H.264 bitstream helpers that convert between the packagings the pipeline meets:
///   - Annex-B (start-code delimited NALs),
///   - AVCC (4-byte length-prefixed NALs),
///   - the avcC decoder configuration record.
///
/// The SPS/PPS are parsed back out of an access unit rather than configured up front.
/// </summary>
internal static class H264BitstreamUtils
{
    /// <summary>True when the buffer starts with an Annex-B start code.</summary>
    public static bool IsAnnexB(ReadOnlySpan<byte> data)
    {
        // Checks for a 3-byte (00 00 01) or 4-byte (00 00 00 01) start code; the length test
        // requires four bytes even for the short form.
        return data.Length >= 4 &&
               data[0] == 0 &&
               data[1] == 0 &&
               (data[2] == 1 || (data[2] == 0 && data[3] == 1));
    }

    /// <summary>
    /// Converts an Annex-B access unit to AVCC by replacing each start code with a
    /// 4-byte big-endian NAL length. Returns a copy of the input when it is already
    /// AVCC (no start code found at the beginning).
    /// </summary>
    public static byte[] AnnexBToAvcc(ReadOnlySpan<byte> annexB)
    {
        if (!IsAnnexB(annexB))
        {
            // Already AVCC — pass through.
            return annexB.ToArray();
        }

        // A buffer that starts with a start code but holds no payload yields an empty array rather
        // than a bare header.
        var nals = SplitAnnexBNals(annexB);
        if (nals.Count == 0)
        {
            return Array.Empty<byte>();
        }

        var totalLength = nals.Sum(nal => 4 + nal.Length);
        var output = new byte[totalLength];
        var offset = 0;
        foreach (var nal in nals)
        {
            BinaryPrimitives.WriteInt32BigEndian(output.AsSpan(offset, 4), nal.Length);
            offset += 4;
            nal.CopyTo(output.AsSpan(offset));
            offset += nal.Length;
        }

        return output;
    }

    /// <summary>
    /// Converts an AVCC access unit to Annex-B (start-code delimited). Returns a copy when
    /// already Annex-B.
    /// </summary>
    public static byte[] AvccToAnnexB(ReadOnlySpan<byte> avcc)
    {
        if (IsAnnexB(avcc))
        {
            return avcc.ToArray();
        }

        if (avcc.Length < 4)
        {
            return Array.Empty<byte>();
        }

        var nals = new List<byte[]>();
        var offset = 0;
        while (offset + 4 <= avcc.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(avcc.Slice(offset, avcc.Length - offset));
            offset += 4;
            // A zero, negative or overrunning length ends the walk; NALs read before it are kept,
            // so a truncated tail is dropped silently.
            if (length <= 0 || offset + length > avcc.Length)
            {
                break;
            }

            nals.Add(avcc.Slice(offset, length).ToArray());
            offset += length;
        }

        if (nals.Count == 0)
        {
            return Array.Empty<byte>();
        }

        var totalLength = nals.Sum(nal => 4 + nal.Length);
        var output = new byte[totalLength];
        var targetOffset = 0;
        foreach (var nal in nals)
        {
            // Each NAL gets a 4-byte start code, so the output is exactly as long as the AVCC
            // input was: 4 bytes plus payload per NAL.
            output[targetOffset++] = 0x00;
            output[targetOffset++] = 0x00;
            output[targetOffset++] = 0x00;
            output[targetOffset++] = 0x01;
            nal.CopyTo(output.AsSpan(targetOffset));
            targetOffset += nal.Length;
        }

        return output;
    }

    /// <summary>
    /// Converts an avcC decoder description (SPS/PPS arrays) to Annex-B SPS/PPS NAL units
    /// with 4-byte start codes, ready to prefix to an Annex-B access unit. Returns null when
    /// the description does not look like a well-formed avcC blob.
    /// </summary>
    public static byte[]? TryBuildAnnexBConfigNals(ReadOnlySpan<byte> avcC)
    {
        if (avcC.Length < 8 || avcC[0] != 0x01)
        {
            return null;
        }

        // Bytes 0 to 4 are version, profile, compatibility, level and length size; byte 5 holds
        // the SPS count in its low five bits.
        var offset = 5;
        if (offset >= avcC.Length)
        {
            return null;
        }

        var spsCount = avcC[offset++] & 0x1F;
        if (spsCount == 0)
        {
            return null;
        }

        var nals = new List<byte[]>(spsCount + 1);
        for (var i = 0; i < spsCount; i++)
        {
            if (offset + 2 > avcC.Length)
            {
                return null;
            }

            // Lengths here are 16-bit big-endian, unlike the 4-byte prefixes of AVCC access units.
            var spsLen = (avcC[offset] << 8) | avcC[offset + 1];
            offset += 2;
            if (spsLen <= 0 || offset + spsLen > avcC.Length)
            {
                return null;
            }

            nals.Add(avcC.Slice(offset, spsLen).ToArray());
            offset += spsLen;
        }

        if (offset >= avcC.Length)
        {
            return null;
        }

        // The PPS count is a whole byte; zero is accepted, because the SPS list already made nals
        // non-empty.
        var ppsCount = avcC[offset++];
        for (var i = 0; i < ppsCount; i++)
        {
            if (offset + 2 > avcC.Length)
            {
                return null;
            }

            var ppsLen = (avcC[offset] << 8) | avcC[offset + 1];
            offset += 2;
            if (ppsLen <= 0 || offset + ppsLen > avcC.Length)
            {
                return null;
            }

            nals.Add(avcC.Slice(offset, ppsLen).ToArray());
            offset += ppsLen;
        }

        if (nals.Count == 0)
        {
            return null;
        }

        var totalLength = nals.Sum(nal => 4 + nal.Length);
        var output = new byte[totalLength];
        var targetOffset = 0;
        foreach (var nal in nals)
        {
            output[targetOffset++] = 0x00;
            output[targetOffset++] = 0x00;
            output[targetOffset++] = 0x00;
            output[targetOffset++] = 0x01;
            nal.CopyTo(output.AsSpan(targetOffset));
            targetOffset += nal.Length;
        }

        return output;
    }

    /// <summary>
    /// Splits an encoded access unit (AVCC or Annex-B) into its NAL units and builds an avcC
    /// configuration record from its last SPS/PPS pair. Returns null while no SPS/PPS has
    /// arrived.
    /// </summary>
    public static byte[]? TryBuildAvcC(ReadOnlySpan<byte> bitstream)
    {
        // AVCC input is converted first, so a malformed or empty AVCC buffer ends here with null.
        var annexB = IsAnnexB(bitstream) ? bitstream : AvccToAnnexB(bitstream);
        if (annexB.Length == 0)
        {
            return null;
        }

        ReadOnlySpan<byte> sps = default;
        ReadOnlySpan<byte> pps = default;
        // Later SPS and PPS NALs overwrite earlier ones, so the record uses the last of each in
        // the access unit.
        foreach (var nal in SplitAnnexBNals(annexB))
        {
            if (nal.Length == 0)
            {
                continue;
            }

            var type = nal[0] & 0x1F;
            if (type == 7)
            {
                sps = nal;
            }
            else if (type == 8)
            {
                pps = nal;
            }
        }

        // The SPS must be at least four bytes because bytes 1 to 3 (profile, compatibility, level)
        // are copied into the header.
        if (sps.Length < 4 || pps.Length == 0)
        {
            return null;
        }

        // AVCDecoderConfigurationRecord: version, profile/compat/level,
        // lengthSizeMinusOne=3 (4-byte AVCC lengths), one SPS, one PPS.
        var avcC = new byte[8 + sps.Length + 1 + 2 + pps.Length];
        var offset = 0;
        avcC[offset++] = 0x01;
        avcC[offset++] = sps[1];
        avcC[offset++] = sps[2];
        avcC[offset++] = sps[3];
        // 0xFF sets lengthSizeMinusOne to 3; 0xE1 declares exactly one SPS, with the reserved
        // upper bits set.
        avcC[offset++] = 0xFF;
        avcC[offset++] = 0xE1;
        avcC[offset++] = (byte)((sps.Length >> 8) & 0xFF);
        avcC[offset++] = (byte)(sps.Length & 0xFF);
        sps.CopyTo(avcC.AsSpan(offset));
        offset += sps.Length;
        avcC[offset++] = 0x01;
        avcC[offset++] = (byte)((pps.Length >> 8) & 0xFF);
        avcC[offset++] = (byte)(pps.Length & 0xFF);
        pps.CopyTo(avcC.AsSpan(offset));
        return avcC;
    }

    /// <summary>
    /// Splits an Annex-B buffer into the NAL payloads between its start codes (start codes
    /// themselves are not included).
    /// </summary>
    private static List<byte[]> SplitAnnexBNals(ReadOnlySpan<byte> data)
    {
        var nals = new List<byte[]>();
        var offset = 0;
        while (offset < data.Length)
        {
            if (!TryFindStartCode(data, offset, out var start, out var length))
            {
                break;
            }

            var nalStart = start + length;
            if (!TryFindNextStartCode(data, nalStart, out var nextStart, out _))
            {
                nextStart = data.Length;
            }

            // A payload runs up to the next start code or the buffer end; empty payloads between
            // adjacent start codes are skipped.
            var nalLength = nextStart - nalStart;
            if (nalLength > 0)
            {
                nals.Add(data.Slice(nalStart, nalLength).ToArray());
            }

            offset = nextStart;
        }

        return nals;
    }

    private static bool TryFindStartCode(ReadOnlySpan<byte> data, int offset,
        out int start, out int length)
    {
        start = 0;
        length = 0;
        // The bound needs four bytes from i, so a 3-byte start code in the last three bytes of the
        // buffer is not found.
        for (var i = offset; i + 3 < data.Length; i++)
        {
            if (data[i] == 0 && data[i + 1] == 0)
            {
                if (data[i + 2] == 1)
                {
                    start = i;
                    length = 3;
                    return true;
                }

                // With i + 3 already below the length, this repeat of the check always holds.
                if (i + 3 < data.Length && data[i + 2] == 0 && data[i + 3] == 1)
                {
                    start = i;
                    length = 4;
                    return true;
                }
            }
        }

        return false;
    }

    private static bool TryFindNextStartCode(ReadOnlySpan<byte> data, int offset,
        out int start, out int length)
    {
        return TryFindStartCode(data, offset, out start, out length);
    }
}
