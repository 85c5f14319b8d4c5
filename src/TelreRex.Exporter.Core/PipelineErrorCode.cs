/*
 * Failure categories; Unknown is zero and is used when no block-name rule matches.
 */
namespace TelreRex.Exporter.Core;

public enum PipelineErrorCode
{
    Unknown = 0,

    ConnectionFailed = 1,

    NoFrames = 2,

    DecodingFailed = 3,

    EncodingFailed = 4,

    MuxingFailed = 5,

    UploadFailed = 6,

    FilterFailed = 7,

    VideoTranscodingFailed = 8
}
