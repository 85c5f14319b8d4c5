/*
 * Parses an H.265 profile, tier and level structure from an ItuStream bit by bit, keeps every
 * syntax element in a private field and returns how many bits were consumed. The constructor fixes
 * the two inputs that shape the layout: whether the general profile block is present, and how many
 * extra sub-layers follow. Both must be set before Read runs. Read walks the general block, then
 * the level byte, then the per-sub-layer present flags with their padding, and then one optional
 * profile block and level byte per sub-layer. Only the general fields are exposed, through
 * read-only properties.
 */
using System;
using SharpH26X;

namespace SharpH265;

public class ProfileTierLevel : IItuSerializable
{
    /// <summary>
    /// Nonzero makes Read parse the 88-bit general profile block (2+1+5+32+4+43+1) before
    /// general_level_idc. Zero leaves every general profile field at its default and the
    /// compatibility array null.
    /// </summary>
    private uint profilePresentFlag;
    /// <summary>
    /// Count of sub-layers beyond the first. Read takes one pair of present flags and one optional
    /// profile and level block for each index below this value, and sizes every sub_layer array to
    /// this value plus one.
    /// </summary>
    private ulong maxNumSubLayersMinus1;
    private uint general_profile_space;
    private byte general_tier_flag;
    private uint general_profile_idc;
    /// <summary>
    /// One byte per compatibility bit, 32 in all, indexed by profile number; the branch tests in
    /// Read look at entries 1 through 10.
    /// </summary>
    private byte[] general_profile_compatibility_flag;
    private byte general_progressive_source_flag;
    private byte general_interlaced_source_flag;
    private byte general_non_packed_constraint_flag;
    private byte general_frame_only_constraint_flag;
    private byte general_max_12bit_constraint_flag;
    private byte general_max_10bit_constraint_flag;
    private byte general_max_8bit_constraint_flag;
    private byte general_max_422chroma_constraint_flag;
    private byte general_max_420chroma_constraint_flag;
    private byte general_max_monochrome_constraint_flag;
    private byte general_intra_constraint_flag;
    private byte general_one_picture_only_constraint_flag;
    private byte general_lower_bit_rate_constraint_flag;
    private byte general_max_14bit_constraint_flag;
    /// <summary>
    /// A single Read fills only one of these reserved groups, chosen by the profile branch that
    /// matches; the others keep zero.
    /// </summary>
    private ulong general_reserved_zero_33bits;
    private ulong general_reserved_zero_34bits;
    private uint general_reserved_zero_7bits;
    private ulong general_reserved_zero_35bits;
    private ulong general_reserved_zero_43bits;
    private byte general_inbld_flag;
    private byte general_reserved_zero_bit;
    private uint general_level_idc;
    /// <summary>
    /// Per-sub-layer arrays indexed by sub-layer j; Read reallocates all of them each time it runs.
    /// </summary>
    private byte[] sub_layer_profile_present_flag;
    private byte[] sub_layer_level_present_flag;
    /// <summary>
    /// Holds the padding read after the sub-layer present flags; only indices from
    /// maxNumSubLayersMinus1 up to 7 are written.
    /// </summary>
    private uint[] reserved_zero_2bits;
    private uint[] sub_layer_profile_space;
    private byte[] sub_layer_tier_flag;
    private uint[] sub_layer_profile_idc;
    /// <summary>
    /// Jagged array: an inner 32-entry array exists only for sub-layers whose profile present flag
    /// was set, and the rest stay null.
    /// </summary>
    private byte[][] sub_layer_profile_compatibility_flag;
    private byte[] sub_layer_progressive_source_flag;
    private byte[] sub_layer_interlaced_source_flag;
    private byte[] sub_layer_non_packed_constraint_flag;
    private byte[] sub_layer_frame_only_constraint_flag;
    private byte[] sub_layer_max_12bit_constraint_flag;
    private byte[] sub_layer_max_10bit_constraint_flag;
    private byte[] sub_layer_max_8bit_constraint_flag;
    private byte[] sub_layer_max_422chroma_constraint_flag;
    private byte[] sub_layer_max_420chroma_constraint_flag;
    private byte[] sub_layer_max_monochrome_constraint_flag;
    private byte[] sub_layer_intra_constraint_flag;
    private byte[] sub_layer_one_picture_only_constraint_flag;
    private byte[] sub_layer_lower_bit_rate_constraint_flag;
    private byte[] sub_layer_max_14bit_constraint_flag;
    private ulong[] sub_layer_reserved_zero_33bits;
    private ulong[] sub_layer_reserved_zero_34bits;
    private uint[] sub_layer_reserved_zero_7bits;
    private ulong[] sub_layer_reserved_zero_35bits;
    private ulong[] sub_layer_reserved_zero_43bits;
    private byte[] sub_layer_inbld_flag;
    private byte[] sub_layer_reserved_zero_bit;
    private uint[] sub_layer_level_idc;

    /// <summary>
    /// Getters return the general fields as last parsed. Before Read, or when profilePresentFlag is
    /// zero, they give default values, and the compatibility getter hands out the array reference
    /// itself.
    /// </summary>
    public uint GeneralProfileIdc { get => general_profile_idc; }
    public byte[] GeneralProfileCompatibilityFlag { get => general_profile_compatibility_flag; }
    public byte GeneralProgressiveSourceFlag { get => general_progressive_source_flag; }
    public byte GeneralInterlacedSourceFlag { get => general_interlaced_source_flag; }
    public byte GeneralNonPackedConstraintFlag { get => general_non_packed_constraint_flag; }
    public byte GeneralFrameOnlyConstraintFlag { get => general_frame_only_constraint_flag; }
    public byte GeneralMax12bitConstraintFlag { get => general_max_12bit_constraint_flag; }
    public byte GeneralMax10bitConstraintFlag { get => general_max_10bit_constraint_flag; }
    public byte GeneralMax8bitConstraintFlag { get => general_max_8bit_constraint_flag; }
    public byte GeneralMax422chromaConstraintFlag { get => general_max_422chroma_constraint_flag; }
    public byte GeneralMax420chromaConstraintFlag { get => general_max_420chroma_constraint_flag; }
    public byte GeneralMaxMonochromeConstraintFlag { get => general_max_monochrome_constraint_flag; }
    public byte GeneralIntraConstraintFlag { get => general_intra_constraint_flag; }
    public byte GeneralOnePictureOnlyConstraintFlag { get => general_one_picture_only_constraint_flag; }
    public byte GeneralLowerBitRateConstraintFlag { get => general_lower_bit_rate_constraint_flag; }
    public byte GeneralMax14bitConstraintFlag { get => general_max_14bit_constraint_flag; }
    public ulong GeneralReservedZero33bits { get => general_reserved_zero_33bits; }
    public ulong GeneralReservedZero34bits { get => general_reserved_zero_34bits; }
    public uint GeneralReservedZero7bits { get => general_reserved_zero_7bits; }
    public ulong GeneralReservedZero35bits { get => general_reserved_zero_35bits; }
    public ulong GeneralReservedZero43bits { get => general_reserved_zero_43bits; }
    public byte GeneralInbldFlag { get => general_inbld_flag; }
    public byte GeneralReservedZeroBit { get => general_reserved_zero_bit; }
    public uint GeneralLevelIdc { get => general_level_idc; }

    /// <summary>
    /// Members required by IItuSerializable; the code of this class neither sets nor reads them.
    /// </summary>
    public int HasMoreRbspData { get; set; }
    public int[] ReadNextBits { get; set; }

    /// <summary>
    /// Stores the layout inputs only; nothing is read from the stream until Read is called.
    /// </summary>
    public ProfileTierLevel(uint profilePresentFlag, ulong maxNumSubLayersMinus1)
    {
        this.profilePresentFlag = profilePresentFlag;
        this.maxNumSubLayersMinus1 = maxNumSubLayersMinus1;
    }
    /// <summary>
    /// Reads the structure starting at the stream's current position and returns the number of bits
    /// consumed, so callers can add it to their own running total. The context must be an
    /// H265Context, though the parsing here depends only on the constructor arguments and the bits
    /// themselves.
    /// </summary>
    public ulong Read(IItuContext context, ItuStream stream)
    {
        // Rejects any other context type with ArgumentException before a single bit is consumed.
        if (!(context is H265Context h265Context))
        {
            throw new ArgumentException("Context should be of type H265Context");
        }

        // bitCount serves both as the offset handed to every ReadUnsignedInt call and as the
        // running total; each call's return value is added to it.
        ulong bitCount = 0;

        uint i = 0;
        int j = 0;

        // When the profile block is absent the next bits are general_level_idc, so nothing in this
        // block may be read.
        if (profilePresentFlag != 0)
        {
            bitCount += stream.ReadUnsignedInt(bitCount, 2, ref general_profile_space, "general_profile_space");
            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_tier_flag, "general_tier_flag");
            bitCount += stream.ReadUnsignedInt(bitCount, 5, ref general_profile_idc, "general_profile_idc");

            // A fresh array is allocated on every Read so that the element reads below can write
            // into it by ref.
            general_profile_compatibility_flag = new byte[32];

            for (i = 0; i < 32; i++)
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_profile_compatibility_flag[i], "general_profile_compatibility_flag");
            }

            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_progressive_source_flag, "general_progressive_source_flag");
            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_interlaced_source_flag, "general_interlaced_source_flag");
            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_non_packed_constraint_flag, "general_non_packed_constraint_flag");
            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_frame_only_constraint_flag, "general_frame_only_constraint_flag");

            // Picks one of three layouts for the next 43 bits from the profile idc or its
            // compatibility bit: idc 4 to 10 first, then 2, then anything else. Every path
            // consumes exactly 43 bits (9 flags plus 1+33 or 34, or 7+1+35, or 43). As a result,
            // general_inbld_flag and the level byte always start at the same offset, and changing
            // a width in one branch shifts everything after it.
            if (general_profile_idc == 4 || general_profile_compatibility_flag[4] != 0 ||
                general_profile_idc == 5 || general_profile_compatibility_flag[5] != 0 ||
                general_profile_idc == 6 || general_profile_compatibility_flag[6] != 0 ||
                general_profile_idc == 7 || general_profile_compatibility_flag[7] != 0 ||
                general_profile_idc == 8 || general_profile_compatibility_flag[8] != 0 ||
                general_profile_idc == 9 || general_profile_compatibility_flag[9] != 0 ||
                general_profile_idc == 10 || general_profile_compatibility_flag[10] != 0)
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_max_12bit_constraint_flag, "general_max_12bit_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_max_10bit_constraint_flag, "general_max_10bit_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_max_8bit_constraint_flag, "general_max_8bit_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_max_422chroma_constraint_flag, "general_max_422chroma_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_max_420chroma_constraint_flag, "general_max_420chroma_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_max_monochrome_constraint_flag, "general_max_monochrome_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_intra_constraint_flag, "general_intra_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_one_picture_only_constraint_flag, "general_one_picture_only_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_lower_bit_rate_constraint_flag, "general_lower_bit_rate_constraint_flag");

                // Within the wider branch, idc 5, 9 or 10 (or their compatibility bits) take the
                // 14-bit flag plus 33 reserved bits, and the others take 34 reserved bits; both
                // total 34.
                if (general_profile_idc == 5 || general_profile_compatibility_flag[5] != 0 ||
                    general_profile_idc == 9 || general_profile_compatibility_flag[9] != 0 ||
                    general_profile_idc == 10 || general_profile_compatibility_flag[10] != 0)
                {
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_max_14bit_constraint_flag, "general_max_14bit_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 33, ref general_reserved_zero_33bits, "general_reserved_zero_33bits");
                }
                else
                {
                    bitCount += stream.ReadUnsignedInt(bitCount, 34, ref general_reserved_zero_34bits, "general_reserved_zero_34bits");
                }
            }
            else if (general_profile_idc == 2 || general_profile_compatibility_flag[2] != 0)
            {
                // The idc 2 layout is 7 reserved bits, then the one-picture-only flag, then 35
                // reserved bits, for 43 bits. It writes the same one-picture-only field as the
                // wider branch, so that field holds the flag whichever of the two applies.
                bitCount += stream.ReadUnsignedInt(bitCount, 7, ref general_reserved_zero_7bits, "general_reserved_zero_7bits");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_one_picture_only_constraint_flag, "general_one_picture_only_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 35, ref general_reserved_zero_35bits, "general_reserved_zero_35bits");
            }
            else
            {
                // No listed profile matched, so all 43 bits are taken as one reserved value.
                bitCount += stream.ReadUnsignedInt(bitCount, 43, ref general_reserved_zero_43bits, "general_reserved_zero_43bits");
            }

            // The same single bit is named general_inbld_flag for idc 1 to 5 or 9, or when any of
            // compatibility bits 1 to 5 or 9 is set, and general_reserved_zero_bit otherwise.
            // Either way exactly one bit is consumed.
            if ((general_profile_idc >= 1 && general_profile_idc <= 5) ||
                general_profile_idc == 9 || general_profile_compatibility_flag[1] != 0 ||
                general_profile_compatibility_flag[2] != 0 || general_profile_compatibility_flag[3] != 0 ||
                general_profile_compatibility_flag[4] != 0 || general_profile_compatibility_flag[5] != 0 ||
                general_profile_compatibility_flag[9] != 0)
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_inbld_flag, "general_inbld_flag");
            }
            else
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref general_reserved_zero_bit, "general_reserved_zero_bit");
            }
        }

        // Read whether or not the profile block was present, so it sits 88 bits in when the block
        // exists and at bit zero otherwise.
        bitCount += stream.ReadUnsignedInt(bitCount, 8, ref general_level_idc, "general_level_idc");

        // Sized to maxNumSubLayersMinus1 + 1 entries, while the loop below fills only indices
        // below maxNumSubLayersMinus1, so the last entry keeps zero.
        sub_layer_profile_present_flag = new byte[maxNumSubLayersMinus1 + 1];
        sub_layer_level_present_flag = new byte[maxNumSubLayersMinus1 + 1];

        // The present flags for all sub-layers are read up front, before any sub-layer body,
        // because the bodies that follow are gated by them.
        for (j = 0; j < (int)maxNumSubLayersMinus1; j++)
        {
            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_profile_present_flag[j], "sub_layer_profile_present_flag");
            bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_level_present_flag[j], "sub_layer_level_present_flag");
        }

        // After the flag pairs the syntax pads with 2-bit reserved values up to eight slots, so
        // flags and padding together take 16 bits. For example, maxNumSubLayersMinus1 = 3 gives 6
        // flag bits plus five 2-bit padding values, 10 more bits. With no extra sub-layers nothing
        // is read here.
        if (maxNumSubLayersMinus1 > 0)
        {
            reserved_zero_2bits = new uint[8];

            for (j = (int)maxNumSubLayersMinus1; j < 8; j++)
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 2, ref reserved_zero_2bits[j], "reserved_zero_2bits");
            }
        }

        // Every per-sub-layer array gets one slot per index up to and including
        // maxNumSubLayersMinus1. Entries for sub-layers whose data is absent therefore read as
        // zero rather than keeping values from an earlier Read.
        sub_layer_profile_space = new uint[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_tier_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_profile_idc = new uint[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_profile_compatibility_flag = new byte[(int)maxNumSubLayersMinus1 + 1][];
        sub_layer_progressive_source_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_interlaced_source_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_non_packed_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_frame_only_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_max_12bit_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_max_10bit_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_max_8bit_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_max_422chroma_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_max_420chroma_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_max_monochrome_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_intra_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_one_picture_only_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_lower_bit_rate_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_max_14bit_constraint_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_reserved_zero_33bits = new ulong[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_reserved_zero_34bits = new ulong[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_reserved_zero_7bits = new uint[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_reserved_zero_35bits = new ulong[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_reserved_zero_43bits = new ulong[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_inbld_flag = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_reserved_zero_bit = new byte[(int)maxNumSubLayersMinus1 + 1];
        sub_layer_level_idc = new uint[(int)maxNumSubLayersMinus1 + 1];

        // Each sub-layer repeats the general layout at index j: an optional profile block gated by
        // its own present flag, then an optional level byte, both chosen by the flags read
        // earlier.
        for (j = 0; j < (int)maxNumSubLayersMinus1; j++)
        {
            if (sub_layer_profile_present_flag[j] != 0)
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 2, ref sub_layer_profile_space[j], "sub_layer_profile_space");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_tier_flag[j], "sub_layer_tier_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 5, ref sub_layer_profile_idc[j], "sub_layer_profile_idc");

                // Allocated only inside this branch, so the compatibility entry for a sub-layer
                // without profile data is null; code reading the jagged array must check for that.
                sub_layer_profile_compatibility_flag[j] = new byte[32];
                for (i = 0; i < 32; i++)
                {
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_profile_compatibility_flag[j][i], "sub_layer_profile_compatibility_flag");
                }

                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_progressive_source_flag[j], "sub_layer_progressive_source_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_interlaced_source_flag[j], "sub_layer_interlaced_source_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_non_packed_constraint_flag[j], "sub_layer_non_packed_constraint_flag");
                bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_frame_only_constraint_flag[j], "sub_layer_frame_only_constraint_flag");

                // Same three-way choice as the general block, tested on this sub-layer's idc and
                // compatibility bits. Every path again takes 43 bits, so the inbld or reserved bit
                // that follows stays aligned.
                if (sub_layer_profile_idc[j] == 4 || sub_layer_profile_compatibility_flag[j][4] != 0 ||
                    sub_layer_profile_idc[j] == 5 || sub_layer_profile_compatibility_flag[j][5] != 0 ||
                    sub_layer_profile_idc[j] == 6 || sub_layer_profile_compatibility_flag[j][6] != 0 ||
                    sub_layer_profile_idc[j] == 7 || sub_layer_profile_compatibility_flag[j][7] != 0 ||
                    sub_layer_profile_idc[j] == 8 || sub_layer_profile_compatibility_flag[j][8] != 0 ||
                    sub_layer_profile_idc[j] == 9 || sub_layer_profile_compatibility_flag[j][9] != 0 ||
                    sub_layer_profile_idc[j] == 10 || sub_layer_profile_compatibility_flag[j][10] != 0)
                {
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_max_12bit_constraint_flag[j], "sub_layer_max_12bit_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_max_10bit_constraint_flag[j], "sub_layer_max_10bit_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_max_8bit_constraint_flag[j], "sub_layer_max_8bit_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_max_422chroma_constraint_flag[j], "sub_layer_max_422chroma_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_max_420chroma_constraint_flag[j], "sub_layer_max_420chroma_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_max_monochrome_constraint_flag[j], "sub_layer_max_monochrome_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_intra_constraint_flag[j], "sub_layer_intra_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_one_picture_only_constraint_flag[j], "sub_layer_one_picture_only_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_lower_bit_rate_constraint_flag[j], "sub_layer_lower_bit_rate_constraint_flag");

                    // Splits the remaining 34 bits into the 14-bit flag plus 33 reserved bits, or
                    // into 34 reserved bits, exactly as in the general block.
                    if (sub_layer_profile_idc[j] == 5 || sub_layer_profile_compatibility_flag[j][5] != 0 ||
                        sub_layer_profile_idc[j] == 9 || sub_layer_profile_compatibility_flag[j][9] != 0 ||
                        sub_layer_profile_idc[j] == 10 || sub_layer_profile_compatibility_flag[j][10] != 0)
                    {
                        bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_max_14bit_constraint_flag[j], "sub_layer_max_14bit_constraint_flag");
                        bitCount += stream.ReadUnsignedInt(bitCount, 33, ref sub_layer_reserved_zero_33bits[j], "sub_layer_reserved_zero_33bits");
                    }
                    else
                    {
                        bitCount += stream.ReadUnsignedInt(bitCount, 34, ref sub_layer_reserved_zero_34bits[j], "sub_layer_reserved_zero_34bits");
                    }
                }
                else if (sub_layer_profile_idc[j] == 2 || sub_layer_profile_compatibility_flag[j][2] != 0)
                {
                    // For idc 2 this reads 7 + 1 + 35 = 43 bits and writes the same
                    // one-picture-only slot as the wider branch.
                    bitCount += stream.ReadUnsignedInt(bitCount, 7, ref sub_layer_reserved_zero_7bits[j], "sub_layer_reserved_zero_7bits");
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_one_picture_only_constraint_flag[j], "sub_layer_one_picture_only_constraint_flag");
                    bitCount += stream.ReadUnsignedInt(bitCount, 35, ref sub_layer_reserved_zero_35bits[j], "sub_layer_reserved_zero_35bits");
                }
                else
                {
                    bitCount += stream.ReadUnsignedInt(bitCount, 43, ref sub_layer_reserved_zero_43bits[j], "sub_layer_reserved_zero_43bits");
                }

                // One bit, named sub_layer_inbld_flag or sub_layer_reserved_zero_bit by the same
                // idc and compatibility test used for the general block.
                if ((sub_layer_profile_idc[j] >= 1 && sub_layer_profile_idc[j] <= 5) ||
                    sub_layer_profile_idc[j] == 9 || sub_layer_profile_compatibility_flag[j][1] != 0 ||
                    sub_layer_profile_compatibility_flag[j][2] != 0 || sub_layer_profile_compatibility_flag[j][3] != 0 ||
                    sub_layer_profile_compatibility_flag[j][4] != 0 || sub_layer_profile_compatibility_flag[j][5] != 0 ||
                    sub_layer_profile_compatibility_flag[j][9] != 0)
                {
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_inbld_flag[j], "sub_layer_inbld_flag");
                }
                else
                {
                    bitCount += stream.ReadUnsignedInt(bitCount, 1, ref sub_layer_reserved_zero_bit[j], "sub_layer_reserved_zero_bit");
                }
            }

            // The level byte depends only on its own present flag, so a sub-layer may carry a
            // level without a profile or the reverse; when the byte is absent its level entry
            // stays zero.
            if (sub_layer_level_present_flag[j] != 0)
            {
                bitCount += stream.ReadUnsignedInt(bitCount, 8, ref sub_layer_level_idc[j], "sub_layer_level_idc");
            }
        }

        // The sum of all widths read, for example 96 bits for a present profile block with no
        // extra sub-layers.
        return bitCount;
    }
}
