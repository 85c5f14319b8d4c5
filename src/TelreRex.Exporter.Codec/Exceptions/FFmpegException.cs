/*
 * Exception for FFmpeg failures, whose message adds a numeric error code and its decoded text to
 * optional caller text.
 */
using TelreRex.Exporter.Codec.Common;

namespace TelreRex.Exporter.Codec.Exceptions;

[Serializable]
public class FFmpegException : Exception
{
    private readonly int? _errorCode;
    private readonly string _message;

    public FFmpegException(int errorCode) : base(CreateMessage(errorCode))
    {
        _errorCode = errorCode;
        _message = CreateMessage(errorCode);
    }

    public FFmpegException(string message) : base(message)
    {
        _message = message;
    }

    /// <summary>
    /// For the message "Failed to open" and code c, the base message reads "Failed to open. Error
    /// code: c, " plus the decoded text, while _message keeps only the decoded text.
    /// </summary>
    public FFmpegException(string message, int errorCode) : base(CreateMessage(message, errorCode))
    {
        _errorCode = errorCode;
        _message = FfmpegUtils.DecodeMessage(errorCode);
    }

    private static string CreateMessage(string msg, int errCode) =>
        $"{msg}. Error code: {errCode}, {FfmpegUtils.DecodeMessage(errCode)}";

    private static string CreateMessage(int errCode) =>
        $"Error code: {errCode}, {FfmpegUtils.DecodeMessage(errCode)}";
}
