/*
 * Reads one 8-bit preferred_transfer_characteristics value and returns the bit count reported by
 * that single read.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class AlternativeTransferCharacteristics : IItuSerializable
    {
        private uint payloadSize;
        private uint preferred_transfer_characteristics;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }
        
        public AlternativeTransferCharacteristics(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            // A null context also fails this pattern test, so it throws ArgumentException as well.
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
    
            bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref preferred_transfer_characteristics, "preferred_transfer_characteristics");
            return bitsRead;
        }
    }
}
