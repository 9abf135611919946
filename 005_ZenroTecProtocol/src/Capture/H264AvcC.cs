namespace ZenroTec.Protocol.Capture;

/// <summary>
/// The avcC decoder configuration record (AVCDecoderConfigurationRecord): version 1, profile,
/// compatibility, level, length size, then the SPS and PPS lists with 16-bit big-endian lengths.
/// </summary>
public static class H264AvcC
{
    /// <summary>
    /// True when both records describe the same decoder setup: same profile, compatibility, level,
    /// length size and byte-identical SPS and PPS lists. Records that do not parse are compared as
    /// raw bytes.
    /// </summary>
    public static bool IsSameDecoderConfiguration(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (!TryReadParameterSets(left, out var leftSets) || !TryReadParameterSets(right, out var rightSets))
        {
            return left.SequenceEqual(right);
        }

        // Bytes 1 to 3 are profile, compatibility and level; the low two bits of byte 4 the length size.
        if (!left[1..4].SequenceEqual(right[1..4]) || (left[4] & 0x03) != (right[4] & 0x03)
            || leftSets.Count != rightSets.Count)
        {
            return false;
        }

        for (var i = 0; i < leftSets.Count; i++)
        {
            if (leftSets[i].IsSps != rightSets[i].IsSps || !leftSets[i].Nal.AsSpan().SequenceEqual(rightSets[i].Nal))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads the SPS NALs followed by the PPS NALs. Fails unless the record has version 1, at least
    /// one SPS, and every length fits.
    /// </summary>
    internal static bool TryReadParameterSets(ReadOnlySpan<byte> avcC, out List<(bool IsSps, byte[] Nal)> sets)
    {
        sets = [];
        if (avcC.Length < 7 || avcC[0] != 0x01)
        {
            return false;
        }

        var offset = 5;
        var spsCount = avcC[offset++] & 0x1F;
        if (spsCount == 0)
        {
            return false;
        }

        for (var i = 0; i < spsCount; i++)
        {
            if (!TryReadNal(avcC, ref offset, out var sps))
            {
                return false;
            }

            sets.Add((true, sps));
        }

        if (offset >= avcC.Length)
        {
            return false;
        }

        var ppsCount = avcC[offset++];
        for (var i = 0; i < ppsCount; i++)
        {
            if (!TryReadNal(avcC, ref offset, out var pps))
            {
                return false;
            }

            sets.Add((false, pps));
        }

        return true;
    }

    private static bool TryReadNal(ReadOnlySpan<byte> avcC, ref int offset, out byte[] nal)
    {
        nal = [];
        if (offset + 2 > avcC.Length)
        {
            return false;
        }

        var length = (avcC[offset] << 8) | avcC[offset + 1];
        offset += 2;
        if (length == 0 || offset + length > avcC.Length)
        {
            return false;
        }

        nal = avcC.Slice(offset, length).ToArray();
        offset += length;
        return true;
    }
}
