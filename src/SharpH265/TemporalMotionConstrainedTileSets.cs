/*
 * Parses a motion-constrained tile sets payload, where two leading flags choose the layout. When
 * each_tile_one_tile_set_flag is 0, a Golomb count introduces that many plus one tile sets. Each
 * set has an id, an optional display flag, a list of top-left and bottom-right tile index pairs,
 * an optional exact match flag and an optional tier and level. Otherwise only an optional maximum
 * tier and level follow. Both counts pass CheckCount against the payload size before arrays are
 * sized from them.
 */
using System;
using SharpH26X;

namespace SharpH265
{
    public class TemporalMotionConstrainedTileSets : IItuSerializable
    {
        private uint payloadSize;
        private byte mc_all_tiles_exact_sample_value_match_flag;
        private byte each_tile_one_tile_set_flag;
        private byte limited_tile_set_display_flag;
        private ulong num_sets_in_message_minus1;
        private ulong[] mcts_id;
        private byte[] display_tile_set_flag;
        private ulong[] num_tile_rects_in_set_minus1;
        private ulong[][] top_left_tile_idx;
        private ulong[][] bottom_right_tile_idx;
        private byte[] mc_exact_sample_value_match_flag;
        private byte[] mcts_tier_level_idc_present_flag;
        private byte[] mcts_tier_flag;
        private uint[] mcts_level_idc;
        private byte max_mcs_tier_level_idc_present_flag;
        private byte mcts_max_tier_flag;
        private uint mcts_max_level_idc;

        public int HasMoreRbspData { get; set; }
        public int[] ReadNextBits { get; set; }

        public TemporalMotionConstrainedTileSets(uint payloadSize)
        {
            this.payloadSize = payloadSize;
        }

        public ulong Read(IItuContext context, ItuStream stream)
        {
            if (context is not H265Context)
                throw new ArgumentException("Context should be of type H265Context");

            ulong bitsRead = 0;
            uint i, j;
            
            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref mc_all_tiles_exact_sample_value_match_flag, "mc_all_tiles_exact_sample_value_match_flag");
            bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref each_tile_one_tile_set_flag, "each_tile_one_tile_set_flag");

            // The else branch reads neither the set count nor any per-set array, so those keep
            // whatever earlier calls left.
            if (each_tile_one_tile_set_flag == 0)
            {
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref limited_tile_set_display_flag, "limited_tile_set_display_flag");
                bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref num_sets_in_message_minus1, "num_sets_in_message_minus1");
                // Nine parallel arrays are sized from this count plus one, so it is checked first.
                // With payloadSize 4, any value from 32 up throws.
                CheckCount(num_sets_in_message_minus1, "num_sets_in_message_minus1");
                
                mcts_id = new ulong[num_sets_in_message_minus1 + 1];
                display_tile_set_flag = new byte[num_sets_in_message_minus1 + 1];
                num_tile_rects_in_set_minus1 = new ulong[num_sets_in_message_minus1 + 1];
                top_left_tile_idx = new ulong[num_sets_in_message_minus1 + 1][];
                bottom_right_tile_idx = new ulong[num_sets_in_message_minus1 + 1][];
                mc_exact_sample_value_match_flag = new byte[num_sets_in_message_minus1 + 1];
                mcts_tier_level_idc_present_flag = new byte[num_sets_in_message_minus1 + 1];
                mcts_tier_flag = new byte[num_sets_in_message_minus1 + 1];
                mcts_level_idc = new uint[num_sets_in_message_minus1 + 1];
                
                for (i = 0; i <= num_sets_in_message_minus1; i++)
                {
                    bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref mcts_id[i], "mcts_id");
                    // This flag is shared by all sets. When it is 0, display_tile_set_flag[i]
                    // stays at the 0 it was allocated with.
                    if (limited_tile_set_display_flag != 0)
                    {
                        bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref display_tile_set_flag[i], "display_tile_set_flag");
                    }
                    bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref num_tile_rects_in_set_minus1[i], "num_tile_rects_in_set_minus1");
                    // Checked per set before allocation. A value of 0 still gives one rectangle,
                    // read as one top-left and bottom-right pair.
                    CheckCount(num_tile_rects_in_set_minus1[i], "num_tile_rects_in_set_minus1");
                    
                    top_left_tile_idx[i] = new ulong[num_tile_rects_in_set_minus1[i] + 1];
                    bottom_right_tile_idx[i] = new ulong[num_tile_rects_in_set_minus1[i] + 1];
                    
                    // Indices alternate top-left then bottom-right per rectangle, so a
                    // num_tile_rects_in_set_minus1 of 1 reads four Golomb values.
                    for (j = 0; j <= num_tile_rects_in_set_minus1[i]; j++)
                    {
                        bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref top_left_tile_idx[i][j], "top_left_tile_idx");
                        bitsRead += stream.ReadUnsignedIntGolomb(bitsRead, ref bottom_right_tile_idx[i][j], "bottom_right_tile_idx");
                    }
                    // Read per set only when the message-wide flag is 0. Otherwise the slot stays
                    // 0.
                    if (mc_all_tiles_exact_sample_value_match_flag == 0)
                    {
                        bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref mc_exact_sample_value_match_flag[i], "mc_exact_sample_value_match_flag");
                    }
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref mcts_tier_level_idc_present_flag[i], "mcts_tier_level_idc_present_flag");
                    // Tier takes one bit and level eight. Absent entries remain 0 in their freshly
                    // allocated arrays.
                    if (mcts_tier_level_idc_present_flag[i] != 0)
                    {
                        bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref mcts_tier_flag[i], "mcts_tier_flag");
                        bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref mcts_level_idc[i], "mcts_level_idc");
                    }
                }
            }
            else
            {
                // With one tile per set, only a message-wide maximum tier and level may follow, 1
                // or 10 bits after the two leading flags.
                bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref max_mcs_tier_level_idc_present_flag, "max_mcs_tier_level_idc_present_flag");
                if (max_mcs_tier_level_idc_present_flag != 0)
                {
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 1, ref mcts_max_tier_flag, "mcts_max_tier_flag");
                    bitsRead += stream.ReadUnsignedInt(bitsRead, 8, ref mcts_max_level_idc, "mcts_max_level_idc");
                }
            }
            return bitsRead;
        }

        /// <summary>
        /// Applies the same rule as the count checks above: count must be below payloadSize * 8,
        /// computed in ulong so large sizes do not wrap.
        /// </summary>
        private void CheckCount(ulong count, string name)
        {
            if (count >= (ulong)payloadSize * 8)
                throw new InvalidOperationException($"{name} exceeds the payload size");
        }
    }
}
