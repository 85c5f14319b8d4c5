namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
/// Extracts NAL units (NALU) from compressed video data, presentation-agnostic.
/// <para>
/// NALU (Network Abstraction Layer Unit) is the basic unit of H.264/HEVC streams.
/// Two framing modes:
/// - <b>Annex B</b> (start code): each NALU is preceded by 0x00 00 01 or 0x00 00 00 01,
///   used in raw H.264 byte streams and MPEG-TS.
/// - <b>AVCC / length-prefixed</b>: each NALU is preceded by a 4-byte big-endian length, used in MP4/AVI.
/// </para>
/// This is the mode-detection core of "presentation-agnostic" — the muxer does not care
/// which container the NALU came from.
/// </summary>
public static class NalUnitReader
{
    /// <summary>
    /// Extracts all NALUs from an access unit (auto-detects the framing mode).
    /// </summary>
    public static List<ReadOnlyMemory<byte>> ExtractNalus(ReadOnlySpan<byte> accessUnit)
    {
        // Results are copies, so they stay valid after the caller's buffer is reused.
        var result = new List<ReadOnlyMemory<byte>>(4);
        if (accessUnit.IsEmpty)
            return result;

        // Only the first bytes decide the mode; the whole access unit is then parsed that one way.
        if (LooksLikeAnnexB(accessUnit))
            ParseAnnexB(accessUnit, result);
        else
            ParseAvcc(accessUnit, result);
        return result;
    }

    /// <summary>Whether the data looks like Annex B (starts with a 00 00 01 or 00 00 00 01 start code).</summary>
    public static bool LooksLikeAnnexB(ReadOnlySpan<byte> data)
    {
        if (data.Length < 3) return false;
        if (data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x01) return true;
        if (data.Length >= 4 && data[0] == 0x00 && data[1] == 0x00 && data[2] == 0x00 && data[3] == 0x01) return true;
        return false;
    }

    /// <summary>Annex B: scans for 00 00 01 / 00 00 00 01 start codes and takes the payload between them.</summary>
    private static void ParseAnnexB(ReadOnlySpan<byte> span, List<ReadOnlyMemory<byte>> result)
    {
        var i = 0;
        while (i < span.Length)
        {
            // Each pass begins at the start code found by the previous pass, so that code is found
            // again at position i.
            var start = FindStartCode(span, i, out var scLen);
            if (start < 0) break;
            var payloadStart = start + scLen;
            var nextStart = FindStartCode(span, payloadStart, out _);
            var payloadEnd = nextStart < 0 ? span.Length : nextStart;
            // Adjacent start codes yield no payload and are skipped rather than added as empty
            // units.
            if (payloadEnd > payloadStart)
                result.Add(span[payloadStart..payloadEnd].ToArray());
            if (nextStart < 0) break;
            i = nextStart;
        }
    }

    /// <summary>Finds the next 00 00 01 or 00 00 00 01 from the given position, and returns the start-code length via scLen.</summary>
    private static int FindStartCode(ReadOnlySpan<byte> data, int from, out int scLen)
    {
        // The bound keeps three bytes in view; a four-byte code at i is still caught because its
        // third byte 00 fails the three-byte test first.
        for (var i = from; i + 2 < data.Length; i++)
        {
            if (data[i] == 0x00 && data[i + 1] == 0x00)
            {
                if (data[i + 2] == 0x01) { scLen = 3; return i; }
                if (i + 3 < data.Length && data[i + 2] == 0x00 && data[i + 3] == 0x01) { scLen = 4; return i; }
            }
        }
        scLen = 0;
        return -1;
    }

    /// <summary>AVCC/length-prefixed: each NALU is preceded by a 4-byte big-endian length.</summary>
    private static void ParseAvcc(ReadOnlySpan<byte> span, List<ReadOnlyMemory<byte>> result)
    {
        var i = 0;
        while (i + 4 <= span.Length)
        {
            // Big-endian, e.g. 00 00 01 2C gives 300.
            var nalSize = (span[i] << 24) | (span[i + 1] << 16) | (span[i + 2] << 8) | span[i + 3];
            i += 4;
            // A zero length, a first byte of 0x80 or more (a negative int), or a unit running past
            // the end stops parsing; units already read are kept.
            if (nalSize <= 0 || i + nalSize > span.Length) break;
            result.Add(span.Slice(i, nalSize).ToArray());
            i += nalSize;
        }
    }
}
