/*
 * Marks a web page that the app opens with where it was opened from: utm_source=app,
 * utm_medium=<where in the app> and utm_campaign=<free or pro>. Attribution already on the
 * address is never overridden, and a #fragment stays at the end.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Services.Utils
{
    public static class AppLink
    {
        /// <summary>
        /// Example: Build("https://dralerel.com/uninstalled?v=1", "uninstall", false) gives
        /// "https://dralerel.com/uninstalled?v=1&amp;utm_source=app&amp;utm_medium=uninstall&amp;utm_campaign=free".
        /// A null or empty url comes back as it is.
        /// </summary>
        public static string Build(string url, string medium, bool pro)
        {
            if (string.IsNullOrEmpty(url)) return url;
            string fragment = "";
            int hash = url.IndexOf('#');
            if (hash >= 0) { fragment = url.Substring(hash); url = url.Substring(0, hash); }
            var sb = new StringBuilder(url);
            Put("utm_source", "app");
            Put("utm_medium", medium);
            Put("utm_campaign", pro ? "pro" : "free");
            return sb.ToString() + fragment;

            void Put(string key, string value)
            {
                // Checked against the address as given, so a key the caller already set wins.
                if (string.IsNullOrEmpty(value) || Regex.IsMatch(url, "[?&]" + Regex.Escape(key) + "=")) return;
                sb.Append(sb.ToString().Contains("?") ? "&" : "?").Append(key).Append('=').Append(Uri.EscapeDataString(value));
            }
        }
    }
}
