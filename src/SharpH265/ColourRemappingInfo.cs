/*
 * Parses a colour remapping payload. It starts with a Golomb id and a cancel flag. Unless
 * cancelled, it goes on to read persistence and optional video signal fields, input and output bit
 * depths, and three pre-lookup tables. An optional 3x3 signed coefficient matrix and three
 * post-lookup tables close it. The bit depths must be read before the tables because they set the
 * width of every table entry. Each uncancelled Read allocates new table and matrix arrays, indexed
 * by colour component 0 to 2.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class ColourRemappingInfo : IItuSerializable
    {
        private uint payloadSize;
        private ulong colour_remap_id;
        private byte colour_remap_cancel_flag;
        private byte colour_remap_persistence_flag;
        private byte colour_remap_video_signal_info_present_flag;
        private byte colour_remap_full_range_flag;
        private uint colour_remap_primaries;
        private uint colour_remap_transfer_function;
        private uint colour_remap_matrix_coefficients;
        private uint colour_remap_input_bit_depth;
        private uint colour_remap_output_bit_depth;
        private uint[] pre_lut_num_val_minus1;
        private ulong[][] pre_lut_coded_value;
        private ulong[][] pre_lut_target_value;
        private byte colour_remap_matrix_present_flag;
        private uint log2_matrix_denom;
        private long[][] colour_remap_coeffs;
        private uint[] post_lut_num_val_minus1;
        private ulong[][] post_lut_coded_value;
        private ulong[][] post_lut_target_value;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public ColourRemappingInfo(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }
        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
            uint i, j;
            
            bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref colour_remap_id, "colour_remap_id");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref colour_remap_cancel_flag, "colour_remap_cancel_flag");
            // A non-zero cancel flag ends parsing after two fields, leaving every table and matrix
            // field as it was before this call.
            if (colour_remap_cancel_flag == 0)
            {
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref colour_remap_persistence_flag, "colour_remap_persistence_flag");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref colour_remap_video_signal_info_present_flag, "colour_remap_video_signal_info_present_flag");
                if (colour_remap_video_signal_info_present_flag != 0)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref colour_remap_full_range_flag, "colour_remap_full_range_flag");
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref colour_remap_primaries, "colour_remap_primaries");
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref colour_remap_transfer_function, "colour_remap_transfer_function");
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref colour_remap_matrix_coefficients, "colour_remap_matrix_coefficients");
                }
                bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref colour_remap_input_bit_depth, "colour_remap_input_bit_depth");
                bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref colour_remap_output_bit_depth, "colour_remap_output_bit_depth");
                
                // Fresh arrays of three, one slot per component. Counts are 8 bits, so a component
                // holds at most 256 pairs.
                pre_lut_num_val_minus1 = new uint[3];
                pre_lut_coded_value = new ulong[3][];
                pre_lut_target_value = new ulong[3][];
                
                for (i = 0; i < 3; i++)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref pre_lut_num_val_minus1[i], "pre_lut_num_val_minus1");
                    // A count of 0 reads no pairs and leaves that component's coded and target
                    // arrays null, so readers must check for null. A count of 3 reads four pairs.
                    if (pre_lut_num_val_minus1[i] > 0)
                    {
                        pre_lut_coded_value[i] = new ulong[pre_lut_num_val_minus1[i] + 1];
                        pre_lut_target_value[i] = new ulong[pre_lut_num_val_minus1[i] + 1];
                        for (j = 0; j <= pre_lut_num_val_minus1[i]; j++)
                        {
                            // Entry width is the bit depth rounded up to a whole byte. Depth 10
                            // gives (17 >> 3) << 3 = 16 bits, depth 8 gives 8, and depth 0 gives
                            // 0. Coded values use the input depth and target values the output
                            // depth.
                            bitsRead += stream.ReadUnsignedIntVariable(bitsRead, (ulong)(((colour_remap_input_bit_depth + 7) >> 3) << 3), ref pre_lut_coded_value[i][j], "pre_lut_coded_value");
                            bitsRead += stream.ReadUnsignedIntVariable(bitsRead, (ulong)(((colour_remap_output_bit_depth + 7) >> 3) << 3), ref pre_lut_target_value[i][j], "pre_lut_target_value");
                        }
                    }
                }
                // The matrix flag sits between the two table groups, so its position depends on
                // how many pre-table pairs were read.
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref colour_remap_matrix_present_flag, "colour_remap_matrix_present_flag");
                if (colour_remap_matrix_present_flag != 0)
                {
                    // log2_matrix_denom takes 4 bits, so it ranges from 0 to 15.
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 4, ref log2_matrix_denom, "log2_matrix_denom");
                    // Nine signed Golomb coefficients follow, read row by row with i outer and j
                    // inner.
                    colour_remap_coeffs = new long[3][];
                    for (i = 0; i < 3; i++)
                    {
                        colour_remap_coeffs[i] = new long[3];
                        for (j = 0; j < 3; j++)
                        {
                            bitsRead += stream.ReadSignedIntGolomb(bitsRead, ref colour_remap_coeffs[i][j], "colour_remap_coeffs");
                        }
                    }
                }
                // Post tables repeat the pre-table layout, including null inner arrays for a zero
                // count.
                post_lut_num_val_minus1 = new uint[3];
                post_lut_coded_value = new ulong[3][];
                post_lut_target_value = new ulong[3][];
                for (i = 0; i < 3; i++)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref post_lut_num_val_minus1[i], "post_lut_num_val_minus1");
                    if (post_lut_num_val_minus1[i] > 0)
                    {
                        post_lut_coded_value[i] = new ulong[post_lut_num_val_minus1[i] + 1];
                        post_lut_target_value[i] = new ulong[post_lut_num_val_minus1[i] + 1];
                        for (j = 0; j <= post_lut_num_val_minus1[i]; j++)
                        {
                            // Unlike the pre tables, both coded and target post values take their
                            // width from the output bit depth.
                            bitsRead += stream.ReadUnsignedIntVariable(bitsRead, (ulong)(((colour_remap_output_bit_depth + 7) >> 3) << 3), ref post_lut_coded_value[i][j], "post_lut_coded_value");
                            bitsRead += stream.ReadUnsignedIntVariable(bitsRead, (ulong)(((colour_remap_output_bit_depth + 7) >> 3) << 3), ref post_lut_target_value[i][j], "post_lut_target_value");
                        }
                    }
                }
            }
            return bitsRead;
        }
    }
}
