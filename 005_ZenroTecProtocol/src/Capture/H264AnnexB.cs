using System.Buffers.Binary;

namespace ZenroTec.Protocol.Capture;

/// <summary>
/// Annex B (start-code delimited) H.264 helpers for the WebRTC path, which sends Annex B while
/// the capture helper's encoders deliver AVCC access units (4-byte big-endian NAL lengths) and an
/// avcC record.
/// </summary>
public static class H264AnnexB
{
    private static readonly byte[] StartCode = [0, 0, 0, 1];

    /// <summary>
    /// The SPS and PPS NALs of an avcC record as Annex B with 4-byte start codes, ready to put
    /// before a keyframe; null when the record does not parse.
    /// </summary>
    public static byte[]? TryBuildAnnexBConfigNals(ReadOnlySpan<byte> avcC)
    {
        if (!H264AvcC.TryReadParameterSets(avcC, out var sets))
        {
            return null;
        }

        return Join(sets.Select(set => set.Nal).ToList());
    }

    /// <summary>
    /// An AVCC access unit as Annex B; input that already starts with a start code is returned as
    /// a copy. A length that overruns ends the walk, keeping the NALs read before it; empty when no
    /// NAL could be read.
    /// </summary>
    public static byte[] ToAnnexB(ReadOnlySpan<byte> accessUnit)
    {
        // 00 00 01 is also how an AVCC length of 256 to 511 begins; such a unit is read as AVCC.
        var startCode = StartCodeLength(accessUnit, 0);
        if (startCode == 4 || (startCode == 3 && !IsWholeAvcc(accessUnit)))
        {
            return accessUnit.ToArray();
        }

        var nals = new List<byte[]>();
        var offset = 0;
        while (offset + 4 <= accessUnit.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(accessUnit[offset..]);
            offset += 4;
            if (length <= 0 || length > accessUnit.Length - offset)
            {
                break;
            }

            nals.Add(accessUnit.Slice(offset, length).ToArray());
            offset += length;
        }

        return Join(nals);
    }

    /// <summary>True when an Annex B buffer holds a NAL of type 7 (SPS).</summary>
    public static bool ContainsSps(ReadOnlySpan<byte> annexB)
    {
        for (var i = 0; i + 3 < annexB.Length; i++)
        {
            var startCode = StartCodeLength(annexB, i);
            if (startCode == 0)
            {
                continue;
            }

            var header = i + startCode;
            if (header < annexB.Length && (annexB[header] & 0x1F) == 7)
            {
                return true;
            }

            i = header - 1;
        }

        return false;
    }

    public static byte[] Concat(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
    {
        var result = new byte[first.Length + second.Length];
        first.CopyTo(result);
        second.CopyTo(result.AsSpan(first.Length));
        return result;
    }

    /// <summary>True when the unit splits exactly into 4-byte big-endian length-prefixed NAL units.</summary>
    public static bool IsWholeAvcc(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        while (offset + 4 <= data.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(data[offset..]);
            offset += 4;
            if (length <= 0 || length > data.Length - offset)
            {
                return false;
            }

            offset += length;
        }

        return offset == data.Length;
    }

    private static int StartCodeLength(ReadOnlySpan<byte> data, int offset)
    {
        if (offset + 3 <= data.Length && data[offset] == 0 && data[offset + 1] == 0)
        {
            if (data[offset + 2] == 1)
            {
                return 3;
            }

            if (offset + 4 <= data.Length && data[offset + 2] == 0 && data[offset + 3] == 1)
            {
                return 4;
            }
        }

        return 0;
    }

    private static byte[] Join(IReadOnlyCollection<byte[]> nals)
    {
        var output = new byte[nals.Sum(nal => StartCode.Length + nal.Length)];
        var offset = 0;
        foreach (var nal in nals)
        {
            StartCode.CopyTo(output, offset);
            nal.CopyTo(output, offset + StartCode.Length);
            offset += StartCode.Length + nal.Length;
        }

        return output;
    }
}
