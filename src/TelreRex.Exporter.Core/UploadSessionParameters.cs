/*
 * Request for OpenUploadAsync: host, port, Inn, channel, start and end positions, and optional raw
 * JSON meta, each bound to a fixed lower-case JSON name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelreRex.Exporter.Core;

public record UploadSessionParameters(
    [property: JsonPropertyName("host")] string Host,
    [property: JsonPropertyName("port")] ushort Port,
    [property: JsonPropertyName("inn")] string Inn,
    [property: JsonPropertyName("channel")] int Channel,
    [property: JsonPropertyName("start_position")]
    DateTime StartPosition,
    [property: JsonPropertyName("end_position")]
    DateTime EndPosition,
    [property: JsonPropertyName("meta")] JsonElement? Meta);
