/*
 * Defines the five log severities and the logging contract the rest of the program uses.
 */
using System;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    public enum LogItemType
    {
        Debug,
        Information,
        Warning,
        Error,
        Critical
    }

    /// <summary>
    /// The program's log; the section names where a line comes from.
    /// </summary>
    public interface ILog
    {
        void Information(string message, string section);
        void Debug(string message, string section);
        void Warning(string message, string section);
        void Error(string message, string section);
        /// <summary>
        /// This overload takes an exception instead of a section.
        /// </summary>
        void Error(string message, Exception exception);
        void UnhandledException(Exception exception, string section);
        void UnhandledException(string message, Exception exception, string section);
        void Write(LogItemType type, string message, string section);
    }
}
