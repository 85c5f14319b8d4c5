/*
 * Parses one short-term reference picture set, given either by prediction from an earlier set or
 * explicitly as negative and positive picture lists. Each step is reported to the H265Context
 * through its On... callbacks so the context can derive values that later fields depend on. The
 * set index passed to the constructor decides which fields are present.
 */
using System;
using SharpH26X;

namespace SharpH265;

public class StRefPicSet : IItuSerializable
{
    private ulong stRpsIdx;

    private byte inter_ref_pic_set_prediction_flag;
    private ulong delta_idx_minus1;
    private byte delta_rps_sign;
    private ulong abs_delta_rps_minus1;
    private byte[] used_by_curr_pic_flag;
    private byte[] use_delta_flag;
    private ulong num_negative_pics;
    private ulong num_positive_pics;
    private ulong[] delta_poc_s0_minus1;
    private byte[] used_by_curr_pic_s0_flag;
    private ulong[] delta_poc_s1_minus1;
    private byte[] used_by_curr_pic_s1_flag;

    public ulong DeltaIdxMinus1 { get => delta_idx_minus1; }
    public ulong NumNegativePics { get => num_negative_pics; }
    public ulong NumPositivePics { get => num_positive_pics; }
    public ulong[] DeltaPocS0Minus1 { get => delta_poc_s0_minus1; }
    public byte[] UsedByCurrPicS0Flag { get => used_by_curr_pic_s0_flag; }
    public ulong[] DeltaPocS1Minus1 { get => delta_poc_s1_minus1; }
    public byte[] UsedByCurrPicS1Flag { get => used_by_curr_pic_s1_flag; }

    public int HasMoreRbspData { get; set; }
    public int[] ReadNextBits { get; set; }

    public StRefPicSet(ulong stRpsIdx)
    {
        this.stRpsIdx = stRpsIdx;
    }

    public ulong Read(IItuContext context, ItuStream stream)
    {
        if (!(context is H265Context h265Context))
        {
            throw new ArgumentException("Context should be of type H265Context");
        }
        ulong bitCount = 0;
        uint j = 0;
        uint i = 0;

        // Set 0 has no prediction flag in the stream; the field keeps its default zero, which
        // selects the explicit branch.
        if (stRpsIdx != 0)
        {
            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref inter_ref_pic_set_prediction_flag, "inter_ref_pic_set_prediction_flag");
        }

        if (inter_ref_pic_set_prediction_flag != 0)
        {
            // delta_idx_minus1 is read only for the set whose index equals NumShortTermRefPicSets;
            // otherwise it stays zero, and the context is told either way.
            if (stRpsIdx == h265Context.SeqParameterSetRbsp.NumShortTermRefPicSets)
            {
                bitCount += stream.ReadUnsignedIntGolomb(bitCount, ref delta_idx_minus1, "delta_idx_minus1");
            }
            // This call comes before RefRpsIdx and NumDeltaPocs are consulted below, so the
            // context sees the index delta first.
            h265Context.OnDeltaIdxMinus1(stRpsIdx, delta_idx_minus1);

            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref delta_rps_sign, "delta_rps_sign");
            bitCount += stream.ReadUnsignedIntGolomb(bitCount, ref abs_delta_rps_minus1, "abs_delta_rps_minus1");

            // One entry per delta POC of the reference set plus one, matching the inclusive loop:
            // NumDeltaPocs 3 gives 4 entries.
            used_by_curr_pic_flag = new byte[h265Context.NumDeltaPocs[h265Context.RefRpsIdx] + 1];
            use_delta_flag = new byte[h265Context.NumDeltaPocs[h265Context.RefRpsIdx] + 1];

            for (j = 0; j <= h265Context.NumDeltaPocs[h265Context.RefRpsIdx]; j++)
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref used_by_curr_pic_flag[j], "used_by_curr_pic_flag");
                // use_delta_flag is present only when the picture is not used by the current
                // picture; otherwise its entry stays zero.
                if (used_by_curr_pic_flag[j] == 0)
                {
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref use_delta_flag[j], "use_delta_flag");
                }
            }
            h265Context.OnUseDeltaFlag(stRpsIdx, delta_rps_sign, abs_delta_rps_minus1, used_by_curr_pic_flag, use_delta_flag);
        }
        else
        {
            bitCount += stream.ReadUnsignedIntGolomb(bitCount, ref num_negative_pics, "num_negative_pics");
            bitCount += stream.ReadUnsignedIntGolomb(bitCount, ref num_positive_pics, "num_positive_pics");
            // The counts reach the context before the per-picture lists are read.
            h265Context.OnNumPositivePics(stRpsIdx, this);

            // Arrays are sized by the counts just read; a count of zero gives an empty array and
            // skips its loop.
            delta_poc_s0_minus1 = new ulong[num_negative_pics];
            used_by_curr_pic_s0_flag = new byte[num_negative_pics];
            for (i = 0; i < num_negative_pics; i++)
            {
                bitCount += stream.ReadUnsignedIntGolomb(bitCount, ref delta_poc_s0_minus1[i], "delta_poc_s0_minus1");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref used_by_curr_pic_s0_flag[i], "used_by_curr_pic_s0_flag");
                // Called after each entry is stored, with its index and this object, so the
                // context can read the new entry through the public properties.
                h265Context.OnUsedByCurrPicS0Flag(i, stRpsIdx, this);
            }

            delta_poc_s1_minus1 = new ulong[num_positive_pics];
            used_by_curr_pic_s1_flag = new byte[num_positive_pics];
            for (i = 0; i < num_positive_pics; i++)
            {
                bitCount += stream.ReadUnsignedIntGolomb(bitCount, ref delta_poc_s1_minus1[i], "delta_poc_s1_minus1");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref used_by_curr_pic_s1_flag[i], "used_by_curr_pic_s1_flag");
                h265Context.OnUsedByCurrPicS1Flag(i, stRpsIdx, this);
            }
        }

        return bitCount;
    }
}
