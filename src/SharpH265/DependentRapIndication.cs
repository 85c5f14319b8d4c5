/*
 * Checks the context type and reads nothing from the stream, returning 0 bits read.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class DependentRapIndication : IItuSerializable
    {
        private uint payloadSize;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public DependentRapIndication(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            // Nothing is consumed, so the result is 0 whatever the stream holds.
            return 0;
        }
    }
}
