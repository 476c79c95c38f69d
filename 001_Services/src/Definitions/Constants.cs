/*
 * Server addresses, file names and the facts about this install that the library sends with its
 * requests. Every server address is worked out on each call: when the developer override
 * DevOverrides.ServerBase is set, every server is that one address on this machine; otherwise
 * they are the product's own hosts, registration.dralerel.com and registration2.dralerel.com,
 * plus the old licence host registration.fennolin.com. API and static bases carry no trailing
 * slash (callers append "/api/..." or "/definitions/..."); licence bases end with one (callers
 * append the script name, see LicenseRequest).
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Services.Utils;

namespace Services.Definitions
{
    public static class Constants
    {
        /// <summary>The main window program, in the install folder.</summary>
        public const string FennoLinAppFileName = "FennoLin.exe";

        /// <summary>False while an application update is being downloaded.</summary>
        public static bool APP_IDLE = true;

        /// <summary>Connect and read limit of one licence server request.</summary>
        public static readonly TimeSpan LICENSE_SERVER_TIMEOUT = TimeSpan.FromSeconds(15);

        // The product's hosts, primary first.
        private static readonly string[] ProductBases = { "https://registration.dralerel.com", "https://registration2.dralerel.com" };

        // The old licence server, which takes its query in the URL and lacks the new scripts.
        private static readonly string[] OldLicenseBases = { "https://registration.fennolin.com/fennolin/" };

        /// <summary>The API servers, tried in this order.</summary>
        public static string[] ApiServerBases()
        {
            string dev = DevOverrides.ServerBase;
            return dev != null ? new[] { dev } : (string[])ProductBases.Clone();
        }

        /// <summary>The hosts of the published definition files (latest.json and the deltas).</summary>
        public static string[] DefinitionsStaticBases()
        {
            return ApiServerBases();
        }

        /// <summary>
        /// The licence bases of the new server only, for the scripts the old server does not have
        /// (computers.php, remove.php, the checkout lookup).
        /// </summary>
        public static string[] NewServerOnlyBases()
        {
            return ApiServerBases().Select(b => b + "/").ToArray();
        }

        /// <summary>
        /// Every licence base for the licence check: the new server's first, then the old one's.
        /// </summary>
        public static string[] LicenseServerBases()
        {
            string dev = DevOverrides.ServerBase;
            return dev != null ? new[] { dev + "/" } : ProductLicenseBases();
        }

        /// <summary>The product's own licence bases: LicenseServerBases with no override set.</summary>
        public static string[] ProductLicenseBases()
        {
            return ProductBases.Select(b => b + "/").Concat(OldLicenseBases).ToArray();
        }

        /// <summary>The old licence server's bases, as LicenseServerBases lists them.</summary>
        public static string[] OldLicenseServerBases()
        {
            return (string[])OldLicenseBases.Clone();
        }

        /// <summary>
        /// The crash-report DSN: the product's own, or with the developer override one on that
        /// server (project 1, key "local").
        /// </summary>
        public static string CrashReportDsn(string productDsn)
        {
            string dev = DevOverrides.ServerBase;
            if (dev == null) return productDsn;
            Uri uri = new Uri(dev);
            return uri.Scheme + "://local@" + uri.Authority + "/1";
        }

        /// <summary>RestUtil base of the definition database API.</summary>
        public static string FENNOLIN_API { get { return ApiServerBases()[0] + "/api"; } }
        public const string FENNOLIN_API_CURRENT_VERSION = "database/version";
        public const string FENNOLIN_API_ADDITIONS = "database/additions";
        public const string FENNOLIN_API_REMOVALS = "database/removals";
        public const string FENNOLIN_API_OPTIMIZER_ADDITIONS = "database/optimizer/additions";
        public const string FENNOLIN_API_OPTIMIZER_REMOVALS = "database/optimizer/removals";

        /// <summary>RestUtil base of the installed-programs report.</summary>
        public static string BELVAREX_API { get { return ApiServerBases()[0] + "/api"; } }
        public const string BELVAREX_STORE_INSTALLED_APPS = "uninstaller/installed-apps";

        /// <summary>
        /// Where a spyware report is posted, on the primary host (ReportSendForm derives the
        /// registration2 copy from it).
        /// </summary>
        public static string SPYWARE_REPORT_URL { get { return ApiServerBases()[0] + "/api/spyware-report"; } }

        private static string _appVersion;

        /// <summary>
        /// The product version of this library, as four numbers (1.2.3.4).
        /// </summary>
        public static string AppVersion
        {
            get
            {
                if (_appVersion != null) return _appVersion;
                string v = null;
                try
                {
                    FileVersionInfo vi = FileVersionInfo.GetVersionInfo(typeof(Constants).Assembly.Location);
                    v = new Version(vi.ProductMajorPart, vi.ProductMinorPart, vi.ProductBuildPart, vi.ProductPrivatePart).ToString();
                }
                catch (Exception) { }
                if (v == null || v == "0.0.0.0")
                {
                    try { v = typeof(Constants).Assembly.GetName().Version.ToString(); } catch (Exception) { v = "0.0.0.0"; }
                }
                return _appVersion = v;
            }
        }

        /// <summary>
        /// The two-letter code of the user interface language, "en" when there is none.
        /// </summary>
        public static string AppLanguage()
        {
            try
            {
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
                return lang.Length == 0 || lang == "iv" ? "en" : lang;
            }
            catch (Exception) { return "en"; }
        }

        /// <summary>
        /// Major.minor.build of Windows (10.0.19045). The registry gives the real numbers where
        /// Environment.OSVersion would report 6.2 to a program without a manifest.
        /// </summary>
        public static string WindowsVersion
        {
            get
            {
                try
                {
                    using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                    {
                        object major = key?.GetValue("CurrentMajorVersionNumber");
                        object minor = key?.GetValue("CurrentMinorVersionNumber");
                        string build = key?.GetValue("CurrentBuildNumber") as string;
                        if (major is int && minor is int && !string.IsNullOrEmpty(build) && build.All(char.IsDigit))
                            return major + "." + minor + "." + build;
                    }
                }
                catch (Exception) { }
                Version v = Environment.OSVersion.Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        /// <summary>The User-Agent of every request the library sends.</summary>
        public static string UserAgent
        {
            get { return "DraleRel/" + AppVersion + " (Windows NT " + WindowsVersion + ")"; }
        }

        /// <summary>
        /// The fields every licence server request carries after its own: "&amp;v=" the app version
        /// and "&amp;lang=" the language, URL-escaped.
        /// </summary>
        public static string LicenseQueryExtras()
        {
            return "&v=" + Uri.EscapeDataString(AppVersion) + "&lang=" + Uri.EscapeDataString(AppLanguage());
        }
    }
}
