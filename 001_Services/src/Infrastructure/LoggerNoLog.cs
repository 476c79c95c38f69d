/*
 * ILog that writes nothing, for callers that must not touch a log file.
 */
using System;
using Services.Interfaces;

namespace Services.Infrastructure
{
    /// <summary>
    /// Every member is empty. ConfigLogger ignores its arguments, so no folder or file is created.
    /// IsLogReportsEnabled is a plain property that starts false and is read by nothing here; it
    /// can be set, but setting it changes no behaviour.
    /// </summary>
    public class LoggerNoLog : ILog
    {
        public bool IsLogReportsEnabled { get; set; }

        public void ConfigLogger(string fileName, int level, bool deleteOnStartup, bool useAbsolutePath) { }

        public void Fatal(string message) { }

        public void Fatal(string message, Exception exception, params object[] args) { }

        public void Error(string message) { }

        public void Error(string message, Exception exception, params object[] args) { }

        public void Warn(string message) { }

        public void Info(string message) { }

        public void Debug(string message) { }

        public void Trace(string message) { }

        public void Trace(string message, Exception exception, params object[] args) { }
    }
}
