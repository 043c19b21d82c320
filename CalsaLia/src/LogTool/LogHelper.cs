/*
 * Routes the app's logging to one NLog logger named "Companion". Debug, Info, Warn and Error
 * format their message and pass it to LogMessage, which maps the app's LogLevel onto the matching
 * NLog call. Exception logs an exception at error level. DebugMethodEnter and DebugMethodExit log
 * the caller's member name.
 */
using System;
using System.Runtime.CompilerServices;
using NLog;

namespace CalsaLia.LogTool
{
    /// <summary>
    /// Inside this namespace, LogLevel means this enum, not NLog's class of the same name.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    /// <summary>
    /// Writes the app's log through NLog (NLog.config: %LOCALAPPDATA%\Dratavia\Companion\).
    /// A message is formatted only when arguments are given: many callers pass text that is already formatted.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// One logger for the whole app; NLog configuration rules pick it by this name.
        /// </summary>
        private static readonly Logger logger = LogManager.GetLogger("Companion");

        #region Logging

        public static void Debug(string format, params object[] args)
        {
            LogMessage(LogLevel.Debug, Format(format, args));
        }

        public static void Info(string format, params object[] args)
        {
            LogMessage(LogLevel.Info, Format(format, args));
        }

        public static void Warn(string format, params object[] args)
        {
            LogMessage(LogLevel.Warn, Format(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            LogMessage(LogLevel.Error, Format(format, args));
        }

        /// <summary>
        /// ex must not be null because ex.Message is read. Passing ex itself lets the NLog layout
        /// include the stack trace.
        /// </summary>
        public static void Exception(Exception ex)
        {
            logger.Error(ex, ex.Message);
        }

        /// <summary>
        /// The compiler fills in the caller's name, so a call from Dispose logs "Enter Dispose".
        /// </summary>
        public static void DebugMethodEnter([CallerMemberName] string method = "")
        {
            LogMessage(LogLevel.Debug, "Enter " + method);
        }

        public static void DebugMethodExit([CallerMemberName] string method = "")
        {
            LogMessage(LogLevel.Debug, "Exit " + method);
        }

        public static void LogMessage(LogLevel level, string message)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    logger.Debug(message);
                    break;
                case LogLevel.Info:
                    logger.Info(message);
                    break;
                case LogLevel.Warn:
                    logger.Warn(message);
                    break;
                // Error, and any value outside the enum, goes to NLog's error level.
                default:
                    logger.Error(message);
                    break;
            }
        }

        #endregion

        private static string Format(string format, object[] args)
        {
            // Debug("a {0}", 5) logs "a 5". Debug("x{y}") logs "x{y}" unchanged. With arguments,
            // unpaired braces make string.Format throw a FormatException.
            return args == null || args.Length == 0 ? format : string.Format(format, args);
        }
    }
}
