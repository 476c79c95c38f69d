/*
 * The lists network checks match against: root certificates that adware installs, names of the
 * roots antivirus products add for HTTPS scanning, well-known public DNS resolvers, hosts that a
 * hosts file must never touch, and popular sites that hijackers redirect. NetworkSettingsCheck
 * rates roots, DNS servers and hosts lines against them, and FootprintDefinitions uses the
 * resolver and popular-site lists to refuse definitions that would match ordinary machines.
 * Addresses are kept in the form IPAddress.ToString gives, and host names in lower case, because
 * the host comparisons are case-sensitive.
 */
using System;
using System.Collections.Generic;

namespace Services.NetworkSettings
{
    /// <summary>Name, thumbprint, resolver and domain lists for the network settings checks.</summary>
    public class NetLists
    {
        /// <summary>
        /// Thumbprints of root certificates that adware shipped to intercept HTTPS
        /// (Superfish's VisualDiscovery root and Dell's eDellRoot). Compared without case.
        /// </summary>
        public HashSet<string> AdwareRootThumbprints { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "C864484869D41D2B0D32319C5A62F9315AAF2CBD",
            "98A04E4163357790C4A79E6D713FF0AF51FE6927",
        };

        /// <summary>
        /// Text found in the subjects of adware roots; matched as a case-insensitive substring.
        /// </summary>
        public List<string> AdwareRootNames { get; set; } = new List<string>
        {
            "Superfish", "VisualDiscovery", "eDellRoot", "DSDTestProvider", "PrivDog", "Komodia",
        };

        /// <summary>
        /// Text found in the subjects of roots that security products add to scan HTTPS. Such a
        /// root is rated Unknown rather than Suspicious; matched as a case-insensitive substring.
        /// </summary>
        public List<string> AntivirusRootNames { get; set; } = new List<string>
        {
            "Avast Web/Mail Shield", "AVG Web/Mail Shield", "Avira", "Bitdefender", "BullGuard",
            "Dr.Web", "ESET SSL Filter", "F-Secure", "G DATA", "Kaspersky", "McAfee", "Norton",
            "Panda Security", "Sophos", "Trend Micro",
        };

        /// <summary>
        /// Public DNS resolvers anyone may choose: Google, Cloudflare, Quad9, OpenDNS, AdGuard,
        /// CleanBrowsing, Comodo, Control D, Level 3 and Yandex.
        /// </summary>
        public HashSet<string> PublicResolvers { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Google
            "8.8.8.8", "8.8.4.4", "2001:4860:4860::8888", "2001:4860:4860::8844",
            // Cloudflare, with its malware and family filters
            "1.1.1.1", "1.0.0.1", "1.1.1.2", "1.0.0.2", "1.1.1.3", "1.0.0.3",
            "2606:4700:4700::1111", "2606:4700:4700::1001", "2606:4700:4700::1112",
            "2606:4700:4700::1002", "2606:4700:4700::1113", "2606:4700:4700::1003",
            // Quad9
            "9.9.9.9", "149.112.112.112", "9.9.9.10", "149.112.112.10", "9.9.9.11", "149.112.112.11",
            "2620:fe::fe", "2620:fe::9", "2620:fe::10", "2620:fe::fe:10", "2620:fe::11", "2620:fe::fe:11",
            // OpenDNS
            "208.67.222.222", "208.67.220.220", "208.67.222.123", "208.67.220.123",
            "2620:119:35::35", "2620:119:53::53",
            // AdGuard
            "94.140.14.14", "94.140.15.15", "94.140.14.15", "94.140.15.16",
            "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff",
            // CleanBrowsing
            "185.228.168.9", "185.228.169.9", "185.228.168.168", "185.228.169.168",
            // Comodo Secure DNS
            "8.26.56.26", "8.20.247.20",
            // Control D
            "76.76.2.0", "76.76.10.0",
            // Level 3
            "4.2.2.1", "4.2.2.2",
            // Yandex
            "77.88.8.8", "77.88.8.1",
        };

        /// <summary>
        /// Update and security sites. A hosts line naming one of these, or a subdomain of one, is
        /// reported whatever address it points to, since blocking them keeps protection out of date.
        /// </summary>
        public List<string> ProtectedHosts { get; set; } = new List<string>
        {
            "windowsupdate.com", "windowsupdate.microsoft.com", "update.microsoft.com",
            "definitionupdates.microsoft.com", "go.microsoft.com",
            "avast.com", "avg.com", "avira.com", "bitdefender.com", "eset.com", "emsisoft.com",
            "f-secure.com", "hitmanpro.com", "kaspersky.com", "malwarebytes.com", "mcafee.com",
            "norton.com", "sophos.com", "symantec.com", "trendmicro.com", "virustotal.com",
            "bleepingcomputer.com",
        };

        /// <summary>
        /// Popular sites. A hosts line that sends one of these, or a subdomain of one, to an address
        /// outside this machine and its network is reported; no footprint may name one as a hijacker.
        /// </summary>
        public List<string> PopularHosts { get; set; } = new List<string>
        {
            "google.com", "google.co.uk", "google.de", "google.fr", "google.ca", "google.com.au",
            "gmail.com", "youtube.com", "bing.com", "microsoft.com", "live.com", "outlook.com",
            "office.com", "msn.com", "yahoo.com", "duckduckgo.com", "baidu.com", "yandex.ru",
            "facebook.com", "instagram.com", "whatsapp.com", "messenger.com", "twitter.com", "x.com",
            "linkedin.com", "reddit.com", "tiktok.com", "pinterest.com", "wikipedia.org",
            "amazon.com", "amazon.co.uk", "amazon.de", "ebay.com", "paypal.com", "apple.com",
            "icloud.com", "netflix.com", "spotify.com", "github.com", "dropbox.com", "zoom.us",
        };
    }
}
