/*
 * Logging facade. ConfigLogger sets the file name, level, whether the log is deleted on startup
 * and whether the path is absolute, and the Fatal, Error and Trace overloads also take an
 * exception and format arguments.
 */
using System;

namespace Services.Interfaces
{
	public interface ILog
	{
		bool IsLogReportsEnabled { get; set; }
		void ConfigLogger(string fileName, int level, bool deleteOnStartup, bool useAbsolutePath);
		void Fatal(string message);

		void Fatal(string message, Exception exception,
					  params object[] args);

		void Error(string message);

		void Error(string message, Exception exception,
					  params object[] args);

		void Warn(string message);
		void Info(string message);
		void Debug(string message);
		void Trace(string message);

		void Trace(string message, Exception exception,
					  params object[] args);
	}
}
