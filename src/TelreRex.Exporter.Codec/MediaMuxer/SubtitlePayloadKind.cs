namespace TelreRex.Exporter.Codec.MediaMuxer;

/// <summary>What a subtitle packet holds.</summary>
internal enum SubtitlePayloadKind
{
    /// <summary>A movtext sample, already framed: [uint16 BE byte length][UTF-8 text].</summary>
    Tx3gRaw,

    /// <summary>Plain UTF-8 text, which the track frames.</summary>
    PlainText,
}
