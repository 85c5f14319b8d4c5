/*
 * Reads a cancel flag and, only when it is 0, a persistence flag, so the payload is one or two
 * bits.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class CubemapProjection : IItuSerializable
    {
        private uint payloadSize;
        private byte cmp_cancel_flag;
        private byte cmp_persistence_flag;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public CubemapProjection(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;

            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref cmp_cancel_flag, "cmp_cancel_flag");
            // When the cancel flag is non-zero the persistence field is skipped and keeps its
            // earlier value, 0 on a fresh instance.
            if (cmp_cancel_flag == 0)
            {
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref cmp_persistence_flag, "cmp_persistence_flag");
            }
            return bitsRead;
        }
    }
}
