/*
 * Declares a leveled logger. ConfigLogger sets the file, level, startup deletion and path mode,
 * and IsLogReportsEnabled is a settable switch. Fatal, Error and Trace also have overloads that
 * take an exception and format arguments.
 */
using System;

namespace Services.Interfaces
{
    public interface ILog
    {
        bool IsLogReportsEnabled { get; set; }

        void ConfigLogger(string fileName, int level, bool deleteOnStartup, bool useAbsolutePath);

        void Fatal(string message);

        void Fatal(string message, Exception exception, params object[] args);

        void Error(string message);

        void Error(string message, Exception exception, params object[] args);

        void Warn(string message);

        void Info(string message);

        void Debug(string message);

        void Trace(string message);

        void Trace(string message, Exception exception, params object[] args);
    }
}
