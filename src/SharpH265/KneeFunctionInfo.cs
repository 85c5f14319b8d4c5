/*
 * Parses a knee function payload. It starts with a Golomb id and a cancel flag. Unless cancelled,
 * a persistence flag, four 32-bit range and luminance values, and a Golomb count of knee points
 * minus one follow. Then come that many plus one pairs of 10-bit input and output points. The
 * count is checked against the payload size before the two point arrays are sized from it.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class KneeFunctionInfo : IItuSerializable
    {
        private uint payloadSize;
        private ulong knee_function_id;
        private byte knee_function_cancel_flag;
        private byte knee_function_persistence_flag;
        private uint input_d_range;
        private uint input_disp_luminance;
        private uint output_d_range;
        private uint output_disp_luminance;
        private ulong num_knee_points_minus1;
        private uint[] input_knee_point;
        private uint[] output_knee_point;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public KneeFunctionInfo(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
            uint i;
            
            bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref knee_function_id, "knee_function_id");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref knee_function_cancel_flag, "knee_function_cancel_flag");
            if (knee_function_cancel_flag == 0)
            {
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref knee_function_persistence_flag, "knee_function_persistence_flag");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref input_d_range, "input_d_range");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref input_disp_luminance, "input_disp_luminance");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref output_d_range, "output_d_range");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 32, ref output_disp_luminance, "output_disp_luminance");
                bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref num_knee_points_minus1, "num_knee_points_minus1");
                // A value of 2 gives three pairs, 60 bits. With payloadSize 10 the check allows up
                // to 79, that is 80 points.
                CheckCount(num_knee_points_minus1, "num_knee_points_minus1");
                input_knee_point = new uint[num_knee_points_minus1 + 1];
                output_knee_point = new uint[num_knee_points_minus1 + 1];
                // The inclusive bound matches the minus-one count, and input and output points
                // alternate per index.
                for (i = 0; i <= num_knee_points_minus1; i++)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 10, ref input_knee_point[i], "input_knee_point");
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 10, ref output_knee_point[i], "output_knee_point");
                }
            }
            return bitsRead;
        }

        /// <summary>
        /// Throws once count reaches payloadSize * 8, and the ulong cast stops the product from
        /// wrapping. PayloadSize 0 rejects even a count of 0, so a zero-size payload that is not
        /// cancelled always throws here.
        /// </summary>
        private void CheckCount(ulong count, string name)
        {
            if (count >= (ulong)payloadSize * 8)
                throw new InvalidOperationException($"{name} exceeds the payload size");
        }
    }
}
