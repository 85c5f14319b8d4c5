/*
 * Parses an MCTS extraction information sets SEI payload. For each info set it reads the MCTS sets
 * and their indices, and an optional slice segment reordering list whose address width comes from
 * PicSizeInCtbsY in the H265Context. It then reads the counts and byte lengths of the VPS, SPS and
 * PPS data in that set, zero bits to a byte boundary, and finally the raw bytes of each parameter
 * set using the lengths just read. Top-level arrays are sized once from num_info_sets_minus1,
 * while each inner array is allocated inside the loop only after its count has been read and
 * checked against the constructor's payloadSize.
 */
using SharpH26X;
using System;
using System.Collections.Generic;
using System.IO;

namespace SharpH265
{
    public class MctsExtractionInfoSets : IItuSerializable
    {
        private uint payloadSize;
        private ulong num_info_sets_minus1;
        private ulong[] num_mcts_sets_minus1;
        /// <summary>
        /// Indexed [info set][MCTS set]; idx_of_mcts_in_set adds a third index for each MCTS in
        /// that set.
        /// </summary>
        private ulong[][] num_mcts_in_set_minus1;
        private ulong[][][] idx_of_mcts_in_set;

        private byte[] slice_reordering_enabled_flag;
        private ulong[] num_slice_segments_minus1;
        /// <summary>
        /// Row i stays null when slice_reordering_enabled_flag[i] is 0, because it is allocated
        /// only inside the reordering branch.
        /// </summary>
        private ulong[][] output_slice_segment_address;

        private ulong[] num_vps_in_info_set_minus1;
        private ulong[][] vps_rbsp_data_length;
        private ulong[] num_sps_in_info_set_minus1;
        private ulong[][] sps_rbsp_data_length;
        private ulong[] num_pps_in_info_set_minus1;
        private uint[][] pps_nuh_temporal_id_plus1;
        private ulong[][] pps_rbsp_data_length;
        /// <summary>
        /// Indexed [info set][parameter set][byte]. Each uint holds one 8-bit read, so it ranges
        /// from 0 to 255.
        /// </summary>
        private uint[][][] vps_rbsp_data_byte;
        private uint[][][] sps_rbsp_data_byte;
        private uint[][][] pps_rbsp_data_byte;

        /// <summary>
        /// Alignment bits for all info sets share one dictionary. zeroIdx is never reset between
        /// info sets, so keys keep rising across them instead of restarting at 0.
        /// </summary>
        private Dictionary<int, uint> mcts_alignment_bit_equal_to_zero = new Dictionary<int, uint>();

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public MctsExtractionInfoSets(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        /// <summary>
        /// Throws InvalidDataException when value reaches bound. Counts are checked against
        /// payloadSize * 8 and byte lengths against payloadSize + 1.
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
            uint j = 0;
            uint k = 0;
            var zeroIdx = -1;

            size += stream.ReadUnsignedIntGolomb(size, ref num_info_sets_minus1, "num_info_sets_minus1");
            // Since each ue(v) takes at least one bit, payloadSize 10 allows values up to 79,
            // which means at most 80 info sets; 80 throws before any array is allocated.
            CheckBelow(num_info_sets_minus1, (ulong)payloadSize * 8, "num_info_sets_minus1");

            // Every per-info-set array gets num_info_sets_minus1 + 1 slots. The check above keeps
            // that at or below payloadSize * 8.
            num_mcts_sets_minus1 = new ulong[num_info_sets_minus1 + 1];
            num_mcts_in_set_minus1 = new ulong[num_info_sets_minus1 + 1][];
            idx_of_mcts_in_set = new ulong[num_info_sets_minus1 + 1][][];

            slice_reordering_enabled_flag = new byte[num_info_sets_minus1 + 1];
            num_slice_segments_minus1 = new ulong[num_info_sets_minus1 + 1];
            output_slice_segment_address = new ulong[num_info_sets_minus1 + 1][];

            num_vps_in_info_set_minus1 = new ulong[num_info_sets_minus1 + 1];
            vps_rbsp_data_length = new ulong[num_info_sets_minus1 + 1][];
            num_sps_in_info_set_minus1 = new ulong[num_info_sets_minus1 + 1];
            sps_rbsp_data_length = new ulong[num_info_sets_minus1 + 1][];
            num_pps_in_info_set_minus1 = new ulong[num_info_sets_minus1 + 1];
            pps_nuh_temporal_id_plus1 = new uint[num_info_sets_minus1 + 1][];
            pps_rbsp_data_length = new ulong[num_info_sets_minus1 + 1][];
            vps_rbsp_data_byte = new uint[num_info_sets_minus1 + 1][][];
            sps_rbsp_data_byte = new uint[num_info_sets_minus1 + 1][][];
            pps_rbsp_data_byte = new uint[num_info_sets_minus1 + 1][][];

            // Within one info set the order is fixed: MCTS sets, reordering, then VPS, SPS and PPS
            // counts and lengths, then alignment, then VPS, SPS and PPS bytes. The byte loops
            // depend on every length having been read first.
            for (i = 0; i <= num_info_sets_minus1; i++)
            {
                size += stream.ReadUnsignedIntGolomb(size, ref num_mcts_sets_minus1[i], "num_mcts_sets_minus1");
                CheckBelow(num_mcts_sets_minus1[i], (ulong)payloadSize * 8, "num_mcts_sets_minus1");

                num_mcts_in_set_minus1[i] = new ulong[num_mcts_sets_minus1[i] + 1];
                idx_of_mcts_in_set[i] = new ulong[num_mcts_sets_minus1[i] + 1][];

                for (j = 0; j <= num_mcts_sets_minus1[i]; j++)
                {
                    size += stream.ReadUnsignedIntGolomb(size, ref num_mcts_in_set_minus1[i][j], "num_mcts_in_set_minus1");
                    CheckBelow(num_mcts_in_set_minus1[i][j], (ulong)payloadSize * 8, "num_mcts_in_set_minus1");

                    idx_of_mcts_in_set[i][j] = new ulong[num_mcts_in_set_minus1[i][j] + 1];
                    for (k = 0; k <= num_mcts_in_set_minus1[i][j]; k++)
                    {
                        size += stream.ReadUnsignedIntGolomb(size, ref idx_of_mcts_in_set[i][j][k], "idx_of_mcts_in_set");
                    }
                }

                size += stream.ReadUnsignedInt(size, 1, ref slice_reordering_enabled_flag[i], "slice_reordering_enabled_flag");

                if (slice_reordering_enabled_flag[i] != 0)
                {
                    size += stream.ReadUnsignedIntGolomb(size, ref num_slice_segments_minus1[i], "num_slice_segments_minus1");
                    CheckBelow(num_slice_segments_minus1[i], (ulong)payloadSize * 8, "num_slice_segments_minus1");

                    output_slice_segment_address[i] = new ulong[num_slice_segments_minus1[i] + 1];

                    for (j = 0; j <= num_slice_segments_minus1[i]; j++)
                    {
                        // The address width is the base-2 log of the picture size in CTBs, rounded
                        // up. For PicSizeInCtbsY 510 each address is read in 9 bits. The cast to
                        // H265Context relies on the type check at the start of Read.
                        size += stream.ReadUnsignedIntVariable(size, (ulong)(uint)Math.Ceiling(MathEx.Log2(((H265Context)context).PicSizeInCtbsY)), ref output_slice_segment_address[i][j], "output_slice_segment_address");
                    }
                }

                size += stream.ReadUnsignedIntGolomb(size, ref num_vps_in_info_set_minus1[i], "num_vps_in_info_set_minus1");
                CheckBelow(num_vps_in_info_set_minus1[i], (ulong)payloadSize * 8, "num_vps_in_info_set_minus1");
                vps_rbsp_data_length[i] = new ulong[num_vps_in_info_set_minus1[i] + 1];

                for (j = 0; j <= num_vps_in_info_set_minus1[i]; j++)
                {
                    size += stream.ReadUnsignedIntGolomb(size, ref vps_rbsp_data_length[i][j], "vps_rbsp_data_length");
                    // A length is a byte count, so the bound is payloadSize + 1. With payloadSize
                    // 20, a length of 20 passes and 21 throws.
                    CheckBelow(vps_rbsp_data_length[i][j], (ulong)payloadSize + 1, "vps_rbsp_data_length");
                }

                size += stream.ReadUnsignedIntGolomb(size, ref num_sps_in_info_set_minus1[i], "num_sps_in_info_set_minus1");
                CheckBelow(num_sps_in_info_set_minus1[i], (ulong)payloadSize * 8, "num_sps_in_info_set_minus1");
                sps_rbsp_data_length[i] = new ulong[num_sps_in_info_set_minus1[i] + 1];

                for (j = 0; j <= num_sps_in_info_set_minus1[i]; j++)
                {
                    size += stream.ReadUnsignedIntGolomb(size, ref sps_rbsp_data_length[i][j], "sps_rbsp_data_length");
                    CheckBelow(sps_rbsp_data_length[i][j], (ulong)payloadSize + 1, "sps_rbsp_data_length");
                }

                size += stream.ReadUnsignedIntGolomb(size, ref num_pps_in_info_set_minus1[i], "num_pps_in_info_set_minus1");
                CheckBelow(num_pps_in_info_set_minus1[i], (ulong)payloadSize * 8, "num_pps_in_info_set_minus1");
                pps_nuh_temporal_id_plus1[i] = new uint[num_pps_in_info_set_minus1[i] + 1];
                pps_rbsp_data_length[i] = new ulong[num_pps_in_info_set_minus1[i] + 1];

                for (j = 0; j <= num_pps_in_info_set_minus1[i]; j++)
                {
                    // A 3-bit field, so it ranges from 0 to 7. It is read before the PPS length in
                    // each entry.
                    size += stream.ReadUnsignedInt(size, 3, ref pps_nuh_temporal_id_plus1[i][j], "pps_nuh_temporal_id_plus1");
                    size += stream.ReadUnsignedIntGolomb(size, ref pps_rbsp_data_length[i][j], "pps_rbsp_data_length");
                    CheckBelow(pps_rbsp_data_length[i][j], (ulong)payloadSize + 1, "pps_rbsp_data_length");
                }

                // Runs once per info set, after that set's lengths and before its parameter set
                // bytes.
                while (!stream.ByteAligned())
                {
                    zeroIdx++;
                    size += stream.ReadFixed(size, 1, zeroIdx, mcts_alignment_bit_equal_to_zero, "mcts_alignment_bit_equal_to_zero");
                }

                vps_rbsp_data_byte[i] = new uint[num_vps_in_info_set_minus1[i] + 1][];
                for (j = 0; j <= num_vps_in_info_set_minus1[i]; j++)
                {
                    // A length of 0 gives an empty array, and the inner loop then reads nothing.
                    vps_rbsp_data_byte[i][j] = new uint[vps_rbsp_data_length[i][j]];
                    for (k = 0; k < vps_rbsp_data_length[i][j]; k++)
                    {
                        size += stream.ReadUnsignedInt(size, 8, ref vps_rbsp_data_byte[i][j][k], "vps_rbsp_data_byte");
                    }
                }

                sps_rbsp_data_byte[i] = new uint[num_sps_in_info_set_minus1[i] + 1][];
                for (j = 0; j <= num_sps_in_info_set_minus1[i]; j++)
                {
                    sps_rbsp_data_byte[i][j] = new uint[sps_rbsp_data_length[i][j]];
                    for (k = 0; k < sps_rbsp_data_length[i][j]; k++)
                    {
                        size += stream.ReadUnsignedInt(size, 8, ref sps_rbsp_data_byte[i][j][k], "sps_rbsp_data_byte");
                    }
                }

                pps_rbsp_data_byte[i] = new uint[num_pps_in_info_set_minus1[i] + 1][];
                for (j = 0; j <= num_pps_in_info_set_minus1[i]; j++)
                {
                    pps_rbsp_data_byte[i][j] = new uint[pps_rbsp_data_length[i][j]];
                    for (k = 0; k < pps_rbsp_data_length[i][j]; k++)
                    {
                        size += stream.ReadUnsignedInt(size, 8, ref pps_rbsp_data_byte[i][j][k], "pps_rbsp_data_byte");
                    }
                }

            }

            return size;
        }
    }
}
