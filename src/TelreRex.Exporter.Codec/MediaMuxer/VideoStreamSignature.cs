using TelreRex.Exporter.Core;

namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>
/// Video stream signature used to detect a mid-recording resolution/codec change.
/// Extracted from the access unit: H.264/HEVC parameter NALU set (SPS/PPS/VPS), or the JPEG
/// Start-of-Frame dimensions. An empty parameter set means "nothing observed in this AU" and is
/// treated as compatible (continue writing).
/// </summary>
public sealed class VideoStreamSignature
{
    public CodecType Codec { get; }

    /// <summary>
    /// Parameters: H264/HEVC = concatenated SPS/PPS/VPS (length-prefixed); JPEG = the frame
    /// height/width it carried (big-endian 2+2 bytes).
    /// </summary>
    public ReadOnlyMemory<byte> Parameters { get; }

    private VideoStreamSignature(CodecType codec, ReadOnlyMemory<byte> parameters)
    {
        Codec = codec;
        Parameters = parameters;
    }

    /// <summary>Create the signature from an access unit; extracts the parameter set for H264/HEVC and the frame size for JPEG.</summary>
    public static VideoStreamSignature Create(CodecType codec, ReadOnlySpan<byte> accessUnit)
    {
        return new VideoStreamSignature(codec, ExtractParameters(codec, accessUnit));
    }

    /// <summary>Whether the new signature is compatible with the current one (keep writing to the same file).</summary>
    public bool Matches(VideoStreamSignature other)
    {
        // A codec change never matches, even when one side carries no parameters.
        if (Codec != other.Codec)
            return false;

        // Nothing observed on either side (non-param access unit) -> compatible
        if (Parameters.IsEmpty || other.Parameters.IsEmpty)
            return true;

        // Byte-for-byte comparison: any difference in SPS/PPS/VPS, or a different JPEG size,
        // counts as a change.
        return Parameters.Span.SequenceEqual(other.Parameters.Span);
    }

    /// <summary>Resolution decoded from the parameters (JPEG SoF only); false if unknown.</summary>
    public bool TryGetFrameSize(out int width, out int height)
    {
        width = height = 0;
        if (Codec != CodecType.MJPEG || Parameters.Length < 4)
            return false;
        var span = Parameters.Span;
        // Both values are big-endian 16-bit. For example, the bytes 01 E0 02 80 give height 480
        // and width 640.
        height = (span[0] << 8) | span[1];
        width = (span[2] << 8) | span[3];
        return width > 0 && height > 0;
    }

    private static ReadOnlyMemory<byte> ExtractParameters(CodecType codec, ReadOnlySpan<byte> accessUnit)
    {
        if (accessUnit.IsEmpty)
            return ReadOnlyMemory<byte>.Empty;

        return codec switch
        {
            CodecType.H264 => ExtractNalParameters(accessUnit, IsH264ParameterNal),
            CodecType.H265 => ExtractNalParameters(accessUnit, IsH265ParameterNal),
            CodecType.MJPEG => ExtractJpegFrameSize(accessUnit),
            _ => ReadOnlyMemory<byte>.Empty,
        };
    }

    private static ReadOnlyMemory<byte> ExtractNalParameters(ReadOnlySpan<byte> accessUnit, Func<ReadOnlyMemory<byte>, bool> isParameterNal)
    {
        // Only parameter NALUs are kept, in the order they appear in the access unit. The same set
        // in a different order therefore does not match.
        var nalus = NalUnitReader.ExtractNalus(accessUnit)
            .Where(isParameterNal)
            .ToList();
        if (nalus.Count == 0)
            return ReadOnlyMemory<byte>.Empty;

        var buffer = new byte[nalus.Sum(nal => nal.Length + 4)];
        var offset = 0;
        foreach (var nal in nalus)
        {
            // Each NALU gets a 4-byte length prefix in host byte order. The prefix keeps NALU
            // boundaries in the comparison, so the same bytes split differently do not match.
            BitConverter.TryWriteBytes(buffer.AsSpan(offset), nal.Length);
            offset += 4;
            nal.Span.CopyTo(buffer.AsSpan(offset));
            offset += nal.Length;
        }
        return buffer;
    }

    /// <summary>SPS/PPS (NAL types 7/8).</summary>
    private static bool IsH264ParameterNal(ReadOnlyMemory<byte> nal)
    {
        if (nal.IsEmpty)
            return false;
        // nal_unit_type is the low 5 bits of the first header byte. For example, 0x67 & 0x1F = 7
        // (SPS).
        var nalType = nal.Span[0] & 0x1F;
        return nalType is 7 or 8;
    }

    /// <summary>VPS/SPS/PPS (NAL types 32/33/34).</summary>
    private static bool IsH265ParameterNal(ReadOnlyMemory<byte> nal)
    {
        // HEVC NAL headers are two bytes, so a shorter unit cannot be a parameter set.
        if (nal.Length < 2)
            return false;
        // nal_unit_type is bits 1-6 of the first header byte. For example, (0x40 >> 1) & 0x3F = 32
        // (VPS).
        var nalType = (nal.Span[0] >> 1) & 0x3F;
        return nalType is 32 or 33 or 34;
    }

    /// <summary>
    /// MJPEG: the Start-of-Frame size (FF C0 LL LL PP HH HH WW WW).
    /// Absent in an AU without SOF => empty => compatible.
    /// </summary>
    private static ReadOnlyMemory<byte> ExtractJpegFrameSize(ReadOnlySpan<byte> accessUnit)
    {
        // The bound keeps the four size bytes at i+5..i+8 inside the span. Only the first SOF
        // marker found is used.
        for (var i = 0; i + 9 < accessUnit.Length; i++)
        {
            if (accessUnit[i] != 0xFF || !IsStartOfFrameMarker(accessUnit[i + 1]))
                continue;
            // FF C0 [len:2] [precision:1] [height:2] [width:2]
            return accessUnit.Slice(i + 5, 4).ToArray();
        }
        return ReadOnlyMemory<byte>.Empty;
    }

    /// <summary>SOF variants excluding DHT (C4), JPG (C8), DAC (CC).</summary>
    private static bool IsStartOfFrameMarker(byte marker) =>
        marker is >= 0xC0 and <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
}
