/*
 * Tells the old licence server from the new one. A base on an old host (Constants'
 * OldLicenseServerBases) takes its query in the URL, so LicenseRequest sends it a GET, and lacks
 * what only the new server offers. IsOldServer is true while the last licence answer in this
 * process came from an old host, i.e. the new server did not answer; it is false before any answer
 * and whenever the developer server override is in use.
 */
using System;
using System.Linq;
using Services.Definitions;

namespace Services.Utils
{
    public static class LicenseServers
    {
        private static volatile bool _lastAnswerFromOld;

        public static bool IsOldServer
        {
            get { return DevOverrides.ServerBase == null && _lastAnswerFromOld; }
        }

        /// <summary>
        /// True when baseUrl lies on the host of an old licence base (case-insensitive); an empty
        /// or unparsable address is not old.
        /// </summary>
        public static bool IsOldHost(string baseUrl)
        {
            string host = Host(baseUrl);
            return host != null && Constants.OldLicenseServerBases().Any(b => string.Equals(Host(b), host, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Notes which base gave the last licence answer (SubscriptionUtils).</summary>
        internal static void Answered(string baseUrl)
        {
            _lastAnswerFromOld = IsOldHost(baseUrl);
        }

        private static string Host(string url)
        {
            Uri uri;
            return !string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.Host : null;
        }
    }
}
