/*
 * Parses a regional nesting SEI payload. It reads a 16-bit id and a list of rectangles, each with
 * an 8-bit id and four 16-bit offsets. It then reads one or more nested SEI messages, each
 * preceded by the indices of the rectangles it applies to. Nested messages are read through
 * ReadClass<SeiMessage> with the same context, and each one's size is added to the running total
 * that Read returns.
 */
using SharpH26X;
using System;

namespace SharpH265
{
    public class RegionalNesting : IItuSerializable
    {
        private uint payloadSize;
        private uint regional_nesting_id;
        private uint regional_nesting_num_rect_regions;
        private uint[] regional_nesting_rect_region_id;
        private uint[] regional_nesting_rect_left_offset;
        private uint[] regional_nesting_rect_right_offset;
        private uint[] regional_nesting_rect_top_offset;
        private uint[] regional_nesting_rect_bottom_offset;

        private uint num_sei_messages_in_regional_nesting_minus1;
        private uint[] num_regions_for_sei_message;
        private uint[][] regional_nesting_sei_region_idx;
        private SeiMessage[] sei_message;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public RegionalNesting(uint payloadSize)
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
            uint j = 0;

            size += stream.ReadUnsignedInt(size, 16, ref regional_nesting_id, "regional_nesting_id");
            // This 8-bit count is not stored minus 1, so it ranges from 0 to 255. A count of 0
            // leaves the five rectangle arrays empty, and the loop below reads nothing. Each
            // rectangle takes 72 bits.
            size += stream.ReadUnsignedInt(size, 8, ref regional_nesting_num_rect_regions, "regional_nesting_num_rect_regions");

            regional_nesting_rect_region_id = new uint[regional_nesting_num_rect_regions];
            regional_nesting_rect_left_offset = new uint[regional_nesting_num_rect_regions];
            regional_nesting_rect_right_offset = new uint[regional_nesting_num_rect_regions];
            regional_nesting_rect_top_offset = new uint[regional_nesting_num_rect_regions];
            regional_nesting_rect_bottom_offset = new uint[regional_nesting_num_rect_regions];

            // The five rectangle arrays share index i, so slot i of each array describes the same
            // rectangle.
            for (i = 0; i < regional_nesting_num_rect_regions; i++)
            {
                size += stream.ReadUnsignedInt(size, 8, ref regional_nesting_rect_region_id[i], "regional_nesting_rect_region_id");
                size += stream.ReadUnsignedInt(size, 16, ref regional_nesting_rect_left_offset[i], "regional_nesting_rect_left_offset");
                size += stream.ReadUnsignedInt(size, 16, ref regional_nesting_rect_right_offset[i], "regional_nesting_rect_right_offset");
                size += stream.ReadUnsignedInt(size, 16, ref regional_nesting_rect_top_offset[i], "regional_nesting_rect_top_offset");
                size += stream.ReadUnsignedInt(size, 16, ref regional_nesting_rect_bottom_offset[i], "regional_nesting_rect_bottom_offset");
            }

            // Unlike the rectangle count, this count is stored minus 1. Its 8 bits give 1 to 256
            // nested messages, which is why the loop below uses <=.
            size += stream.ReadUnsignedInt(size, 8, ref num_sei_messages_in_regional_nesting_minus1, "num_sei_messages_in_regional_nesting_minus1");

            num_regions_for_sei_message = new uint[num_sei_messages_in_regional_nesting_minus1 + 1];
            // Jagged, indexed [message][region]; each row is sized from that message's own region
            // count.
            regional_nesting_sei_region_idx = new uint[num_sei_messages_in_regional_nesting_minus1 + 1][];
            sei_message = new SeiMessage[num_sei_messages_in_regional_nesting_minus1 + 1];

            for (i = 0; i <= num_sei_messages_in_regional_nesting_minus1; i++)
            {
                // Each message has its own region count, read before its indices. A count of 0
                // gives an empty index array, and the message follows at once.
                size += stream.ReadUnsignedInt(size, 8, ref num_regions_for_sei_message[i], "num_regions_for_sei_message");

                regional_nesting_sei_region_idx[i] = new uint[num_regions_for_sei_message[i]];
                for (j = 0; j < num_regions_for_sei_message[i]; j++)
                {
                    size += stream.ReadUnsignedInt(size, 8, ref regional_nesting_sei_region_idx[i][j], "regional_nesting_sei_region_idx");
                }

                // A new SeiMessage is created for each slot and filled by ReadClass. Its region
                // indices are read first because they come before it in the stream.
                sei_message[i] = new SeiMessage();
                size += stream.ReadClass<SeiMessage>(size, context, sei_message[i], "sei_message");
            }

            return size;
        }
    }
}
