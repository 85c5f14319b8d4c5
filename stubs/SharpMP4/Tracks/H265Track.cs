// Stand-in for SharpMP4's H265Track: NAL units (no start codes) in, one sample per picture out (its slice
// segments length-prefixed, handed out when the next picture begins), sync for IRAP pictures; VPS, SPS and
// PPS are kept for the hvc1/hvcC sample entry, whose profile, level and picture size are read from the SPS
// with SharpH265's ProfileTierLevel.
using SharpH265;
using SharpH26X;
using SharpISOBMFF;

namespace SharpMP4.Tracks;

public class H265Track : TrackBase
{
    private readonly byte[][] _parameterSets = new byte[3][];

    public H265Track(uint timescale, int sampleDuration)
    {
        Timescale = timescale;
        DefaultSampleDuration = sampleDuration;
    }

    public override string HandlerName => "VideoHandler";
    public override string HandlerType => "vide";

    public override void ProcessSample(byte[] sample, out byte[] output, out bool isRandomAccessPoint)
    {
        int nalType = (sample[0] >> 1) & 0x3F;
        output = null;
        isRandomAccessPoint = false;
        if (nalType is >= 32 and <= 34)
            _parameterSets[nalType - 32] = sample;
        else if (nalType < 32)
            // first_slice_segment_in_pic_flag, the first bit after the NAL unit header, begins a picture.
            AddSlice(sample, (sample[2] & 0x80) != 0, nalType is >= 16 and <= 23, out output, out isRandomAccessPoint);
    }

    public override void FillTkhdBox(TrackHeaderBox tkhd)
    {
        var (_, width, height, _) = ReadSps();
        tkhd.Width = (uint)width << 16;
        tkhd.Height = (uint)height << 16;
    }

    public override Box CreateSampleEntryBox()
    {
        if (_parameterSets.Any(set => set == null))
            throw new InvalidOperationException("The H.265 track has no VPS, SPS and PPS for its sample entry");

        var (ptl, width, height, chromaFormatIdc) = ReadSps();
        var hvcC = new List<byte> { 1, (byte)ptl.GeneralProfileIdc };
        for (int i = 0; i < 32; i += 8)
            hvcC.Add((byte)Enumerable.Range(i, 8).Aggregate(0, (bits, flag) => bits << 1 | ptl.GeneralProfileCompatibilityFlag[flag]));
        hvcC.Add((byte)(ptl.GeneralProgressiveSourceFlag << 7 | ptl.GeneralInterlacedSourceFlag << 6
            | ptl.GeneralNonPackedConstraintFlag << 5 | ptl.GeneralFrameOnlyConstraintFlag << 4));
        hvcC.AddRange([0, 0, 0, 0, 0, (byte)ptl.GeneralLevelIdc, 0xF0, 0x00, 0xFC, (byte)(0xFC | chromaFormatIdc), 0xF8, 0xF8, 0, 0, 0x0F, 3]);
        foreach (var set in _parameterSets)
        {
            hvcC.AddRange([(byte)(0x80 | (set[0] >> 1) & 0x3F), 0, 1, (byte)(set.Length >> 8), (byte)set.Length]);
            hvcC.AddRange(set);
        }

        var entry = new VisualSampleEntry(IsoStream.FromFourCC("hvc1")) { Width = (ushort)width, Height = (ushort)height };
        entry.Children.Add(new DataBox(IsoStream.FromFourCC("hvcC")) { Data = [.. hvcC] });
        return entry;
    }

    // seq_parameter_set_rbsp() up to the conformance window (H.265 7.3.2.2.1) and the size it gives.
    private (ProfileTierLevel Ptl, int Width, int Height, ulong ChromaFormatIdc) ReadSps()
    {
        var sps = _parameterSets[1];
        var stream = new ItuStream(new MemoryStream(sps, 2, sps.Length - 2));
        uint maxSubLayersMinus1 = 0;
        ulong value = 0, chromaFormatIdc = 0, width = 0, height = 0;
        ulong left = 0, right = 0, top = 0, bottom = 0;
        byte flag = 0;

        stream.ReadUnsignedInt(0, 4, ref value, "sps_video_parameter_set_id");
        stream.ReadUnsignedInt(0, 3, ref maxSubLayersMinus1, "sps_max_sub_layers_minus1");
        stream.ReadUnsignedInt(0, 1, ref flag, "sps_temporal_id_nesting_flag");
        var ptl = new ProfileTierLevel(1, maxSubLayersMinus1);
        stream.ReadClass(0, new H265Context(), ptl, "profile_tier_level");
        stream.ReadUnsignedIntGolomb(0, ref value, "sps_seq_parameter_set_id");
        stream.ReadUnsignedIntGolomb(0, ref chromaFormatIdc, "chroma_format_idc");
        if (chromaFormatIdc == 3)
            stream.ReadUnsignedInt(0, 1, ref flag, "separate_colour_plane_flag");
        stream.ReadUnsignedIntGolomb(0, ref width, "pic_width_in_luma_samples");
        stream.ReadUnsignedIntGolomb(0, ref height, "pic_height_in_luma_samples");
        stream.ReadUnsignedInt(0, 1, ref flag, "conformance_window_flag");
        if (flag != 0)
        {
            stream.ReadUnsignedIntGolomb(0, ref left, "conf_win_left_offset");
            stream.ReadUnsignedIntGolomb(0, ref right, "conf_win_right_offset");
            stream.ReadUnsignedIntGolomb(0, ref top, "conf_win_top_offset");
            stream.ReadUnsignedIntGolomb(0, ref bottom, "conf_win_bottom_offset");
        }

        ulong subWidthC = chromaFormatIdc is 1 or 2 ? 2UL : 1UL;
        ulong subHeightC = chromaFormatIdc == 1 ? 2UL : 1UL;
        return (ptl, (int)(width - subWidthC * (left + right)), (int)(height - subHeightC * (top + bottom)), chromaFormatIdc);
    }
}
