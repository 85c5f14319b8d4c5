/*
 * Parses a chroma resampling hint. Two 8-bit filter indicators and a one-bit field-processing flag
 * come first. Only when either indicator equals 1 do a Golomb-coded target format and optional
 * vertical and horizontal filter banks follow. Each bank holds a Golomb count of filters. Each
 * filter holds a Golomb tap length minus one, then that many plus one signed Golomb coefficients,
 * kept in jagged arrays. CheckCount bounds every count against the payload size before an array is
 * sized from it.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class ChromaResamplingFilterHint : IItuSerializable
    {
        private uint payloadSize;
        private uint ver_chroma_filter_idc;
        private uint hor_chroma_filter_idc;
        private byte ver_filtering_field_processing_flag;
        private ulong target_format_idc;
        private ulong num_vertical_filters;
        private ulong[] ver_tap_length_minus1;
        private long[][] ver_filter_coeff;
        private ulong num_horizontal_filters;
        private ulong[] hor_tap_length_minus1;
        private long[][] hor_filter_coeff;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public ChromaResamplingFilterHint(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
            uint i, j;
            
            bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref ver_chroma_filter_idc, "ver_chroma_filter_idc");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref hor_chroma_filter_idc, "hor_chroma_filter_idc");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref ver_filtering_field_processing_flag, "ver_filtering_field_processing_flag");

            // Any indicator other than 1, for example 0 or 2, skips everything below, so
            // target_format_idc and both banks keep their current values.
            if (ver_chroma_filter_idc == 1 || hor_chroma_filter_idc == 1)
            {
                bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref target_format_idc, "target_format_idc");

                if (ver_chroma_filter_idc == 1)
                {
                    bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref num_vertical_filters, "num_vertical_filters");
                    // Validated before allocation, so an out-of-range decoded count throws instead
                    // of sizing the arrays. For example, payloadSize 6 allows at most 47 filters.
                    CheckCount(num_vertical_filters, "num_vertical_filters");
                    ver_tap_length_minus1 = new ulong[num_vertical_filters];
                    ver_filter_coeff = new long[num_vertical_filters][];
                    for (i = 0; i < num_vertical_filters; i++)
                    {
                        bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref ver_tap_length_minus1[i], "ver_tap_length_minus1");
                        CheckCount(ver_tap_length_minus1[i], "ver_tap_length_minus1");
                        // Tap length is stored minus one, so a value of 2 allocates and reads
                        // three coefficients, matching the inclusive j loop below.
                        ver_filter_coeff[i] = new long[ver_tap_length_minus1[i] + 1];
                        for (j = 0; j <= ver_tap_length_minus1[i]; j++)
                        {
                            bitsRead += stream.ReadSignedIntGolomb(bitsRead, ref ver_filter_coeff[i][j], "ver_filter_coeff");
                        }
                    }
                }
            
                // The horizontal bank is read after the vertical one, even when both indicators
                // are 1. Swapping them would shift every later field.
                if (hor_chroma_filter_idc == 1)
                {
                    bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref num_horizontal_filters, "num_horizontal_filters");
                    CheckCount(num_horizontal_filters, "num_horizontal_filters");
                    hor_tap_length_minus1 = new ulong[num_horizontal_filters];
                    hor_filter_coeff = new long[num_horizontal_filters][];
                    for (i = 0; i < num_horizontal_filters; i++) {
                        bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref hor_tap_length_minus1[i], "hor_tap_length_minus1");
                        CheckCount(hor_tap_length_minus1[i], "hor_tap_length_minus1");
                        hor_filter_coeff[i] = new long[hor_tap_length_minus1[i] + 1];
                        for (j = 0; j <= hor_tap_length_minus1[i]; j++)
                        {
                            bitsRead += stream.ReadSignedIntGolomb(bitsRead, ref hor_filter_coeff[i][j], "hor_filter_coeff");
                        }
                    }
                }
            }
            
            return bitsRead;
        }

        /// <summary>
        /// Throws when count is at least payloadSize times 8, the payload's bit count. The ulong
        /// cast keeps that product from wrapping in 32 bits. With payloadSize 0, every count is
        /// rejected, even zero.
        /// </summary>
        private void CheckCount(ulong count, string name)
        {
            if (count >= (ulong)payloadSize * 8)
                throw new InvalidOperationException($"{name} exceeds the payload size");
        }
    }
}
