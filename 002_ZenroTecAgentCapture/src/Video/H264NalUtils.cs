/*
 * Reports whether an H.264 access unit carries an IDR slice, SPS or PPS NAL (types 5, 7 and 8),
 * whether it comes as Annex-B or AVCC. ContainsKeyframe picks the packaging from the leading
 * bytes, then walks the NALs with the private helpers, taking each type from the low five bits of
 * the NAL's first byte.
 */
using System.Buffers.Binary;

namespace ZenroTec.Agent.Capture.Video;

internal static class H264NalUtils
{
    /// <summary>
    /// A leading 00 00 01 can also be an AVCC length prefix of 256 to 511 bytes, so only a
    /// four-byte start code is taken as Annex-B outright; a three-byte one also needs IsWholeAvcc
    /// to return false.
    /// </summary>
    public static bool ContainsKeyframe(ReadOnlySpan<byte> accessUnit)
    {
        // Annex-B and AVCC access units are walked NAL by NAL; exact NAL types (IDR, SPS, PPS)
        // avoid matching pixel data.
        if (TryGetStartCodeLength(accessUnit, 0, out var startCodeLength)
            && (startCodeLength == 4 || !ZenroTec.Protocol.Capture.H264AnnexB.IsWholeAvcc(accessUnit)))
        {
            var annexBOffset = 0;
            while (annexBOffset < accessUnit.Length)
            {
                if (!TryFindNextStartCode(accessUnit, annexBOffset, out var start, out var length))
                {
                    break;
                }

                var nalOffset = start + length;
                // With no further start code the NAL runs to the buffer end, so its type is
                // checked here and the walk ends either way.
                if (!TryFindNextStartCode(accessUnit, nalOffset, out var nextStart, out _))
                {
                    if (!TryGetNalType(accessUnit, nalOffset, accessUnit.Length - nalOffset, out var finalType)
                        || (finalType != 5 && finalType != 7 && finalType != 8))
                    {
                        break;
                    }

                    return true;
                }

                if (TryGetNalType(accessUnit, nalOffset, nextStart - nalOffset, out var type) &&
                    (type == 5 || type == 7 || type == 8))
                {
                    return true;
                }

                annexBOffset = nextStart;
            }

            return false;
        }

        // AVCC path: each NAL follows a 4-byte big-endian length; for example 00 00 00 05 65 …
        // gives a 5-byte NAL whose type 0x65 & 0x1F = 5 is IDR.
        var offset = 0;
        while (offset + 4 <= accessUnit.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(accessUnit.Slice(offset, accessUnit.Length - offset));
            offset += 4;
            // A zero, negative or overrunning length ends the walk, so any bytes after it are not
            // examined.
            if (length <= 0 || offset + length > accessUnit.Length)
            {
                break;
            }

            if (TryGetNalType(accessUnit, offset, length, out var type) && (type == 5 || type == 7 || type == 8))
            {
                return true;
            }

            offset += length;
        }

        return false;
    }

    private static bool TryGetNalType(ReadOnlySpan<byte> data, int offset, int length, out int nalType)
    {
        nalType = 0;
        if (length <= 0 || offset < 0 || offset + length > data.Length)
        {
            return false;
        }

        nalType = data[offset] & 0x1F;
        return true;
    }

    private static bool TryFindNextStartCode(ReadOnlySpan<byte> data, int offset, out int start, out int length)
    {
        start = 0;
        length = 0;
        // Scanning stops three bytes before the end, so a three-byte start code in the final three
        // bytes is not matched.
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

    private static bool TryGetStartCodeLength(ReadOnlySpan<byte> data, int offset, out int length)
    {
        length = 0;
        if (offset + 3 > data.Length)
        {
            return false;
        }

        if (data[offset] == 0 && data[offset + 1] == 0 && data[offset + 2] == 1)
        {
            length = 3;
            return true;
        }

        // Reached only after the three-byte test fails, since 00 00 00 01 has a zero third byte.
        if (offset + 4 <= data.Length && data[offset] == 0 && data[offset + 1] == 0 && data[offset + 2] == 0 && data[offset + 3] == 1)
        {
            length = 4;
            return true;
        }

        return false;
    }
}
