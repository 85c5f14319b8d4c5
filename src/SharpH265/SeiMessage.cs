/*
 * Reads the header of one SEI message, its payload type and size, then parses the payload with
 * SeiPayload and hands it to the H265Context.
 */
using System;
using System.Collections.Generic;
using SharpH26X;

namespace SharpH265;

public class SeiMessage : IItuSerializable
{
    private Dictionary<int, uint> ff_byte = new Dictionary<int, uint>();
    private uint last_payload_type_byte;
    private uint last_payload_size_byte;

    private SeiPayload sei_payload;

    public int HasMoreRbspData { get; set; }
    public int[] ReadNextBits { get; set; }

    public SeiMessage()
    {
    }
    public ulong Read(IItuContext context, ItuStream stream)
    {
        if (!(context is H265Context h265Context))
        {
            throw new ArgumentException("Context should be of type H265Context");
        }

        ulong bitCount = 0;

        uint payloadType = 0;
        // k counts across both loops, so every 0xFF byte gets its own key in ff_byte.
        int k = -1;
        uint payloadSize = 0;

        payloadType = 0U;
        // Each 0xFF byte peeked ahead adds 255 and is then consumed, and the first other byte ends
        // the value, so bytes FF FF 05 give a type of 515.
        while (stream.ReadNextBits(this, 8) == 0xFF)
        {
            k++;
            bitCount += stream.ReadFixed(bitCount, 8, k, ff_byte, "ff_byte");
            payloadType += 255;
        }

        bitCount += stream.ReadUnsignedInt(bitCount, 8, ref last_payload_type_byte, "last_payload_type_byte");
        payloadType += last_payload_type_byte;

        payloadSize = 0U;
        while (stream.ReadNextBits(this, 8) == 0xFF)
        {
            k++;
            bitCount += stream.ReadFixed(bitCount, 8, k, ff_byte, "ff_byte");
            payloadSize += 255;
        }

        bitCount += stream.ReadUnsignedInt(bitCount, 8, ref last_payload_size_byte, "last_payload_size_byte");
        payloadSize += last_payload_size_byte;

        // The payload starts right after the last size byte; this position is marked before
        // SeiPayload reads it.
        stream.MarkCurrentBitsPosition();
        sei_payload = new SeiPayload(payloadType, payloadSize);
        bitCount += stream.ReadClass<SeiPayload>(bitCount, context, sei_payload, "sei_payload");
        h265Context.SetSeiPayload(sei_payload);
        return bitCount;
    }
}
