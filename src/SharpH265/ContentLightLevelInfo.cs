/*
 * Reads two fixed 16-bit fields, max_content_light_level then max_pic_average_light_level, with no
 * conditions, and returns the summed bit count of both reads.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class ContentLightLevelInfo : IItuSerializable
    {
        private uint payloadSize;
        private uint max_content_light_level;
        private uint max_pic_average_light_level;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public ContentLightLevelInfo(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;

            // Order matters, because the second read starts at the offset bitsRead reached after
            // the first.
            bitsRead += stream.ReadUnsignedInt(bitsRead, 16, ref max_content_light_level, "max_content_light_level");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 16, ref max_pic_average_light_level, "max_pic_average_light_level");
            return bitsRead;
        }
    }
}
