/*
 * Sets up NLog once in the constructor with a single file target, then sends every ILog call to an
 * NLog logger named after the section. The constructor replaces LogManager.Configuration, so
 * targets added to an earlier configuration are dropped when another Log is created.
 */
using ALNEVIO.RSProduction.Framework.Services;
using ALNEVIO.RSProduction.Framework.UI.Data;
using NLog;
using NLog.Config;
using NLog.Targets;
using System;
using System.IO;

namespace ALNEVIO.RSProduction.Framework.Infrastructure
{
    /// <summary>
    /// Writes through NLog into the log directory, one file per installation (the
    /// "installationIDLog" value that the system manager sets).
    /// </summary>
    public class Log : ILog
    {
        public Log()
        {
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = Path.Combine(new LogService().GetLogDirectory(new LocalDataStore()), "${gdc:item=installationIDLog}.log"),
                Layout = "${longdate} ${level:uppercase=true} [${logger}] ${message} ${exception:format=tostring}"
            };
            // Debug through Fatal means every level reaches the file.
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, file);
            LogManager.Configuration = config;
        }

        public void Information(string message, string section) => Write(LogItemType.Information, message, section);

        public void Debug(string message, string section) => Write(LogItemType.Debug, message, section);

        public void Warning(string message, string section) => Write(LogItemType.Warning, message, section);

        public void Error(string message, string section) => Write(LogItemType.Error, message, section);

        /// <summary>
        /// The section is not part of this overload, so such entries appear under the logger named
        /// "Error".
        /// </summary>
        public void Error(string message, Exception exception) => LogManager.GetLogger("Error").Error(exception, message);

        public void UnhandledException(Exception exception, string section) => UnhandledException("", exception, section);

        /// <summary>
        /// A null section becomes the logger named "".
        /// </summary>
        public void UnhandledException(string message, Exception exception, string section) => LogManager.GetLogger(section ?? "").Error(exception, message);

        public void Write(LogItemType type, string message, string section)
        {
            // Critical, and any value outside the enum, map to Fatal.
            var level = type == LogItemType.Debug ? LogLevel.Debug
                : type == LogItemType.Information ? LogLevel.Info
                : type == LogItemType.Warning ? LogLevel.Warn
                : type == LogItemType.Error ? LogLevel.Error
                : LogLevel.Fatal;
            LogManager.GetLogger(section ?? "").Log(level, message);
        }
    }
}
