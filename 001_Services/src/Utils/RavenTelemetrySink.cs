/*
 * Carries telemetry to the error tracking service: exceptions and warning-level events go through
 * the crash reporter's client, breadcrumbs join its trail, and session envelopes are posted
 * directly to an envelope endpoint derived from the DSN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Services.Infrastructure;
using SharpRaven;
using SharpRaven.Data;

namespace Services.Utils
{
    internal sealed class RavenTelemetrySink : ITelemetrySink
    {
        private readonly CrashReporterClient _client;
        /// <summary>
        /// Stays null with _auth when the DSN cannot be parsed; SendSession then sends nothing.
        /// </summary>
        private readonly Uri _envelopeUri;
        private readonly string _auth;

        public RavenTelemetrySink(CrashReporterClient client, string dsn)
        {
            _client = client;
            try
            {
                Dsn parsed = new Dsn(dsn);
                // The envelope endpoint is the store URI with "/store/" replaced by "/envelope/".
                _envelopeUri = new Uri(parsed.SentryUri.ToString().Replace("/store/", "/envelope/"));
                _auth = "Sentry sentry_version=7, sentry_client=dralerel-telemetry/1.0, sentry_key=" + parsed.PublicKey;
            }
            catch (Exception)
            {
            }
        }

        public void CaptureException(Exception ex, bool fatal, string source)
        {
            // Fatal crashes go through CrashReporter.SendUnhandled; others are reported by the
            // client at Error level, with failures swallowed.
            if (fatal)
            {
                CrashReporter.SendUnhandled(ex, source);
                return;
            }
            try
            {
                _client.Report(ex, ErrorLevel.Error, source);
            }
            catch (Exception)
            {
            }
        }

        public void CaptureEvent(string kind, string message, IDictionary<string, string> data)
        {
            SentryEvent sentryEvent = new SentryEvent(new SentryMessage(message)) { Level = ErrorLevel.Warning, Extra = data };
            // Groups every event of one kind from one process together, whatever its message text.
            if (sentryEvent.Fingerprint != null)
            {
                sentryEvent.Fingerprint.Add("dralerel-perf");
                sentryEvent.Fingerprint.Add(kind);
                sentryEvent.Fingerprint.Add(Telemetry.ProcessName ?? "");
            }
            if (sentryEvent.Tags == null) sentryEvent.Tags = new Dictionary<string, string>();
            sentryEvent.Tags["kind"] = kind;
            sentryEvent.Tags["perf"] = "true";
            // For "i18n_" kinds, up to four known fields become tags, each cut to 190 characters.
            if (kind.StartsWith("i18n_", StringComparison.Ordinal) && data != null)
            {
                foreach (string tag in new[] { "lang", "screen", "key", "windows_lang" })
                {
                    string value;
                    if (data.TryGetValue(tag, out value) && !string.IsNullOrEmpty(value))
                    {
                        sentryEvent.Tags[tag] = value.Length > 190 ? value.Substring(0, 190) : value;
                    }
                }
            }
            // Failures here are not caught; Telemetry.Event calls this inside its own catch.
            _client.Raven.Capture(sentryEvent);
        }

        public void Breadcrumb(string category, string message, IDictionary<string, string> data)
        {
            SharpRaven.Data.Breadcrumb crumb = new SharpRaven.Data.Breadcrumb(category) { Message = message, Level = BreadcrumbLevel.Info };
            if (data != null) crumb.Data = new Dictionary<string, string>(data);
            _client.Raven.AddTrail(crumb);
        }

        public void SendSession(string envelope, bool wait)
        {
            if (_envelopeUri == null) return;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_envelopeUri);
                request.Method = "POST";
                request.ContentType = "application/x-sentry-envelope";
                request.Headers["X-Sentry-Auth"] = _auth;
                // A waiting send, used on exit or crash, gets 1500 ms; a background send gets
                // 10000 ms. Every failure is ignored.
                request.Timeout = wait ? 1500 : 10000;
                request.ReadWriteTimeout = request.Timeout;
                byte[] body = Encoding.UTF8.GetBytes(envelope);
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                // The response is fetched and disposed so the request completes and its connection
                // is released.
                using (request.GetResponse())
                {
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
