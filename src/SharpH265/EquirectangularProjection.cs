/*
 * Parses an equirectangular projection payload. A cancel flag comes first. Unless cancelled, a
 * persistence flag, a guard band flag and two reserved bits follow. When the guard band flag
 * equals 1, a 3-bit type and 8-bit left and right widths come next. This gives sizes of 1, 5 or 24
 * bits.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class EquirectangularProjection : IItuSerializable
    {
        private uint payloadSize;
        private byte erp_cancel_flag;
        private byte erp_persistence_flag;
        private byte erp_guard_band_flag;
        private uint erp_reserved_zero_2bits;
        private uint erp_guard_band_type;
        private uint erp_left_guard_band_width;
        private uint erp_right_guard_band_width;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public EquirectangularProjection(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;

            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref erp_cancel_flag, "erp_cancel_flag");
            if (erp_cancel_flag == 0)
            {
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref erp_persistence_flag, "erp_persistence_flag");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref erp_guard_band_flag, "erp_guard_band_flag");
                // Reserved bits are stored but not checked. They only advance the position so the
                // guard band fields line up.
                bitsRead += stream.ReadUnsignedInt(bitsRead, 2, ref erp_reserved_zero_2bits, "erp_reserved_zero_2bits");
                // When the flag is 0 the type and both widths are skipped and keep their earlier
                // values.
                if (erp_guard_band_flag == 1)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 3, ref erp_guard_band_type, "erp_guard_band_type");
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref erp_left_guard_band_width, "erp_left_guard_band_width");
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref erp_right_guard_band_width, "erp_right_guard_band_width");
                }
            }
            return bitsRead;
        }
    }
}
