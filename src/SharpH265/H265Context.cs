/*
 * Holds the state that H.265 syntax structures share, most of it the per-stRpsIdx variables of
 * each short-term reference picture set. An explicit set starts with OnNumPositivePics, which
 * stores the counts and sizes the arrays. OnUsedByCurrPicS0Flag and OnUsedByCurrPicS1Flag then
 * fill one entry at a time, in increasing i, since each entry is built on the one before it. A
 * predicted set needs OnDeltaIdxMinus1 first, to store the shared RefRpsIdx. OnUseDeltaFlag then
 * builds the whole set from the set at that index, which must already be filled.
 */
using System.Collections.Generic;
using SharpH26X;

namespace SharpH265;

// What the H.265 syntax structures read into and read back: the SEI payload last read, the SPS values
// they depend on, and the variables derived from st_ref_pic_set(), indexed by stRpsIdx (the slice
// header's set comes after the SPS's 64 at most).
public class H265Context : IItuContext
{
    /// <summary>
    /// Valid indexes are 0 to 64; a larger stRpsIdx throws IndexOutOfRangeException on the arrays.
    /// </summary>
    private const int MaxStRefPicSets = 65;

    public SeiPayload SeiPayload { get; private set; }
    public SeqParameterSetRbsp SeqParameterSetRbsp { get; set; } = new SeqParameterSetRbsp();
    public ulong PicSizeInCtbsY { get; set; }

    public ulong RefRpsIdx { get; private set; }
    public ulong[] NumNegativePics { get; } = new ulong[MaxStRefPicSets];
    public ulong[] NumPositivePics { get; } = new ulong[MaxStRefPicSets];
    public ulong[] NumDeltaPocs { get; } = new ulong[MaxStRefPicSets];
    /// <summary>
    /// Each row stays null until a set is read at that index.
    /// </summary>
    public long[][] DeltaPocS0 { get; } = new long[MaxStRefPicSets][];
    public long[][] DeltaPocS1 { get; } = new long[MaxStRefPicSets][];
    public byte[][] UsedByCurrPicS0 { get; } = new byte[MaxStRefPicSets][];
    public byte[][] UsedByCurrPicS1 { get; } = new byte[MaxStRefPicSets][];

    public void SetSeiPayload(SeiPayload seiPayload) => SeiPayload = seiPayload;

    // (7-59); delta_idx_minus1 is 0 where the set is not in a slice header.
    public void OnDeltaIdxMinus1(ulong stRpsIdx, ulong deltaIdxMinus1) => RefRpsIdx = stRpsIdx - (deltaIdxMinus1 + 1);

    // (7-61), (7-62) and (7-71) for a set predicted from the set RefRpsIdx.
    public void OnUseDeltaFlag(ulong stRpsIdx, byte deltaRpsSign, ulong absDeltaRpsMinus1, byte[] usedByCurrPicFlag, byte[] useDeltaFlag)
    {
        ulong r = RefRpsIdx;
        // Sign 0 gives a positive deltaRps and 1 a negative one: sign 1 with abs_delta_rps_minus1
        // 2 gives -3.
        long deltaRps = (1 - 2 * deltaRpsSign) * (long)(absDeltaRpsMinus1 + 1);
        int refNegative = (int)NumNegativePics[r];
        int refPositive = (int)NumPositivePics[r];
        int refDeltaPocs = (int)NumDeltaPocs[r];
        // use_delta_flag is inferred to be 1 where it is not present.
        bool UseDelta(int j) => usedByCurrPicFlag[j] != 0 || useDeltaFlag[j] != 0;

        // Builds S0 nearest first: the reference's positive deltas from the farthest, then
        // deltaRps, then its negative deltas from the nearest, keeping those below 0. With
        // reference S0 {-1, -3}, S1 {2}, deltaRps -2 and all flags set, S0 is {-2, -3, -5}.
        var s0 = new List<(long DeltaPoc, byte Used)>();
        for (int j = refPositive - 1; j >= 0; j--)
        {
            long dPoc = DeltaPocS1[r][j] + deltaRps;
            if (dPoc < 0 && UseDelta(refNegative + j))
                s0.Add((dPoc, usedByCurrPicFlag[refNegative + j]));
        }
        if (deltaRps < 0 && UseDelta(refDeltaPocs))
            s0.Add((deltaRps, usedByCurrPicFlag[refDeltaPocs]));
        for (int j = 0; j < refNegative; j++)
        {
            long dPoc = DeltaPocS0[r][j] + deltaRps;
            if (dPoc < 0 && UseDelta(j))
                s0.Add((dPoc, usedByCurrPicFlag[j]));
        }

        // S1 is the mirror image, in increasing order and keeping only sums above 0; in the
        // example above S1 is empty, since 2 - 2 = 0.
        var s1 = new List<(long DeltaPoc, byte Used)>();
        for (int j = refNegative - 1; j >= 0; j--)
        {
            long dPoc = DeltaPocS0[r][j] + deltaRps;
            if (dPoc > 0 && UseDelta(j))
                s1.Add((dPoc, usedByCurrPicFlag[j]));
        }
        if (deltaRps > 0 && UseDelta(refDeltaPocs))
            s1.Add((deltaRps, usedByCurrPicFlag[refDeltaPocs]));
        for (int j = 0; j < refPositive; j++)
        {
            long dPoc = DeltaPocS1[r][j] + deltaRps;
            if (dPoc > 0 && UseDelta(refNegative + j))
                s1.Add((dPoc, usedByCurrPicFlag[refNegative + j]));
        }

        // Written only after both lists are built, because they read the reference set; the new
        // arrays replace whatever stRpsIdx held.
        NumNegativePics[stRpsIdx] = (ulong)s0.Count;
        NumPositivePics[stRpsIdx] = (ulong)s1.Count;
        NumDeltaPocs[stRpsIdx] = (ulong)(s0.Count + s1.Count);
        DeltaPocS0[stRpsIdx] = s0.ConvertAll(e => e.DeltaPoc).ToArray();
        UsedByCurrPicS0[stRpsIdx] = s0.ConvertAll(e => e.Used).ToArray();
        DeltaPocS1[stRpsIdx] = s1.ConvertAll(e => e.DeltaPoc).ToArray();
        UsedByCurrPicS1[stRpsIdx] = s1.ConvertAll(e => e.Used).ToArray();
    }

    // (7-65), (7-67) and (7-68) for an explicitly coded set.
    public void OnUsedByCurrPicS0Flag(uint i, ulong stRpsIdx, StRefPicSet stRefPicSet)
    {
        // Delta POCs accumulate downward: delta_poc_s0_minus1 {0, 1} gives -1, then -1 - 2 = -3.
        DeltaPocS0[stRpsIdx][i] = (i == 0 ? 0 : DeltaPocS0[stRpsIdx][i - 1]) - (long)(stRefPicSet.DeltaPocS0Minus1[i] + 1);
        UsedByCurrPicS0[stRpsIdx][i] = stRefPicSet.UsedByCurrPicS0Flag[i];
    }

    // (7-66), (7-69) and (7-70) for an explicitly coded set.
    public void OnUsedByCurrPicS1Flag(uint i, ulong stRpsIdx, StRefPicSet stRefPicSet)
    {
        // Accumulates upward: delta_poc_s1_minus1 {0, 1} gives 1, then 3.
        DeltaPocS1[stRpsIdx][i] = (i == 0 ? 0 : DeltaPocS1[stRpsIdx][i - 1]) + (long)(stRefPicSet.DeltaPocS1Minus1[i] + 1);
        UsedByCurrPicS1[stRpsIdx][i] = stRefPicSet.UsedByCurrPicS1Flag[i];
    }

    // (7-63), (7-64) and (7-71) for an explicitly coded set, an empty one too.
    public void OnNumPositivePics(ulong stRpsIdx, StRefPicSet stRefPicSet)
    {
        NumNegativePics[stRpsIdx] = stRefPicSet.NumNegativePics;
        NumPositivePics[stRpsIdx] = stRefPicSet.NumPositivePics;
        NumDeltaPocs[stRpsIdx] = stRefPicSet.NumNegativePics + stRefPicSet.NumPositivePics;
        // The arrays are zero-filled at the parsed sizes for the per-entry calls to fill; an empty
        // set gets zero-length arrays, so later predictions from it see no entries.
        DeltaPocS0[stRpsIdx] = new long[stRefPicSet.NumNegativePics];
        UsedByCurrPicS0[stRpsIdx] = new byte[stRefPicSet.NumNegativePics];
        DeltaPocS1[stRpsIdx] = new long[stRefPicSet.NumPositivePics];
        UsedByCurrPicS1[stRpsIdx] = new byte[stRefPicSet.NumPositivePics];
    }
}
