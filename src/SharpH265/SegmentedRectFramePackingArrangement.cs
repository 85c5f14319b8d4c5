/*
 * Reads a cancel flag and, only when it is 0, a 2-bit content interpretation type followed by a
 * persistence flag, so the payload is 1 or 4 bits.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class SegmentedRectFramePackingArrangement : IItuSerializable
    {
        private uint payloadSize;
        private byte segmented_rect_frame_packing_arrangement_cancel_flag;
        private uint segmented_rect_content_interpretation_type;
        private byte segmented_rect_frame_packing_arrangement_persistence_flag;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public SegmentedRectFramePackingArrangement(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
            
            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref segmented_rect_frame_packing_arrangement_cancel_flag, "segmented_rect_frame_packing_arrangement_cancel_flag");
            // A non-zero cancel flag skips both fields, which keep their earlier values, 0 on a
            // fresh instance.
            if (segmented_rect_frame_packing_arrangement_cancel_flag == 0)
            {
                // The type takes 2 bits, values 0 to 3, and must come before the persistence flag.
                bitsRead += stream.ReadUnsignedInt(bitsRead, 2, ref segmented_rect_content_interpretation_type, "segmented_rect_content_interpretation_type");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref segmented_rect_frame_packing_arrangement_persistence_flag, "segmented_rect_frame_packing_arrangement_persistence_flag");
            }

            return bitsRead;
        }
    }
}
