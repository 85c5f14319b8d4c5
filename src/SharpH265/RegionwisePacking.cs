/*
 * Parses a region-wise packing SEI payload. After a cancel flag, and only when that flag is 0, it
 * reads persistence and matching flags, 5 reserved bits, an 8-bit region count, and the projected
 * and packed picture sizes. For each packed region it reads a transform type, the region's
 * rectangle in the projected picture (32-bit fields) and in the packed picture (16-bit fields),
 * and optional guard band data. Every per-region array is allocated up front with
 * num_packed_regions slots, and guard band fields are filled only for regions whose guard band
 * flag is set.
 */
using SharpH26X;
using System;

namespace SharpH265
{
    public class RegionwisePacking : IItuSerializable
    {
        private uint payloadSize;

        private byte rwp_cancel_flag;
        private byte rwp_persistence_flag;
        private byte constituent_picture_matching_flag;
        private uint rwp_reserved_zero_5bits;
        private uint num_packed_regions;
        private uint proj_picture_width;
        private uint proj_picture_height;
        private uint packed_picture_width;
        private uint packed_picture_height;

        private uint[] rwp_reserved_zero_4bits;
        private uint[] rwp_transform_type;
        private byte[] rwp_guard_band_flag;
        private uint[] proj_region_width;
        private uint[] proj_region_height;
        private uint[] proj_region_top;
        private uint[] proj_region_left;
        private uint[] packed_region_width;
        private uint[] packed_region_height;
        private uint[] packed_region_top;
        private uint[] packed_region_left;
        /// <summary>
        /// For any region whose rwp_guard_band_flag is 0, the guard band arrays keep their default
        /// value of 0 at that index.
        /// </summary>
        private uint[] rwp_left_guard_band_width;
        private uint[] rwp_right_guard_band_width;
        private uint[] rwp_top_guard_band_height;
        private uint[] rwp_bottom_guard_band_height;
        private byte[] rwp_guard_band_not_used_for_pred_flag;
        /// <summary>
        /// Holds one row of four 3-bit types for each region that has a guard band; rows for other
        /// regions stay null.
        /// </summary>
        private uint[][] rwp_guard_band_type;
        private uint[] rwp_guard_band_reserved_zero_3bits;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public RegionwisePacking(uint payloadSize)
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
            uint j = 0;

            // With rwp_cancel_flag equal to 1, this reader consumes one bit and allocates none of
            // the arrays.
            size += stream.ReadUnsignedInt(size, 1, ref rwp_cancel_flag, "rwp_cancel_flag");

            if (rwp_cancel_flag == 0)
            {
                size += stream.ReadUnsignedInt(size, 1, ref rwp_persistence_flag, "rwp_persistence_flag");
                size += stream.ReadUnsignedInt(size, 1, ref constituent_picture_matching_flag, "constituent_picture_matching_flag");
                // Together with the three flags, these five bits complete the first byte of the
                // payload.
                size += stream.ReadUnsignedInt(size, 5, ref rwp_reserved_zero_5bits, "rwp_reserved_zero_5bits");
                // Eight bits give 0 to 255 regions. A count of 0 leaves every region array empty,
                // and the loop below reads nothing.
                size += stream.ReadUnsignedInt(size, 8, ref num_packed_regions, "num_packed_regions");
                // The projected picture size is read at 32 bits, but the packed picture size at 16
                // bits. After the first byte the header is 8 + 64 + 32 = 104 bits.
                size += stream.ReadUnsignedInt(size, 32, ref proj_picture_width, "proj_picture_width");
                size += stream.ReadUnsignedInt(size, 32, ref proj_picture_height, "proj_picture_height");
                size += stream.ReadUnsignedInt(size, 16, ref packed_picture_width, "packed_picture_width");
                size += stream.ReadUnsignedInt(size, 16, ref packed_picture_height, "packed_picture_height");

                rwp_reserved_zero_4bits = new uint[num_packed_regions];
                rwp_transform_type = new uint[num_packed_regions];
                rwp_guard_band_flag = new byte[num_packed_regions];
                proj_region_width = new uint[num_packed_regions];
                proj_region_height = new uint[num_packed_regions];
                proj_region_top = new uint[num_packed_regions];
                proj_region_left = new uint[num_packed_regions];
                packed_region_width = new uint[num_packed_regions];
                packed_region_height = new uint[num_packed_regions];
                packed_region_top = new uint[num_packed_regions];
                packed_region_left = new uint[num_packed_regions];
                rwp_left_guard_band_width = new uint[num_packed_regions];
                rwp_right_guard_band_width = new uint[num_packed_regions];
                rwp_top_guard_band_height = new uint[num_packed_regions];
                rwp_bottom_guard_band_height = new uint[num_packed_regions];
                rwp_guard_band_not_used_for_pred_flag = new byte[num_packed_regions];
                rwp_guard_band_type = new uint[num_packed_regions][];
                rwp_guard_band_reserved_zero_3bits = new uint[num_packed_regions];

                // Every per-region array shares index i, so slot i of each array describes the
                // same packed region.
                for (i = 0; i < num_packed_regions; i++)
                {
                    // The first 8 bits of a region hold the reserved bits, the transform type and
                    // the guard band flag. Four 32-bit projected fields and four 16-bit packed
                    // fields follow, 200 bits in all without a guard band.
                    size += stream.ReadUnsignedInt(size, 4, ref rwp_reserved_zero_4bits[i], "rwp_reserved_zero_4bits");
                    size += stream.ReadUnsignedInt(size, 3, ref rwp_transform_type[i], "rwp_transform_type");
                    size += stream.ReadUnsignedInt(size, 1, ref rwp_guard_band_flag[i], "rwp_guard_band_flag");
                    size += stream.ReadUnsignedInt(size, 32, ref proj_region_width[i], "proj_region_width");
                    size += stream.ReadUnsignedInt(size, 32, ref proj_region_height[i], "proj_region_height");
                    size += stream.ReadUnsignedInt(size, 32, ref proj_region_top[i], "proj_region_top");
                    size += stream.ReadUnsignedInt(size, 32, ref proj_region_left[i], "proj_region_left");
                    size += stream.ReadUnsignedInt(size, 16, ref packed_region_width[i], "packed_region_width");
                    size += stream.ReadUnsignedInt(size, 16, ref packed_region_height[i], "packed_region_height");
                    size += stream.ReadUnsignedInt(size, 16, ref packed_region_top[i], "packed_region_top");
                    size += stream.ReadUnsignedInt(size, 16, ref packed_region_left[i], "packed_region_left");

                    // With the flag set, 48 more bits follow: four 8-bit band sizes, one flag,
                    // four 3-bit types and 3 reserved bits. That makes 248 bits for the region.
                    if (rwp_guard_band_flag[i] != 0)
                    {
                        size += stream.ReadUnsignedInt(size, 8, ref rwp_left_guard_band_width[i], "rwp_left_guard_band_width");
                        size += stream.ReadUnsignedInt(size, 8, ref rwp_right_guard_band_width[i], "rwp_right_guard_band_width");
                        size += stream.ReadUnsignedInt(size, 8, ref rwp_top_guard_band_height[i], "rwp_top_guard_band_height");
                        size += stream.ReadUnsignedInt(size, 8, ref rwp_bottom_guard_band_height[i], "rwp_bottom_guard_band_height");
                        size += stream.ReadUnsignedInt(size, 1, ref rwp_guard_band_not_used_for_pred_flag[i], "rwp_guard_band_not_used_for_pred_flag");

                        rwp_guard_band_type[i] = new uint[4];

                        // The four types are read in stream order into slots 0 to 3.
                        for (j = 0; j < 4; j++)
                        {
                            size += stream.ReadUnsignedInt(size, 3, ref rwp_guard_band_type[i][j], "rwp_guard_band_type");
                        }

                        size += stream.ReadUnsignedInt(size, 3, ref rwp_guard_band_reserved_zero_3bits[i], "rwp_guard_band_reserved_zero_3bits");
                    }
                }
            }

            return size;
        }
    }
}
