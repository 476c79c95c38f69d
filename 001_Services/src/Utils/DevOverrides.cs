/*
 * Developer overrides, read from the registry on every access: values under
 * HKEY_CURRENT_USER\Software\DraleRel\DevOverrides, or else under
 * HKEY_LOCAL_MACHINE\SOFTWARE\DraleRel\DevOverrides (64-bit view), the key the service sees.
 * ServerBase (REG_SZ) points every server call at one server on this machine: only an http or
 * https address on a loopback host (localhost, 127.x.x.x, [::1]) is taken, anything else reads as
 * not set. LicenseKey (REG_SZ) moves the user's licence values (ActivationCode) from
 * Software\SpyZooka to another key under HKEY_CURRENT_USER, so a run or a test keeps its own.
 * Neither can pass the licence check: a valid licence answer is never taken while ServerBase is
 * set (see SubscriptionUtils), and a moved key only holds a code, which still needs the licence
 * server.
 */
using System;
using System.Net;
using Microsoft.Win32;

namespace Services.Utils
{
    public static class DevOverrides
    {
        private const string KeyPath = @"Software\DraleRel\DevOverrides";

        /// <summary>
        /// The server base that replaces every product server, without a trailing slash
        /// (for example http://127.0.0.1:8080), or null when no loopback address is set.
        /// </summary>
        public static string ServerBase
        {
            get
            {
                string text = Read("ServerBase");
                if (string.IsNullOrWhiteSpace(text)) return null;
                Uri uri;
                // A relative, non-http(s) or off-machine address is ignored rather than used, so
                // the override can never send the product's requests to another computer.
                if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri)) return null;
                if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
                if (!IsLoopback(uri)) return null;
                if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;
                return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
            }
        }

        /// <summary>
        /// True when the user's licence values are kept under another key (LicenseKey is set).
        /// </summary>
        public static bool LicenseStorageRedirected { get { return LicenseKey != null; } }

        /// <summary>
        /// The HKEY_CURRENT_USER subkey that holds the licence values instead of
        /// Software\SpyZooka, or null when not set.
        /// </summary>
        public static string LicenseKey
        {
            get
            {
                string path = (Read("LicenseKey") ?? "").Trim().Trim('\\');
                return path.Length == 0 ? null : path;
            }
        }

        private static bool IsLoopback(Uri uri)
        {
            if (uri.IsLoopback) return true;
            IPAddress ip;
            return IPAddress.TryParse(uri.DnsSafeHost, out ip) && IPAddress.IsLoopback(ip);
        }

        /// <summary>
        /// The user's value first, then the machine's; a missing key or a read error gives null.
        /// </summary>
        private static string Read(string name)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(KeyPath, false))
                {
                    var v = key?.GetValue(name) as string;
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
            }
            catch (Exception) { }
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(KeyPath, false))
                {
                    return key?.GetValue(name) as string;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
