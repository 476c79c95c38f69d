/*
 * Stand-in for SharpRaven's event types (not served by the package registry here).
 */
using System;
using System.Collections.Generic;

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

    public enum BreadcrumbLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Critical
    }

    public class SentryMessage
    {
        /// <summary>
        /// Keeps the text exactly as given; SharpRaven's SentryMessage also takes format arguments
        /// and formats the message with them, which this stub does not.
        /// </summary>
        public SentryMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }

        public override string ToString() => Message;
    }

    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
            Extra = exception?.Data;
        }

        public SentryEvent(SentryMessage message)
        {
            Message = message;
        }

        public Exception Exception { get; }
        public SentryMessage Message { get; set; }
        public ErrorLevel Level { get; set; } = ErrorLevel.Error;
        public object Extra { get; set; }
        public IDictionary<string, string> Tags { get; set; } = new Dictionary<string, string>();
        public IList<string> Fingerprint { get; } = new List<string>();
    }

    public class Breadcrumb
    {
        public Breadcrumb(string category)
        {
            Category = category;
            Timestamp = DateTime.UtcNow;
        }

        public string Category { get; }
        public DateTime Timestamp { get; }
        public string Message { get; set; }
        public BreadcrumbLevel Level { get; set; }
        public IDictionary<string, string> Data { get; set; }
    }
}
