/*
 * Parses a content colour volume payload. A cancel flag comes first. Unless cancelled, flags and
 * reserved bits fill out the first 8 bits and decide what follows: three signed 32-bit primary
 * pairs and up to three 32-bit luminance values. Each optional part is read only when its present
 * flag is non-zero, in the fixed order primaries, minimum, maximum, average.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class ContentColourVolume : IItuSerializable
    {
        private uint payloadSize;
        private byte ccv_cancel_flag;
        private byte ccv_persistence_flag;
        private byte ccv_primaries_present_flag;
        private byte ccv_min_luminance_value_present_flag;
        private byte ccv_max_luminance_value_present_flag;
        private byte ccv_avg_luminance_value_present_flag;
        private uint ccv_reserved_zero_2bits;
        private int[] ccv_primaries_x;
        private int[] ccv_primaries_y;
        private uint ccv_min_luminance_value;
        private uint ccv_max_luminance_value;
        private uint ccv_avg_luminance_value;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public ContentColourVolume(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
            uint i;

            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref ccv_cancel_flag, "ccv_cancel_flag");
            // A non-zero cancel flag makes the whole message one bit, and every other field keeps
            // its earlier value.
            if (ccv_cancel_flag == 0)
            {
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref ccv_persistence_flag, "ccv_persistence_flag");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref ccv_primaries_present_flag, "ccv_primaries_present_flag");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref ccv_min_luminance_value_present_flag, "ccv_min_luminance_value_present_flag");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref ccv_max_luminance_value_present_flag, "ccv_max_luminance_value_present_flag");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref ccv_avg_luminance_value_present_flag, "ccv_avg_luminance_value_present_flag");
                // Together with the six preceding flags these two bits complete the first 8 bits.
                // Their value is stored but not checked.
                bitsRead += stream.ReadUnsignedInt(bitsRead, 2, ref ccv_reserved_zero_2bits, "ccv_reserved_zero_2bits");
                if (ccv_primaries_present_flag != 0)
                {
                    // Primary arrays are allocated only when present, so without the flag they
                    // stay as before this call, null on a fresh instance.
                    ccv_primaries_x = new int[3];
                    ccv_primaries_y = new int[3];
                    for (i = 0; i < 3; i++)
                    {
                        // X and y alternate per primary as signed 32-bit values: x0 y0 x1 y1 x2
                        // y2. With every part present the fields add up to 8 + 192 + 96 = 296
                        // bits.
                        bitsRead += stream.ReadSignedInt(bitsRead, 32, ref ccv_primaries_x[i], "ccv_primaries_x");
                        bitsRead += stream.ReadSignedInt(bitsRead, 32, ref ccv_primaries_y[i], "ccv_primaries_y");
                    }
                }
                // The three luminance values are independent. Any subset may be present, and each
                // is read as a full 32 bits.
                if (ccv_min_luminance_value_present_flag != 0)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref ccv_min_luminance_value, "ccv_min_luminance_value");
                }
                if (ccv_max_luminance_value_present_flag != 0)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref ccv_max_luminance_value, "ccv_max_luminance_value");
                }
                if (ccv_avg_luminance_value_present_flag != 0)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref ccv_avg_luminance_value, "ccv_avg_luminance_value");
                }
            }
            return bitsRead;
        }
    }
}
