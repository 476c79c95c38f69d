/*
 * Progress report for a database update: a progress value and a message, both set once by the
 * constructor and not settable from outside.
 */
using System;

namespace Services.AppUpdate
{
  /// <summary>
  /// The database update progress event arguments.
  /// </summary>
  public class DatabaseUpdateProgressEventArgs : EventArgs
  {
    public DatabaseUpdateProgressEventArgs (double progress, string message)
    {
      Progress = progress;
      Message = message;
    }

    /// <summary>
    /// The progress.
    /// </summary>
    public double Progress { get; private set; }

    /// <summary>
    /// The message.
    /// </summary>
    public string Message { get; private set; }
  }
}
