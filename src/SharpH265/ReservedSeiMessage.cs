/*
 * Reads a reserved SEI payload as payloadSize raw bytes without interpreting them, keeping each
 * byte in order in reserved_sei_message_payload_byte.
 */
using SharpH26X;
using System;

namespace SharpH265
{
    public class ReservedSeiMessage : IItuSerializable
    {

        private uint payloadSize;

        private byte[] reserved_sei_message_payload_byte;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public ReservedSeiMessage(uint payloadSize)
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

            // The array size comes from the payloadSize passed to the constructor. A payloadSize
            // of 0 gives an empty array and reads nothing.
            reserved_sei_message_payload_byte = new byte[payloadSize];
            for (i = 0; i < payloadSize; i++)
            {
                size += stream.ReadBits(size, 8, ref reserved_sei_message_payload_byte[i], "reserved_sei_message_payload_byte");
            }

            return size;
        }
    }
}
