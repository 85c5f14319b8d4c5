/*
 * Process-wide static logging sink for the codec layer. By default it prints colored lines to the
 * console, filtered by a minimum level. After SetExternalLogger is called, every message goes to
 * that ILogger instead, and the console path and its filter are skipped. The level, the logger and
 * the saved console colors are static state shared by all callers.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace TelreRex.Exporter.Codec.Utils;

static class Logger
{
    /// <summary>
    /// Minimum level for the console path. SetExternalLogger overwrites it with the injected
    /// logger's lowest enabled level.
    /// </summary>
    static private LogLevel _logLevel = LogLevel.Information;
    static private ILogger? _logger = null;
    static private readonly Dictionary<LogLevel, string> LogLevels = new Dictionary<LogLevel, string>();
    /// <summary>
    /// Captured once when the type initializes, so each line can restore the colors after painting
    /// its prefix.
    /// </summary>
    private static readonly ConsoleColor DefaultForegroundColor = Console.ForegroundColor;
    private static readonly ConsoleColor DefaultBackgroundColor = Console.BackgroundColor;
    /// <summary>
    /// Builds three-letter tags for Trace through Critical. LogLevel.None gets no entry.
    /// </summary>
    static Logger()
    {
        // populate LogLevel dictionary
        foreach (LogLevel logLevel in Enum.GetValues(typeof(LogLevel)))
        {
            switch (logLevel)
            {
                case LogLevel.Trace:
                    LogLevels.Add(logLevel, "TRC");
                    break;
                case LogLevel.Debug:
                    LogLevels.Add(logLevel, "DBG");
                    break;
                case LogLevel.Information:
                    LogLevels.Add(logLevel, "INF");
                    break;
                case LogLevel.Warning:
                    LogLevels.Add(logLevel, "WRN");
                    break;
                case LogLevel.Error:
                    LogLevels.Add(logLevel, "ERR");
                    break;
                case LogLevel.Critical:
                    LogLevels.Add(logLevel, "CRT");
                    break;
            }
        }

    }

    static internal void SetExternalLogger(ILogger logger)
    {
        _logger = logger;
        // Keeping _logLevel in sync makes GetLogLevel report the injected logger's threshold.
        _logLevel = _logger.GetLogLevel();
    }

    internal static void SetLogLevel(LogLevel level)
    {
        _logLevel = level;
    }

    internal static LogLevel GetLogLevel()
    {
        return _logLevel;
    }

    internal static void Log(string msg, LogLevel logLevel)
    {
        if (_logger is not null)
        {
            // Use external ILogger instead
            _logger.Log(logLevel, msg);
            return;
        }

        // Lower values are more verbose. With the default Information, a Debug message is dropped
        // because Debug (1) is below Information (2).
        if (logLevel >= _logLevel)
        {
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write($"[{DateTime.Now:HH:mm:ss.fff} ");
            Console.ForegroundColor = ConsoleColor.White;
            // Only the level tag gets a background color. It is reset right after, so the message
            // prints in the captured default colors.
            Console.BackgroundColor = GetBackgroundColor(logLevel);
            Console.Write(LogLevels[logLevel] ?? "");
            Console.BackgroundColor = DefaultBackgroundColor;
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write("] ");
            Console.ForegroundColor = DefaultForegroundColor;
            Console.WriteLine(msg);
        }
    }

    private static ConsoleColor GetBackgroundColor(LogLevel logLevel)
    {
        return logLevel switch
        {
            LogLevel.Trace => ConsoleColor.DarkGray,
            LogLevel.Debug => ConsoleColor.DarkGray,
            LogLevel.Information => ConsoleColor.DarkBlue,
            LogLevel.Warning => ConsoleColor.DarkYellow,
            LogLevel.Error => ConsoleColor.DarkRed,
            LogLevel.Critical => ConsoleColor.DarkRed,
            _ => DefaultBackgroundColor,
        };
    }
}
