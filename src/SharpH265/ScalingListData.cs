/*
 * Parses H.265 scaling list data for four size indices and up to six matrix indices. For each one
 * it reads either a prediction reference or an explicit list of coefficient deltas, rebuilding
 * each coefficient as it goes, and returns the number of bits consumed.
 */
using System;
using SharpH26X;

namespace SharpH265;

public class ScalingListData : IItuSerializable
{
    private byte[][] scaling_list_pred_mode_flag;
    private ulong[][] scaling_list_pred_matrix_id_delta;
    private long[][] scaling_list_dc_coef_minus8;
    private long[][][] scaling_list_delta_coef;

    public int HasMoreRbspData { get; set; }
    public int[] ReadNextBits { get; set; }

    public ScalingListData()
    {

    }

    public ulong Read(IItuContext context, ItuStream stream)
    {
        if (!(context is H265Context h265Context))
        {
            throw new ArgumentException("Context should be of type H265Context");
        }
        ulong bitCount = 0;

        uint sizeId = 0;
        int matrixId = 0;
        uint coefNum = 0;
        uint i = 0;
        uint nextCoef = 0;
        uint[][][] scalingList = new uint[4][][];

        scaling_list_pred_mode_flag = new byte[4][];
        scaling_list_pred_matrix_id_delta = new ulong[4][];
        scaling_list_dc_coef_minus8 = new long[4][];
        scaling_list_delta_coef = new long[4][][];

        for (sizeId = 0; sizeId < 4; sizeId++)
        {
            scaling_list_pred_mode_flag[sizeId] = new byte[6];
            scaling_list_pred_matrix_id_delta[sizeId] = new ulong[6];
            scaling_list_dc_coef_minus8[sizeId] = new long[6];
            scaling_list_delta_coef[sizeId] = new long[6][];
            scalingList[sizeId] = new uint[6][];

            // For sizeId 3 the step is 3, so only matrixId 0 and 3 are read; the other sizes read
            // all six.
            for (matrixId = 0; matrixId < 6; matrixId += (sizeId == 3) ? 3 : 1)
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref scaling_list_pred_mode_flag[sizeId][matrixId], "scaling_list_pred_mode_flag");
                if (scaling_list_pred_mode_flag[sizeId][matrixId] == 0)
                {
                    bitCount += stream.ReadUnsignedIntGolomb(bitCount, ref scaling_list_pred_matrix_id_delta[sizeId][matrixId], "scaling_list_pred_matrix_id_delta");
                }
                else
                {
                    nextCoef = 8;
                    // The coefficient count is 16 for sizeId 0 and 64 for sizeId 1. sizeId 2 would
                    // give 256 and is capped at 64, as is sizeId 3.
                    coefNum = (uint)Math.Min(64, 1 << (4 + ((int)sizeId << 1)));
                    if (sizeId > 1)
                    {
                        // Only sizes 2 and 3 carry a DC value. It is stored in row sizeId - 2 and
                        // seeds nextCoef in place of 8.
                        bitCount += stream.ReadSignedIntGolomb(bitCount, ref scaling_list_dc_coef_minus8[sizeId - 2][matrixId], "scaling_list_dc_coef_minus8");
                        nextCoef = (uint)scaling_list_dc_coef_minus8[sizeId - 2][matrixId] + 8;
                    }
                    scaling_list_delta_coef[sizeId][matrixId] = new long[coefNum];
                    scalingList[sizeId][matrixId] = new uint[coefNum];
                    for (i = 0; i < coefNum; i++)
                    {
                        bitCount += stream.ReadSignedIntGolomb(bitCount, ref scaling_list_delta_coef[sizeId][matrixId][i], "scaling_list_delta_coef");
                        // Each delta is added modulo 256, with 256 added first so negative sums
                        // wrap: nextCoef 8 with delta -10 gives (8 - 10 + 256) % 256 = 254.
                        nextCoef = (uint)((long)nextCoef + scaling_list_delta_coef[sizeId][matrixId][i] + 256) % 256;
                        scalingList[sizeId][matrixId][i] = nextCoef;
                    }
                }
            }
        }
        return bitCount;
    }
}
