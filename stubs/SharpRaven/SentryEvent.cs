/*
 * Stand-in for SharpRaven's event types (not served by the package registry here).
 */
using System;
using System.Collections;

namespace SharpRaven.Data
{
    public enum ErrorLevel
    {
        Fatal,
        Error,
        Warning,
        Info,
        Debug
    }

    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
            Extra = exception?.Data;
        }

        public Exception Exception { get; }
        public string Message { get; set; }
        public ErrorLevel Level { get; set; } = ErrorLevel.Error;
        public object Extra { get; set; }
    }
}
