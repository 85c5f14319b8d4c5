/*
 * Parses a fixed layout with no conditions: a 32-bit ambient illuminance value, then 16-bit x and
 * y light coordinates. The bit counts returned by the three reads are summed into the result.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class AmbientViewingEnvironment : IItuSerializable
    {
        private uint payloadSize;
        private uint ambient_illuminance;
        private uint ambient_light_x;
        private uint ambient_light_y;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public AmbientViewingEnvironment(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            // The running total is passed as the position argument of each later read, so the
            // three fields must stay in this order.
            ulong bitsRead = 0;

            bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref ambient_illuminance, "ambient_illuminance");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 16, ref ambient_light_x, "ambient_light_x");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 16, ref ambient_light_y, "ambient_light_y");
            
            return bitsRead;
        }
    }
}
