/*
 * Lists the catalog's browsers that have extensions, and checks whether each one is present using
 * the catalog's own install check.
 */
using System; using System.Linq; using System.Collections.Generic;
using Services.Browsers;

namespace Services.BrowserExtensions
{
    /// <summary>Which browsers with extensions are present on this machine, from the browser catalog.</summary>
    public static class BrowserInstalls
    {
        /// <summary>The catalog's browsers that have extensions, in order.</summary>
        public static string[] All => Services.Browsers.BrowserCatalog.All.Where(b => b.Extensions).Select(b => b.Name).ToArray();

        /// <summary>Is this browser, one with extensions, present on this machine, per the catalog's check.</summary>
        public static bool IsInstalled(string browser, Func<string, bool> fileExists = null, Func<string, bool> dirExists = null)
        {
            var b = Services.Browsers.BrowserCatalog.ByName(browser);
            // An unknown browser, or one without extensions, is never reported as installed. The
            // file and directory probes are passed through, so a caller can supply its own.
            return b != null && b.Extensions && Services.Browsers.BrowserCatalog.IsInstalled(b, null, fileExists, dirExists);
        }

        /// <summary>
        /// Uses the default probes; the order follows All.
        /// </summary>
        public static List<string> Installed() => All.Where(b => IsInstalled(b)).ToList();
    }
}
