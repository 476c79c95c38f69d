/*
 * Builds the attribution and ping payloads for an install and sends the install and uninstall
 * pings. Source combines the installer's file name with a baked-in value that InstallerValue reads
 * from the registry. InstallPingOnce uses that source and counts attempts in a marker file, so
 * each ping mode succeeds at most once and tries at most five times. UninstallPingAndPage sends
 * its ping within a three-second limit, deletes the usage store and builds the uninstalled page.
 * Post, UninstallPost, Bases, MarkerFile and StatsOn are replaceable statics.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Admin;
using Services.Definitions;
using Services.Localization;
using Services.Utils;

namespace Services.Utils
{
    // Where an install came from, read back and counted: the install ping, the uninstall ping and page, and the attribution on purchase links.
    public static class AppCounting
    {
        public const string InstallPingPath = "/api/ping/install";
        public const string UninstallPingPath = "/api/ping/uninstall";
        public const string UninstalledPage = "https://dralerel.com/uninstalled";

        // The source from the installer's file name first, then the baked-in source; anything that isn't a plain code is "unknown".
        public static string Source(string installerFileName, string bakedSource)
        {
            string fromName = SourceFromInstallerName(installerFileName);
            if (fromName != null) return fromName;
            string baked = (bakedSource ?? "").Trim();
            // The value is trimmed first, then must be 1 to 40 letters, digits, '_' or '-'; an
            // empty or null baked value therefore becomes "unknown".
            if (!Regex.IsMatch(baked, @"^[A-Za-z0-9_-]{1,40}$")) return "unknown";
            return baked;
        }

        // A trailing " (N)" the browser adds on a repeat download is not part of the code.
        public static string SourceFromInstallerName(string fileName)
        {
            // Only the file part of the path is matched, ignoring case. The lazy group lets the
            // optional " (N)" suffix fall outside the code: "DraleRelSetup_mail (2).exe" gives
            // "mail", "dralerelsetup-mail.exe" gives "mail", and "setup.exe" gives null.
            Match image = Regex.Match(Path.GetFileName(fileName ?? ""), @"^dralerelsetup[_-]([A-Za-z0-9_-]{1,40}?)(?:\s*\(\d+\))?\.exe$",
                RegexOptions.IgnoreCase);
            if (!image.Success) return null;
            return image.Groups[1].Value;
        }

        // The purchase URL with source/medium/campaign attribution added, never overriding attribution already on the address.
        // The install id rides with it (&install=) when one is given.
        public static string PurchaseUrl(string url, string medium, string campaign, string installId)
        {
            if (string.IsNullOrEmpty(url)) return url;
            string frag = "";
            int h = url.IndexOf('#');
            if (h >= 0) { frag = url.Substring(h); url = url.Substring(0, h); }
            var sb = new StringBuilder(url);
            Put("utm_source", "app");
            Put("utm_medium", medium);
            Put("utm_campaign", campaign);
            Put("install", installId);
            // Each call records a checkout opening with the usage stats, whether or not any
            // attribution was added.
            UsageStats.CheckoutOpened(campaign, medium, "browser");
            return sb.ToString() + frag;

            void Put(string k, string v)
            {
                // Tested against url, the address as passed in without its fragment, not against
                // sb, so keys added earlier in this call don't block later ones.
                if (string.IsNullOrEmpty(v) || Regex.IsMatch(url, "[?&]" + Regex.Escape(k) + "=")) return;
                sb.Append(sb.ToString().Contains("?") ? "&" : "?").Append(k).Append('=').Append(Uri.EscapeDataString(v));
            }
        }

        // Uses the same install id the pings report, only when it may go in links — opt-out or an unreadable id leaves the link without it.
        public static string Purchase(string url, string medium, string campaign)
        {
            return PurchaseUrl(url, medium, campaign, LinkInstallId());
        }

        public static string LinkInstallId()
        {
            try
            {
                // Null when links may not carry the id, when the id is empty, or when reading it
                // throws; PurchaseUrl then leaves install off.
                if (!UsageStats.IdInLinks) return null;
                string id = UsageStats.InstallId();
                return string.IsNullOrEmpty(id) ? null : id;
            }
            catch (Exception) { return null; }
        }

        // The page the uninstaller opens once the app is gone — with the install id, the version, the plan and the language on it.
        public static string UninstalledUrl(string installId, string version, bool pro, string lang = null)
        {
            // Every part is escaped; a null id or version becomes an empty value, and lang is
            // added only when given.
            return "https://dralerel.com/" +
                "uninstalled?install=" + Uri.EscapeDataString(installId ?? "") +
                "&v=" + Uri.EscapeDataString(version ?? "") +
                "&plan=" + (pro ? "pro" : "free") +
                (string.IsNullOrEmpty(lang) ? "" : "&lang=" + Uri.EscapeDataString(lang));
        }

        // The JSON bodies, so the test reads what goes and the requests don't hand-build it.
        public static string InstallPingJson(string installId, string version, string os, string language, string source)
        {
            return JsonConvert.SerializeObject(new { installId, version, os, language, source = source ?? "" });
        }

        public static string AnonymousInstallPingJson(string version, string language, string source, bool pro)
        {
            return JsonConvert.SerializeObject(new { version, language, source = source ?? "", plan = pro ? "pro" : "free", anonymous = true });
        }

        public static string UninstallPingJson(string installId, string version, bool pro, int daysInstalled)
        {
            // Negative day counts are raised to zero: an install date two days in the future gives
            // -2, which is sent as 0.
            return JsonConvert.SerializeObject(new { installId, version, plan = pro ? "pro" : "free", daysInstalled = Math.Max(0, daysInstalled) });
        }

        // Sent once per install: every server is tried until one takes, and after five tries it stops. Without usage stats the anonymous ping goes instead.
        public static void InstallPingOnce(bool firstRun)
        {
            try
            {
                // On a run that is not the first, the ping is tried only when the marker file
                // already exists.
                if (!firstRun && !File.Exists(MarkerFile))
                    return;
                var marker = ReadMarker();
                bool statsOn = StatsOn();
                // Sent ends all sending in either mode. With stats on the limit is five Tries;
                // with stats off, AnonSent or five AnonTries stop it. An anonymous ping already
                // sent therefore doesn't stop a later full ping once stats are turned on.
                if (marker.Sent)
                    return;
                if (statsOn ? marker.Tries >= 5 : marker.AnonSent || marker.AnonTries >= 5)
                    return;
                // The try is counted and saved before any request, so a run that crashes or hangs
                // while sending still uses up one of the five.
                if (statsOn) marker.Tries++; else marker.AnonTries++;
                WriteMarker(marker);

                string source = Source(InstallerValue("InstallerFileName"), InstallerValue("InstallerSource"));
                bool maybePaid = false;
                try { maybePaid = new SubscriptionUtils().MayBePaidUser(); } catch (Exception) { }
                string json = statsOn
                    ? InstallPingJson(SafeInstallId(), Constants.AppVersion, SafeOs(), SafeLanguage(), source)
                    : AnonymousInstallPingJson(Constants.AppVersion, SafeLanguage(), source, maybePaid);
                // Servers are tried in order, and the first one to report success ends the loop;
                // when all fail, only the raised try count stays in the marker.
                foreach (string b in Bases())
                {
                    if (Post(b.TrimEnd('/') + InstallPingPath, json))
                    {
                        if (statsOn) { marker.Sent = true; marker.SentUtc = DateTime.UtcNow; }
                        else marker.AnonSent = true;
                        WriteMarker(marker);
                        return;
                    }
                }
            }
            catch (Exception) { }
        }

        // The uninstall ping (at most three seconds across the servers), then the usage store goes and the uninstalled page is built and optionally opened.
        public static string UninstallPingAndPage(bool openBrowser)
        {
            string installId = SafeInstallId();
            bool pro = false;
            int days = 0;
            DateTime? installedUtc = null;
            try { pro = new SubscriptionUtils().getRegistrationStatus("", false) == RegistrationResponseTypes.VALID_CODE; } catch (Exception) { }
            try
            {
                DateTime installed = RegistryUtils.GetAppInstallDate();
                // Whole days since the install date, in local time; if the date can't be read,
                // days stays 0 and installedUtc stays null.
                days = (int)(DateTime.Now - installed).TotalDays;
                installedUtc = installed.ToUniversalTime();
            }
            catch (Exception) { }
            var state = UsageStats.Load();
            UsageStats.IsEnabled(state);
            try
            {
                string json = UsageStats.UninstallPingJson(state, installId, Constants.AppVersion, pro, days, installedUtc, DateTime.UtcNow);
                var clock = Stopwatch.StartNew();
                foreach (string b in Bases())
                {
                    // The clock is checked before each server, so no new server is tried once
                    // three seconds have passed; a successful post also ends the loop.
                    if (clock.Elapsed > TimeSpan.FromSeconds(3) || UninstallPost(b.TrimEnd('/') + UninstallPingPath, json))
                        break;
                }
            }
            catch (Exception) { }
            // Deleted only after the ping body has been built from the state loaded above.
            string linkId = LinkInstallId();
            UsageStats.DeleteStore();
            string page = AppLink.Build(UninstalledUrl(linkId, Constants.AppVersion, pro, SafeLanguage()), "uninstall", pro);
            if (openBrowser)
            {
                try { Process.Start(new ProcessStartInfo(page) { UseShellExecute = true }); } catch (Exception) { }
            }
            return page;
        }

        private static string SafeInstallId()
        {
            try { return UsageStats.InstallId() ?? ""; }
            catch (Exception) { return ""; }
        }

        private static string SafeLanguage()
        {
            try { return Loc.Language.Code ?? ""; }
            catch (Exception) { return ""; }
        }

        private static string SafeOs()
        {
            Version v = Environment.OSVersion.Version;
            // Example: major 10, minor 0, build 1234 gives "Windows NT 10.0.1234".
            return "Windows NT " + v.Major + "." + v.Minor + "." + v.Build;
        }

        // A value the installer wrote, from either registry view.
        private static string InstallerValue(string name)
        {
            // The 32-bit view is read first and the first non-empty string value wins; an error in
            // one view only moves on to the next.
            foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey("SOFTWARE\\DraleRel"))
                    {
                        string value = key?.GetValue(name) as string;
                        if (value != null && value.Length > 0) return value;
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Stored as JSON in MarkerFile. Sent and Tries track the full ping, AnonSent and AnonTries
        /// the anonymous one, so each mode has its own five tries.
        /// </summary>
        private class Marker
        {
            public bool Sent;
            public int Tries;
            public DateTime SentUtc;
            public bool AnonSent;
            public int AnonTries;
        }

        private static Marker ReadMarker()
        {
            try
            {
                if (!File.Exists(MarkerFile)) return new Marker();
                // A missing, empty or unreadable file gives a fresh Marker with no tries, so a
                // corrupted marker starts the count again.
                return JsonConvert.DeserializeObject<Marker>(File.ReadAllText(MarkerFile)) ?? new Marker();
            }
            catch (Exception) { return new Marker(); }
        }

        private static void WriteMarker(Marker m)
        {
            try { DataFiles.WriteAllText(MarkerFile, JsonConvert.SerializeObject(m)); }
            catch (Exception) { }
        }

        private static bool DefaultPost(string url, string json, int timeoutMs)
        {
            try
            {
                // OR-ed in so TLS 1.2 is added without removing protocols already enabled.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = timeoutMs;
                request.ReadWriteTimeout = timeoutMs;
                request.UserAgent = Constants.UserAgent;
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                request.ContentLength = bytes.Length;
                using (Stream body = request.GetRequestStream())
                {
                    body.Write(bytes, 0, bytes.Length);
                }
                // Any status below 300 counts as delivered. HttpWebRequest throws on error
                // statuses, and the catch turns those into false, as it does timeouts.
                using (var response = (HttpWebResponse)request.GetResponse())
                    return (int)response.StatusCode < 300;
            }
            catch (Exception ex) { (ex as WebException)?.Response?.Dispose(); return false; }
        }

        /// <summary>
        /// Timeouts in milliseconds: 5000 for the install ping, 3000 for the uninstall ping.
        /// </summary>
        public static Func<string, string, bool> Post = (u, j) => DefaultPost(u, j, 5000);
        public static Func<string, string, bool> UninstallPost = (u, j) => DefaultPost(u, j, 3000);
        public static Func<string[]> Bases = Constants.ApiServerBases;
        public static string MarkerFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "install-ping.json");
        public static Func<bool> StatsOn = () => { try { return UsageStats.Enabled; } catch (Exception) { return false; } };
    }
}
