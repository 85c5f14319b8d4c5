/*
 * Read picks a message class from payloadType and reads it through ItuStream.ReadClass, leaving
 * the instance in Message. It then reads and discards bits until payloadSize bytes are used up,
 * and returns the total bit count. Types outside the switch, such as 0 to 136, 152 and 153, get
 * ReservedSeiMessage.
 */
using System;
using SharpH26X;

namespace SharpH265;

// sei_payload(payloadType, payloadSize): the Annex D message of that type; a type with no class here is read as reserved.
public class SeiPayload : IItuSerializable
{
    /// <summary>
    /// Set only by the constructor; the size is in bytes.
    /// </summary>
    private uint payloadType;
    private uint payloadSize;

    public IItuSerializable Message { get; private set; }
    public uint PayloadType { get => payloadType; }

    public int HasMoreRbspData { get; set; }
    public int[] ReadNextBits { get; set; }

    public SeiPayload(uint payloadType, uint payloadSize)
    {
        this.payloadType = payloadType;
        this.payloadSize = payloadSize;
    }

    public ulong Read(IItuContext context, ItuStream stream)
    {
        Message = payloadType switch
        {
            137 => new MasteringDisplayColourVolume(payloadSize),
            138 => new SegmentedRectFramePackingArrangement(payloadSize),
            139 => new TemporalMotionConstrainedTileSets(payloadSize),
            140 => new ChromaResamplingFilterHint(payloadSize),
            141 => new KneeFunctionInfo(payloadSize),
            142 => new ColourRemappingInfo(payloadSize),
            143 => new DeinterlacedFieldIdentification(payloadSize),
            144 => new ContentLightLevelInfo(payloadSize),
            145 => new DependentRapIndication(payloadSize),
            146 => new CodedRegionCompletion(payloadSize),
            147 => new AlternativeTransferCharacteristics(payloadSize),
            148 => new AmbientViewingEnvironment(payloadSize),
            149 => new ContentColourVolume(payloadSize),
            150 => new EquirectangularProjection(payloadSize),
            151 => new CubemapProjection(payloadSize),
            154 => new SphereRotation(payloadSize),
            155 => new RegionwisePacking(payloadSize),
            156 => new OmniViewport(payloadSize),
            157 => new RegionalNesting(payloadSize),
            158 => new MctsExtractionInfoSets(payloadSize),
            159 => new MctsExtractionInfoNesting(payloadSize),
            _ => new ReservedSeiMessage(payloadSize),
        };

        // The code treats the return value as the number of bits the message consumed.
        ulong bitCount = stream.ReadClass(0, context, Message, "sei_message");

        // What the message leaves unread of its payloadSize bytes (extension data, alignment) is skipped.
        ulong payloadBits = (ulong)payloadSize * 8;
        ulong skipped = 0;
        // Reads the rest in chunks of at most 64 bits: a payloadSize of 20 is 160 bits, and after
        // 100 bits of message it reads 60 more once. If the message read past payloadBits, nothing
        // is skipped, and the count returned exceeds it.
        while (bitCount < payloadBits)
        {
            bitCount += stream.ReadUnsignedIntVariable(bitCount, Math.Min(payloadBits - bitCount, 64), ref skipped, "reserved_payload_extension_data");
        }

        return bitCount;
    }
}
