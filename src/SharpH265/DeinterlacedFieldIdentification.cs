/*
 * Reads a single bit, deinterlaced_picture_source_parity_flag, and returns the bit count reported
 * by that read.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class DeinterlacedFieldIdentification : IItuSerializable
    {
        private uint payloadSize;
        private byte deinterlaced_picture_source_parity_flag;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public DeinterlacedFieldIdentification(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
            // There is no branching, so every call that passes the context check reads exactly
            // this one field.
            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref deinterlaced_picture_source_parity_flag, "deinterlaced_picture_source_parity_flag");
            return bitsRead;
        }
    }
}
