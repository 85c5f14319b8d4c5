/*
 * Reads a Golomb-coded next_segment_address and, only when it is non-zero, one more bit for
 * independent_slice_segment_flag.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class CodedRegionCompletion : IItuSerializable
    {
        private uint payloadSize;
        private ulong next_segment_address;
        private byte independent_slice_segment_flag;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public CodedRegionCompletion(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
    
            bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref next_segment_address, "next_segment_address");
            // An address of 0 leaves the flag unread, so it keeps its prior value, which is 0 on a
            // fresh instance.
            if (next_segment_address > 0)
            {
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref independent_slice_segment_flag, "independent_slice_segment_flag");
            }

            return bitsRead;
        }
    }
}
