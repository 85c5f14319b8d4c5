/*
 * Parses an omnidirectional viewport SEI payload. It reads a 10-bit id and a cancel flag. When the
 * flag is 0 it also reads a persistence flag, a 4-bit count and, for each viewport, three signed
 * 32-bit centre values followed by unsigned 32-bit horizontal and vertical ranges.
 */
using SharpH26X;
using System;

namespace SharpH265
{
    public class OmniViewport : IItuSerializable
    {
        private uint payloadSize;
        private uint omni_viewport_id;
        private byte omni_viewport_cancel_flag;
        private byte omni_viewport_persistence_flag;
        private uint omni_viewport_cnt_minus1;
        private int[] omni_viewport_azimuth_centre;
        private int[] omni_viewport_elevation_centre;
        private int[] omni_viewport_tilt_centre;
        private uint[] omni_viewport_hor_range;
        private uint[] omni_viewport_ver_range;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public OmniViewport(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (!(context is H265Context))
            {
                throw new ArgumentException("Context should be of type H265Context");
            }

            ulong size = 0;
            uint i = 0;

            size += stream.ReadUnsignedInt(size, 10, ref omni_viewport_id, "omni_viewport_id");
            size += stream.ReadUnsignedInt(size, 1, ref omni_viewport_cancel_flag, "omni_viewport_cancel_flag");

            // When the cancel flag is 1 only 11 bits are read, and the five per-viewport arrays
            // are not allocated.
            if (omni_viewport_cancel_flag == 0)
            {
                size += stream.ReadUnsignedInt(size, 1, ref omni_viewport_persistence_flag, "omni_viewport_persistence_flag");
                // Four bits give 0 to 15, so there are 1 to 16 viewports. With
                // omni_viewport_cnt_minus1 equal to 2, the loop reads 3 entries of 160 bits each,
                // 480 bits after the 16 header bits.
                size += stream.ReadUnsignedInt(size, 4, ref omni_viewport_cnt_minus1, "omni_viewport_cnt_minus1");

                omni_viewport_azimuth_centre = new int[omni_viewport_cnt_minus1 + 1];
                omni_viewport_elevation_centre = new int[omni_viewport_cnt_minus1 + 1];
                omni_viewport_tilt_centre = new int[omni_viewport_cnt_minus1 + 1];
                omni_viewport_hor_range = new uint[omni_viewport_cnt_minus1 + 1];
                omni_viewport_ver_range = new uint[omni_viewport_cnt_minus1 + 1];

                // All five arrays share index i, so entry i of each array describes the same
                // viewport.
                for (i = 0; i <= omni_viewport_cnt_minus1; i++)
                {
                    // Centres are read as signed values and ranges as unsigned values, all at the
                    // full 32 bits.
                    size += stream.ReadSignedInt(size, 32, ref omni_viewport_azimuth_centre[i], "omni_viewport_azimuth_centre");
                    size += stream.ReadSignedInt(size, 32, ref omni_viewport_elevation_centre[i], "omni_viewport_elevation_centre");
                    size += stream.ReadSignedInt(size, 32, ref omni_viewport_tilt_centre[i], "omni_viewport_tilt_centre");
                    size += stream.ReadUnsignedInt(size, 32, ref omni_viewport_hor_range[i], "omni_viewport_hor_range");
                    size += stream.ReadUnsignedInt(size, 32, ref omni_viewport_ver_range[i], "omni_viewport_ver_range");
                }
            }

            return size;
        }
    }
}
