/*
 * One error-tracking client for the whole process, built from the DSN with the release and
 * environment it reports under. Report sends an exception at the given level, tagged with the
 * process name, the anonymous id and the source that caught it; it does not look at the
 * silent-reporting setting, which its callers check, and a failed send is never passed on. Raven
 * exposes the underlying client for events and breadcrumbs.
 */
using System;
using System.Collections.Generic;
using SharpRaven;
using SharpRaven.Data;

namespace Services.Infrastructure
{
    public sealed class CrashReporterClient
    {
        private readonly string _anonymousId;
        private readonly string _process;

        /// <summary>
        /// Throws when the DSN cannot be parsed, so no client exists for a bad DSN.
        /// </summary>
        public CrashReporterClient(string dsn, string release, string environment, string anonymousId, string process)
        {
            Raven = new RavenClient(dsn)
            {
                Release = release,
                Environment = environment,
            };
            _anonymousId = anonymousId;
            _process = process;
        }

        public RavenClient Raven { get; }

        public void Report(Exception exception, ErrorLevel level, string source)
        {
            if (exception == null) return;
            try
            {
                SentryEvent sentryEvent = new SentryEvent(exception) { Level = level };
                if (sentryEvent.Tags == null) sentryEvent.Tags = new Dictionary<string, string>();
                sentryEvent.Tags["process"] = _process ?? "";
                if (!string.IsNullOrEmpty(_anonymousId)) sentryEvent.Tags["anonymous_id"] = _anonymousId;
                if (!string.IsNullOrEmpty(source)) sentryEvent.Tags["source"] = source;
                Raven.Capture(sentryEvent);
            }
            catch (Exception)
            {
            }
        }
    }
}
