/*
 * Sends exceptions to the error-tracking server named by the DSN given to Init. Report sends only
 * when the user allowed silent bug reports (IsSilentBugReportingEnabled = "1" under
 * HKCU\Software\SpyZooka); ReportIgnoreSettings always sends. Before Init nothing is sent, and a
 * failed send is never passed on to the caller.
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
