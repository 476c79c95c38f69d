/*
 * Telemetry destination for exceptions flagged fatal or not, named events and breadcrumbs that
 * carry string dictionaries, and session envelopes sent with an optional wait.
 */
using System;
using System.Collections.Generic;

namespace Services.Utils
{
    public interface ITelemetrySink
    {
        void CaptureException(Exception ex, bool fatal, string source);
        void CaptureEvent(string kind, string message, IDictionary<string, string> data);
        void Breadcrumb(string category, string message, IDictionary<string, string> data);
        void SendSession(string envelope, bool wait);
    }
}
