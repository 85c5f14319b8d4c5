/*
 * Parses a fixed 192-bit layout with no conditions. Three primaries come as 16-bit x and y pairs,
 * then a 16-bit white point pair, then 32-bit maximum and minimum mastering luminance.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class MasteringDisplayColourVolume : IItuSerializable
    {
        private uint payloadSize;
        private uint[] display_primaries_x;
        private uint[] display_primaries_y;
        private uint white_point_x;
        private uint white_point_y;
        private uint max_display_mastering_luminance;
        private uint min_display_mastering_luminance;
        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public MasteringDisplayColourVolume(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
            uint i;
            
            // New arrays are created on every call, so a second Read replaces the earlier
            // primaries rather than writing into them.
            display_primaries_x = new uint[3];
            display_primaries_y = new uint[3];
            // X and y interleave per primary, 96 bits in total. Reading all x values first would
            // misassign every field.
            for (i = 0; i < 3; i++)
            {
                bitsRead += stream.ReadUnsignedInt(bitsRead, 16, ref display_primaries_x[i], "display_primaries_x");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 16, ref display_primaries_y[i], "display_primaries_y");
            }

            bitsRead += stream.ReadUnsignedInt(bitsRead, 16, ref white_point_x, "white_point_x");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 16, ref white_point_y, "white_point_y");
            // Maximum is read before minimum, and these two 32-bit fields bring the total to 96 +
            // 32 + 64 = 192 bits.
            bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref max_display_mastering_luminance, "max_display_mastering_luminance");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref min_display_mastering_luminance, "min_display_mastering_luminance");

            return bitsRead;
        }
    }
}
