// Stand-in for SharpMP4's H264Track: NAL units (no start codes) in, one sample per picture out (its slices
// length-prefixed, handed out when the next picture begins), sync for IDR pictures; SPS and PPS are kept for
// the avc1/avcC sample entry, whose picture size is read from the SPS.
using SharpH26X;
using SharpISOBMFF;

namespace SharpMP4.Tracks;

public class H264Track : TrackBase
{
    private byte[] _sps;
    private byte[] _pps;

    public H264Track(uint timescale, int sampleDuration)
    {
        Timescale = timescale;
        DefaultSampleDuration = sampleDuration;
    }

    public override string HandlerName => "VideoHandler";
    public override string HandlerType => "vide";

    public override void ProcessSample(byte[] sample, out byte[] output, out bool isRandomAccessPoint)
    {
        int nalType = sample[0] & 0x1F;
        output = null;
        isRandomAccessPoint = false;
        if (nalType == 7)
            _sps = sample;
        else if (nalType == 8)
            _pps = sample;
        else if (nalType is >= 1 and <= 5)
            // A slice whose first_mb_in_slice, ue(v), is 0 (a single 1 bit) begins a picture.
            AddSlice(sample, nalType is 1 or 2 or 5 && (sample[1] & 0x80) != 0, nalType == 5, out output, out isRandomAccessPoint);
    }

    public override void FillTkhdBox(TrackHeaderBox tkhd)
    {
        var (width, height) = ReadPictureSize();
        tkhd.Width = (uint)width << 16;
        tkhd.Height = (uint)height << 16;
    }

    public override Box CreateSampleEntryBox()
    {
        if (_sps == null || _pps == null)
            throw new InvalidOperationException("The H.264 track has no SPS and PPS for its sample entry");

        var (width, height) = ReadPictureSize();
        byte[] avcC = [1, _sps[1], _sps[2], _sps[3], 0xFF, 0xE1, (byte)(_sps.Length >> 8), (byte)_sps.Length, .. _sps,
            1, (byte)(_pps.Length >> 8), (byte)_pps.Length, .. _pps];
        var entry = new VisualSampleEntry(IsoStream.FromFourCC("avc1")) { Width = (ushort)width, Height = (ushort)height };
        entry.Children.Add(new DataBox(IsoStream.FromFourCC("avcC")) { Data = avcC });
        return entry;
    }

    // seq_parameter_set_data() up to frame_cropping (H.264 7.3.2.1.1) and the size it gives (7-13 to 7-22).
    private (int Width, int Height) ReadPictureSize()
    {
        var stream = new ItuStream(new MemoryStream(_sps, 1, _sps.Length - 1));
        byte profileIdc = 0, flag = 0;
        ulong value = 0, chromaFormatIdc = 1, widthInMbs = 0, heightInMapUnits = 0;
        long signedValue = 0;
        ulong left = 0, right = 0, top = 0, bottom = 0;

        stream.ReadUnsignedInt(0, 8, ref profileIdc, "profile_idc");
        stream.ReadUnsignedInt(0, 16, ref value, "constraint_flags and level_idc");
        stream.ReadUnsignedIntGolomb(0, ref value, "seq_parameter_set_id");
        if (profileIdc is 100 or 110 or 122 or 244 or 44 or 83 or 86 or 118 or 128 or 138 or 139 or 134 or 135)
        {
            stream.ReadUnsignedIntGolomb(0, ref chromaFormatIdc, "chroma_format_idc");
            if (chromaFormatIdc == 3)
                stream.ReadUnsignedInt(0, 1, ref flag, "separate_colour_plane_flag");
            stream.ReadUnsignedIntGolomb(0, ref value, "bit_depth_luma_minus8");
            stream.ReadUnsignedIntGolomb(0, ref value, "bit_depth_chroma_minus8");
            stream.ReadUnsignedInt(0, 1, ref flag, "qpprime_y_zero_transform_bypass_flag");
            stream.ReadUnsignedInt(0, 1, ref flag, "seq_scaling_matrix_present_flag");
            for (int i = 0; flag != 0 && i < (chromaFormatIdc != 3 ? 8 : 12); i++)
            {
                byte listPresent = 0;
                stream.ReadUnsignedInt(0, 1, ref listPresent, "seq_scaling_list_present_flag");
                for (long j = 0, lastScale = 8, nextScale = 8; listPresent != 0 && j < (i < 6 ? 16 : 64) && nextScale != 0; j++)
                {
                    stream.ReadSignedIntGolomb(0, ref signedValue, "delta_scale");
                    nextScale = (lastScale + signedValue + 256) % 256;
                    lastScale = nextScale == 0 ? lastScale : nextScale;
                }
            }
        }

        stream.ReadUnsignedIntGolomb(0, ref value, "log2_max_frame_num_minus4");
        ulong pocType = 0;
        stream.ReadUnsignedIntGolomb(0, ref pocType, "pic_order_cnt_type");
        if (pocType == 0)
        {
            stream.ReadUnsignedIntGolomb(0, ref value, "log2_max_pic_order_cnt_lsb_minus4");
        }
        else if (pocType == 1)
        {
            stream.ReadUnsignedInt(0, 1, ref flag, "delta_pic_order_always_zero_flag");
            stream.ReadSignedIntGolomb(0, ref signedValue, "offset_for_non_ref_pic");
            stream.ReadSignedIntGolomb(0, ref signedValue, "offset_for_top_to_bottom_field");
            stream.ReadUnsignedIntGolomb(0, ref value, "num_ref_frames_in_pic_order_cnt_cycle");
            for (ulong i = value; i > 0; i--)
                stream.ReadSignedIntGolomb(0, ref signedValue, "offset_for_ref_frame");
        }

        stream.ReadUnsignedIntGolomb(0, ref value, "max_num_ref_frames");
        stream.ReadUnsignedInt(0, 1, ref flag, "gaps_in_frame_num_value_allowed_flag");
        stream.ReadUnsignedIntGolomb(0, ref widthInMbs, "pic_width_in_mbs_minus1");
        stream.ReadUnsignedIntGolomb(0, ref heightInMapUnits, "pic_height_in_map_units_minus1");
        byte frameMbsOnly = 0;
        stream.ReadUnsignedInt(0, 1, ref frameMbsOnly, "frame_mbs_only_flag");
        if (frameMbsOnly == 0)
            stream.ReadUnsignedInt(0, 1, ref flag, "mb_adaptive_frame_field_flag");
        stream.ReadUnsignedInt(0, 1, ref flag, "direct_8x8_inference_flag");
        stream.ReadUnsignedInt(0, 1, ref flag, "frame_cropping_flag");
        if (flag != 0)
        {
            stream.ReadUnsignedIntGolomb(0, ref left, "frame_crop_left_offset");
            stream.ReadUnsignedIntGolomb(0, ref right, "frame_crop_right_offset");
            stream.ReadUnsignedIntGolomb(0, ref top, "frame_crop_top_offset");
            stream.ReadUnsignedIntGolomb(0, ref bottom, "frame_crop_bottom_offset");
        }

        ulong cropUnitX = chromaFormatIdc is 1 or 2 ? 2UL : 1UL;
        ulong cropUnitY = (chromaFormatIdc == 1 ? 2UL : 1UL) * (2UL - frameMbsOnly);
        return ((int)((widthInMbs + 1) * 16 - cropUnitX * (left + right)),
            (int)((2UL - frameMbsOnly) * (heightInMapUnits + 1) * 16 - cropUnitY * (top + bottom)));
    }
}
