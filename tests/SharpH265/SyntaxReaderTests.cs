using SharpH265;
using SharpH26X;

namespace TelreRex.Exporter.Tests.SharpH265;

public class SyntaxReaderTests
{
    private static ItuStream Stream(byte[] rbsp) => new(new MemoryStream(rbsp));

    private static BitWriter MasteringDisplay(BitWriter w)
    {
        // Type 137 with size 24: 8 16-bit chromaticity values and 2 32-bit luminances make 16 + 8
        // = 24 bytes.
        w.U(8, 137).U(8, 24);
        for (int i = 0; i < 6; i++)
            w.U(16, (ulong)(1000 + i));
        return w.U(16, 15635).U(16, 16450).U(32, 10000000).U(32, 50);
    }

    [Fact]
    public void ReadsTwoSeiMessagesOfOneRbsp()
    {
        var w = MasteringDisplay(new BitWriter());
        w.U(8, 144).U(8, 4).U(16, 1000).U(16, 400); // content light level
        var stream = Stream(w.ToArray());
        var context = new H265Context();

        var first = new SeiMessage().Read(context, stream);
        // Read returns the bits consumed: 16 for the type and size bytes plus the payload.
        Assert.Equal(16UL + 24 * 8, first);
        Assert.IsType<MasteringDisplayColourVolume>(context.SeiPayload.Message);

        var second = new SeiMessage().Read(context, stream);
        Assert.Equal(16UL + 4 * 8, second);
        Assert.Equal(144U, context.SeiPayload.PayloadType);
        Assert.IsType<ContentLightLevelInfo>(context.SeiPayload.Message);
        // Only the trailing 0x80 is left after both messages.
        Assert.Equal(0x80U, stream.ReadNextBits(new SeiMessage(), 8)); // rbsp_trailing_bits
    }

    [Fact]
    public void ReadsLargePayloadTypesAndUnknownTypesAsReservedAndDropsEmulationPrevention()
    {
        // payloadType 255 + 45 = 300 (ff_byte), 3 bytes holding 00 00 01: the RBSP carries 00 00 03 01.
        var w = new BitWriter().U(8, 0xFF).U(8, 45).U(8, 3).Bytes(0, 0, 1);
        // then a type 001 has no class for (152), whose 2 bytes are read as reserved, then light level.
        w.U(8, 152).U(8, 2).Bytes(0xAB, 0xCD).U(8, 144).U(8, 4).U(16, 1000).U(16, 400);
        var rbsp = w.ToArray().ToList();
        // Index 5 falls between 00 00 and 01, which is where an emulation prevention byte goes.
        rbsp.Insert(5, 0x03);
        var stream = Stream([.. rbsp]);
        var context = new H265Context();

        // 24 header bits (FF, 45, 3) plus 3 payload bytes. The inserted 03 is not counted.
        Assert.Equal(24UL + 24, new SeiMessage().Read(context, stream));
        Assert.Equal(300U, context.SeiPayload.PayloadType);
        Assert.IsType<ReservedSeiMessage>(context.SeiPayload.Message);

        Assert.Equal(16UL + 16, new SeiMessage().Read(context, stream));
        Assert.IsType<ReservedSeiMessage>(context.SeiPayload.Message);

        new SeiMessage().Read(context, stream);
        Assert.IsType<ContentLightLevelInfo>(context.SeiPayload.Message);
    }

    [Fact]
    public void SkipsWhatAMessageLeavesUnreadOfItsPayload()
    {
        // A light level message whose payloadSize (6) holds 2 bytes of extension data.
        var w = new BitWriter().U(8, 144).U(8, 6).U(16, 1000).U(16, 400).Bytes(0x12, 0x34);
        w.U(8, 147).U(8, 1).U(8, 16); // alternative transfer characteristics
        var stream = Stream(w.ToArray());
        var context = new H265Context();

        // The whole payloadSize of 6 bytes is consumed, not only the 4 the message reads.
        Assert.Equal(16UL + 48, new SeiMessage().Read(context, stream));
        new SeiMessage().Read(context, stream);
        Assert.IsType<AlternativeTransferCharacteristics>(context.SeiPayload.Message);
    }

    [Fact]
    public void ReadsAMessageInsideARegionalNesting()
    {
        var inner = MasteringDisplay(new BitWriter());
        // The body is 120 bits, a whole 15 bytes.
        var body = new BitWriter().U(16, 7).U(8, 1) // id, one region
            .U(8, 0).U(16, 0).U(16, 64).U(16, 0).U(16, 32)
            .U(8, 0) // num_sei_messages_in_regional_nesting_minus1
            .U(8, 1).U(8, 0); // one region for the message: region 0
        // 15 body bytes plus 26 bytes of inner message (header and payload) give size 41.
        int size = (body.BitCount + inner.BitCount) / 8;
        var w = new BitWriter().U(8, 157).U(8, (ulong)size);
        // Slicing drops the trailing byte from the header and the body, so only the inner message
        // keeps it.
        var bytes = w.ToArray()[..2].Concat(body.ToArray()[..(body.BitCount / 8)]).Concat(inner.ToArray()).ToArray();
        var context = new H265Context();

        Assert.Equal(16UL + (ulong)size * 8, new SeiMessage().Read(context, Stream(bytes)));
        Assert.IsType<RegionalNesting>(context.SeiPayload.Message);
    }

    [Fact]
    public void ReadsColourRemappingPostLutValuesAtTheOutputBitDepth()
    {
        // id 0, not cancelled, no signal info, 8-bit input, 10-bit output, empty pre-LUTs, no matrix.
        var w = new BitWriter().Ue(0).U(1, 0).U(1, 0).U(1, 0).U(8, 8).U(8, 10).U(8, 0).U(8, 0).U(8, 0).U(1, 0);
        // Output depth 10 rounds up to whole bytes, (10 + 7) >> 3 << 3 = 16 bits per value. Input
        // depth 8 stays 8.
        w.U(8, 1).U(16, 0).U(16, 0).U(16, 1023).U(16, 1023).U(8, 0).U(8, 0); // post-LUT: two 16-bit pivots

        // Consuming every written bit shows the post-LUT was read at 16 bits.
        Assert.Equal((ulong)w.BitCount, new ColourRemappingInfo(16).Read(new H265Context(), Stream(w.ToArray())));
    }

    [Fact]
    public void ReadsProfileTierLevelWithSubLayers()
    {
        // general: space 0, tier 0, Main (1), compatible with 1 and 2, progressive + frame only, 43 + 1 zero bits.
        var w = new BitWriter().U(2, 0).U(1, 0).U(5, 1).U(32, 0x60000000).U(4, 0b1001).U(43, 0).U(1, 0).U(8, 93);
        // 0x60000000 sets compatibility flags 1 and 2. In 0b1001 the first and last bits are the
        // progressive and frame-only flags.
        w.U(2, 0b11).U(2, 0b01); // sub-layer 0: profile and level, sub-layer 1: level only
        // The 2-bit alignment pairs fill the sub-layer slots after the two used, from 2 to 7.
        for (int j = 2; j < 8; j++)
            w.U(2, 0);
        w.U(2, 0).U(1, 0).U(5, 1).U(32, 0x40000000).U(4, 0).U(43, 0).U(1, 0).U(8, 60); // sub-layer 0
        w.U(8, 90); // sub-layer 1 level
        var ptl = new ProfileTierLevel(1, 2);

        Assert.Equal((ulong)w.BitCount, ptl.Read(new H265Context(), Stream(w.ToArray())));
        Assert.Equal(1U, ptl.GeneralProfileIdc);
        Assert.Equal(93U, ptl.GeneralLevelIdc);
        Assert.Equal(1, ptl.GeneralProfileCompatibilityFlag[1]);
        Assert.Equal(1, ptl.GeneralProfileCompatibilityFlag[2]);
        Assert.Equal(1, ptl.GeneralProgressiveSourceFlag);
        Assert.Equal(1, ptl.GeneralFrameOnlyConstraintFlag);
    }

    [Fact]
    public void DerivesNumDeltaPocsOfPredictedStRefPicSets()
    {
        var context = new H265Context();
        // With 3 sets in the SPS, index 3 is read as a slice-header set.
        context.SeqParameterSetRbsp.NumShortTermRefPicSets = 3;

        // Set 0: S0 = {-1, -3}, S1 = {+2}, all used.
        var w = new BitWriter().Ue(2).Ue(1).Ue(0).U(1, 1).Ue(1).U(1, 1).Ue(1).U(1, 1);
        // Set 1 from set 0, deltaRps = -1: the 4 entries (S0, S0, S1, deltaRps) kept, the S1 one unused.
        w.U(1, 1).U(1, 1).Ue(0).U(1, 1).U(1, 1).U(1, 0).U(1, 1).U(1, 1);
        // Set 2 from set 1 (the SPS set before it), deltaRps = +1: 5 entries, all used.
        w.U(1, 1).U(1, 0).Ue(0).U(1, 1).U(1, 1).U(1, 1).U(1, 1).U(1, 1);
        // Slice header set 3 from set 0 (delta_idx_minus1 = 2), deltaRps = +1, drops -1 and +2.
        w.U(1, 1).Ue(2).U(1, 0).Ue(0).U(1, 0).U(1, 0).U(1, 1).U(1, 0).U(1, 0).U(1, 0).U(1, 1);
        var stream = Stream(w.ToArray());

        // Sets are read in order, because each predicted set uses the values already stored in
        // context.
        for (ulong idx = 0; idx <= 3; idx++)
            new StRefPicSet(idx).Read(context, stream);

        Assert.Equal(3UL, context.NumDeltaPocs[0]);
        // Set 0 {-1, -3, +2} shifted by -1 gives -2, -4 and +1, and deltaRps adds -1.
        Assert.Equal([-1L, -2, -4], context.DeltaPocS0[1]);
        Assert.Equal([1L], context.DeltaPocS1[1]);
        Assert.Equal(4UL, context.NumDeltaPocs[1]);
        // Set 1 {-1, -2, -4, +1} shifted by +1 gives 0, -1, -3 and +2. The 0 is not kept, and
        // deltaRps adds +1.
        Assert.Equal([-1L, -3], context.DeltaPocS0[2]);
        Assert.Equal([1L, 2], context.DeltaPocS1[2]);
        // 3 - (2 + 1) = 0.
        Assert.Equal(0UL, context.RefRpsIdx);
        // Set 0 shifted by +1 gives 0, -2 and +3. Only -2 is kept, with the +1 from deltaRps.
        Assert.Equal([-2L], context.DeltaPocS0[3]);
        Assert.Equal([1L], context.DeltaPocS1[3]);
        Assert.Equal(2UL, context.NumDeltaPocs[3]);
        // ToArray's stop bit follows the last set.
        Assert.Equal(1U, stream.ReadNextBits(new StRefPicSet(0), 1)); // the stop bit comes next
    }
}
