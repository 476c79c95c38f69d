/*
 * Sends exceptions to the error-tracking server named by the DSN given to Init. Report sends only
 * when the user allowed silent bug reports (IsSilentBugReportingEnabled = "1" under
 * HKCU\Software\SpyZooka); ReportIgnoreSettings always sends. SetClient swaps in the client that
 * telemetry builds (with release and environment), SendUnhandled reports a crash through it. Before
 * Init or SetClient nothing is sent, and a failed send is never passed on to the caller.
 */
using System;
using Microsoft.Win32;
using SharpRaven;
using SharpRaven.Data;

namespace Services.Infrastructure
{
    public static class CrashReporter
    {
        private static RavenClient _client;
        private static CrashReporterClient _reporter;

        public static void Init(string dsn)
        {
            try
            {
                _client = new RavenClient(dsn);
            }
            catch (Exception)
            {
                _client = null;
            }
        }

        public static void SetClient(CrashReporterClient client)
        {
            _reporter = client;
            _client = client?.Raven;
        }

        /// <summary>A crash that nobody caught, sent when silent reports are allowed.</summary>
        public static void SendUnhandled(Exception exception, string source)
        {
            var reporter = _reporter;
            if (exception == null || reporter == null || !SilentReportingEnabled()) return;
            reporter.Report(exception, ErrorLevel.Fatal, source);
        }

        public static bool SilentReportingEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\SpyZooka", false))
                {
                    return key?.GetValue("IsSilentBugReportingEnabled")?.ToString() == "1";
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static void Report(Exception exception, ErrorLevel level)
        {
            if (SilentReportingEnabled())
            {
                ReportIgnoreSettings(exception, level);
            }
        }

        public static void ReportIgnoreSettings(Exception exception, ErrorLevel level)
        {
            var client = _client;
            if (client == null || exception == null) return;
            try
            {
                client.Capture(new SentryEvent(exception) { Level = level });
            }
            catch (Exception)
            {
            }
        }
    }
}
