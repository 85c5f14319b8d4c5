/*
 * Parses an MCTS extraction information nesting SEI payload from an ItuStream. It reads a flag
 * saying whether all MCTS are covered, and otherwise a count and a list of MCTS indices. It then
 * reads a count of nested messages, zero bits up to the next byte boundary, and each nested
 * message as a SeiMessage with the same context. Read returns the sum of the sizes reported by
 * every stream call, in read order.
 */
using SharpH26X;
using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;

namespace SharpH265
{
    public class MctsExtractionInfoNesting : IItuSerializable
    {
        private uint payloadSize;
        private byte all_mcts_flag;
        private ulong num_associated_mcts_minus1;
        private ulong[] idx_of_associated_mcts;

        private ulong num_sei_messages_in_mcts_extraction_nesting_minus1;
        private SeiMessage[] sei_message;

        /// <summary>
        /// Alignment bits read before the nested messages, keyed from 0 upward. One bit is read per
        /// loop pass until the stream is byte aligned, so this holds 0 to 7 entries.
        /// </summary>
        private Dictionary<int, byte> mcts_nesting_zero_bit = new Dictionary<int, byte>();

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public MctsExtractionInfoNesting(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        /// <summary>
        /// Throws InvalidDataException naming the field and payloadSize when value is at or above
        /// bound, so a value equal to bound already fails.
        /// </summary>
        private void CheckBelow(ulong value, ulong bound, string name)
        {
            if (value >= bound)
            {
                throw new InvalidDataException($"{name} value {value} does not fit in a payload of {payloadSize} bytes");
            }
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (!(context is H265Context))
            {
                throw new ArgumentException("Context should be of type H265Context");
            }

            ulong size = 0;

            uint i = 0;
            var zeroIdx = -1;

            size += stream.ReadUnsignedInt(size, 1, ref all_mcts_flag, "all_mcts_flag");
            if (all_mcts_flag == 0)
            {
                size += stream.ReadUnsignedIntGolomb(size, ref num_associated_mcts_minus1, "num_associated_mcts_minus1");
                // Each ue(v) entry takes at least one bit, so a payload of payloadSize bytes
                // cannot hold more than payloadSize * 8 entries. With payloadSize 4, values up to
                // 31 pass and 32 throws, and this happens before the array of value + 1 entries is
                // allocated.
                CheckBelow(num_associated_mcts_minus1, (ulong)payloadSize * 8, "num_associated_mcts_minus1");

                // Allocated only when all_mcts_flag is 0; when the flag is 1 this read leaves the
                // field unassigned.
                idx_of_associated_mcts = new ulong[num_associated_mcts_minus1 + 1];
                for (i = 0; i <= num_associated_mcts_minus1; i++)
                {
                    size += stream.ReadUnsignedIntGolomb(size, ref idx_of_associated_mcts[i], "idx_of_associated_mcts");
                }
            }

            size += stream.ReadUnsignedIntGolomb(size, ref num_sei_messages_in_mcts_extraction_nesting_minus1, "num_sei_messages_in_mcts_extraction_nesting_minus1");
            CheckBelow(num_sei_messages_in_mcts_extraction_nesting_minus1, (ulong)payloadSize * 8, "num_sei_messages_in_mcts_extraction_nesting_minus1");

            // The nested messages start on a byte boundary. zeroIdx starts at -1 and is bumped
            // before each read, so the first bit is stored under key 0.
            while (!stream.ByteAligned())
            {
                zeroIdx++;
                size += stream.ReadUnsignedInt(size, 1, zeroIdx, mcts_nesting_zero_bit, "mcts_nesting_zero_bit");
            }

            sei_message = new SeiMessage[num_sei_messages_in_mcts_extraction_nesting_minus1 + 1];
            for (i = 0; i <= num_sei_messages_in_mcts_extraction_nesting_minus1; i++)
            {
                sei_message[i] = new SeiMessage();
                size += stream.ReadClass<SeiMessage>(size, context, sei_message[i], "sei_message");
            }

            return size;
        }
    }
}
