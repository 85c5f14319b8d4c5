/*
 * Translates between Microsoft.Extensions.Logging levels and FFmpeg's numeric log levels in both
 * directions. It also reads the most verbose level an ILogger has enabled, which Logger uses as
 * its own threshold.
 */
using System;
using FFmpeg.AutoGen;
using Microsoft.Extensions.Logging;

namespace TelreRex.Exporter.Codec.Utils;

static class LogExtension
{
    internal static int Convert(this LogLevel level)
    {
        // Levels outside the listed ones fall back to AV_LOG_QUIET, the same as LogLevel.None.
        return level switch
        {
            LogLevel.Trace => ffmpeg.AV_LOG_TRACE,
            LogLevel.Debug => ffmpeg.AV_LOG_DEBUG,
            LogLevel.Information => ffmpeg.AV_LOG_INFO,
            LogLevel.Warning => ffmpeg.AV_LOG_WARNING,
            LogLevel.Error => ffmpeg.AV_LOG_ERROR,
            LogLevel.Critical => ffmpeg.AV_LOG_FATAL,
            LogLevel.None => ffmpeg.AV_LOG_QUIET,
            _ => ffmpeg.AV_LOG_QUIET,
        };
    }

    /// <summary>
    /// FFmpeg's verbose level has no counterpart and folds into Debug, so Debug converted back
    /// gives AV_LOG_DEBUG, not verbose. Any other value maps to None.
    /// </summary>
    internal static LogLevel Convert(this int level)
    {
        return level switch
        {
            ffmpeg.AV_LOG_QUIET => LogLevel.None,
            ffmpeg.AV_LOG_TRACE => LogLevel.Trace,
            ffmpeg.AV_LOG_DEBUG => LogLevel.Debug,
            ffmpeg.AV_LOG_VERBOSE => LogLevel.Debug,
            ffmpeg.AV_LOG_INFO => LogLevel.Information,
            ffmpeg.AV_LOG_WARNING => LogLevel.Warning,
            ffmpeg.AV_LOG_ERROR => LogLevel.Error,
            ffmpeg.AV_LOG_FATAL => LogLevel.Critical,
            _ => LogLevel.None,
        };
    }
    internal static LogLevel GetLogLevel(this ILogger logger)
    {
        // Probes from Trace upward and returns the first enabled level. A logger with a Warning
        // minimum gives Warning, and one with nothing enabled gives None.
        if (logger.IsEnabled(LogLevel.Trace))
            return LogLevel.Trace;
        else if (logger.IsEnabled(LogLevel.Debug))
            return LogLevel.Debug;
        else if (logger.IsEnabled(LogLevel.Information))
            return LogLevel.Information;
        else if (logger.IsEnabled(LogLevel.Warning))
            return LogLevel.Warning;
        else if (logger.IsEnabled(LogLevel.Error))
            return LogLevel.Error;
        else if (logger.IsEnabled(LogLevel.Critical))
            return LogLevel.Critical;
        else
            return LogLevel.None;
    }
}
