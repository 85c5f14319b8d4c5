/*
 * Records one failed pipeline block as a name, an error code, a message, a time and a root-cause
 * flag. FromException builds it from an exception, letting InferErrorCode pick the code from the
 * block name, the exception chain and, for setup blocks, the message.
 */
namespace TelreRex.Exporter.Core;

public record PipelineError(
    string BlockName,
    PipelineErrorCode Code,
    string Message,
    DateTime Timestamp,
    bool IsRootCause = false)
{
    public string BlockName { get; } = BlockName;
    public PipelineErrorCode Code { get; } = Code;
    public string Message { get; } = Message;
    public DateTime Timestamp { get; } = Timestamp;
    public bool IsRootCause { get; } = IsRootCause;

    /// <summary>
    /// Checks run in order and the first match wins, all as case-insensitive substrings, so a block
    /// named "DecoderMuxer" maps to DecodingFailed.
    /// </summary>
    public static PipelineErrorCode InferErrorCode(string blockName, Exception exception)
    {
        var message = exception.Message;

        var isSetupBlock = blockName.Contains("ArchiveConnection", StringComparison.OrdinalIgnoreCase)
                          || blockName.Contains("PipelineSetup", StringComparison.OrdinalIgnoreCase);

        // Network failures outside setup blocks are UploadFailed whatever the block name, e.g. an
        // IOException thrown in a Muxer block.
        if (!isSetupBlock && IsNetworkException(exception))
            return PipelineErrorCode.UploadFailed;

        // A setup failure is NoFrames only when its message holds "No frames"; any other, network
        // failures included, is ConnectionFailed.
        if (isSetupBlock)
        {
            if (message.Contains("No frames", StringComparison.OrdinalIgnoreCase))
                return PipelineErrorCode.NoFrames;
            return PipelineErrorCode.ConnectionFailed;
        }

        if (blockName.Contains("Decoder", StringComparison.OrdinalIgnoreCase)
            || blockName.Contains("AudioTranscode", StringComparison.OrdinalIgnoreCase))
            return PipelineErrorCode.DecodingFailed;
        if (blockName.Contains("VideoTranscode", StringComparison.OrdinalIgnoreCase))
            return PipelineErrorCode.VideoTranscodingFailed;
        if (blockName.Contains("Encoder", StringComparison.OrdinalIgnoreCase))
            return PipelineErrorCode.EncodingFailed;
        if (blockName.Contains("Muxer", StringComparison.OrdinalIgnoreCase))
            return PipelineErrorCode.MuxingFailed;
        if (blockName.Contains("Filter", StringComparison.OrdinalIgnoreCase)
            || blockName.Contains("Watermark", StringComparison.OrdinalIgnoreCase))
            return PipelineErrorCode.FilterFailed;
        if (blockName.Contains("Upload", StringComparison.OrdinalIgnoreCase)
            || blockName.Contains("Session", StringComparison.OrdinalIgnoreCase))
            return PipelineErrorCode.UploadFailed;
        return PipelineErrorCode.Unknown;
    }

    private static bool IsNetworkException(Exception exception)
    {
        // Walks the whole InnerException chain, so a network error wrapped in another exception
        // still counts.
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            if (current is System.Net.Http.HttpRequestException
                or System.Net.Sockets.SocketException
                or System.IO.IOException
                or TimeoutException)
                return true;

            // A TaskCanceledException counts only when its direct inner exception is a
            // TimeoutException, so plain cancellation is not a network failure.
            if (current is TaskCanceledException { InnerException: TimeoutException })
                return true;
        }

        return false;
    }

    public static PipelineError FromException(
        string blockName,
        Exception exception,
        bool isRootCause = false)
        => new(blockName, InferErrorCode(blockName, exception), exception.Message, DateTime.UtcNow, isRootCause);
}
