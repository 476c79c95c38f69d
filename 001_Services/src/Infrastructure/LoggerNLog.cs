/*
 * ILog over NLog. Each log file gets one NLog logger, shared by every LoggerNLog that writes it;
 * the level of each instance decides which lines it passes on (0 = Trace ... 5 = Fatal). A relative
 * file name lands in %LOCALAPPDATA%\DraleRel\logs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using NLog;
using NLog.Config;
using NLog.Targets;
using Services.Interfaces;

namespace Services.Infrastructure
{
    /// <summary>
    /// Both constructors go through ConfigLogger, which builds the path, clamps the level and gets
    /// the NLog logger cached under that path, with case ignored. Every log method then calls
    /// Write, which filters by this instance's level and fills in any arguments. Only the first
    /// setup of a path builds the file target; later instances reuse that logger with their own
    /// level.
    /// </summary>
    public class LoggerNLog : ILog
    {
        private static readonly ConcurrentDictionary<string, Logger> Loggers = new ConcurrentDictionary<string, Logger>(StringComparer.OrdinalIgnoreCase);

        private Logger _logger;
        private LogLevel _level;

        public LoggerNLog()
        {
            // Info by default, so Trace and Debug lines are dropped; an existing file is kept.
            ConfigLogger("DraleRel.log", LogLevel.Info.Ordinal, false, false);
        }

        public LoggerNLog(string fileName, int level, bool deleteOnStartup, bool useAbsolutePath)
        {
            ConfigLogger(fileName, level, deleteOnStartup, useAbsolutePath);
        }

        public bool IsLogReportsEnabled { get; set; }

        public void ConfigLogger(string fileName, int level, bool deleteOnStartup, bool useAbsolutePath)
        {
            var path = useAbsolutePath
                ? fileName
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "logs", fileName);
            // Clamped to 0..Off: 9 becomes Off (6), so Write passes nothing, and -3 becomes Trace.
            _level = LogLevel.FromOrdinal(Math.Max(0, Math.Min(level, LogLevel.Off.Ordinal)));
            // True only when the clamped level is Trace, i.e. for level 0 or below.
            IsLogReportsEnabled = _level == LogLevel.Trace;
            // The factory runs only when no logger exists yet for this path, so deleteOnStartup
            // only acts the first time a path is set up.
            _logger = Loggers.GetOrAdd(path, p =>
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                if (deleteOnStartup && File.Exists(p))
                {
                    File.Delete(p);
                }
                var config = new LoggingConfiguration();
                var target = new FileTarget("file")
                {
                    FileName = p,
                    Layout = "${longdate} ${level:uppercase=true} ${message}${onexception:${newline}${exception:format=ToString}}"
                };
                // Every level reaches the file here; filtering happens per instance in Write.
                config.AddRule(LogLevel.Trace, LogLevel.Fatal, target);
                return new LogFactory(config).GetLogger(Path.GetFileNameWithoutExtension(p));
            });
        }

        private void Write(LogLevel level, string message, Exception exception = null, object[] args = null)
        {
            // With _level Warn, Info and Debug stop here, while Error and Fatal are written.
            if (level < _level) return;
            // Without arguments the message is written as is, so braces in it need no escaping.
            if (args != null && args.Length > 0)
            {
                message = string.Format(message, args);
            }
            _logger.Log(level, exception, message);
        }

        public void Fatal(string message) => Write(LogLevel.Fatal, message);

        public void Fatal(string message, Exception exception, params object[] args) => Write(LogLevel.Fatal, message, exception, args);

        public void Error(string message) => Write(LogLevel.Error, message);

        public void Error(string message, Exception exception, params object[] args) => Write(LogLevel.Error, message, exception, args);

        public void Warn(string message) => Write(LogLevel.Warn, message);

        public void Info(string message) => Write(LogLevel.Info, message);

        public void Debug(string message) => Write(LogLevel.Debug, message);

        public void Trace(string message) => Write(LogLevel.Trace, message);

        public void Trace(string message, Exception exception, params object[] args) => Write(LogLevel.Trace, message, exception, args);
    }
}
