/*
 * Holds the collector's limits, its replaceable inputs and its value checks. The inputs are clock,
 * version, plan, language, stats id and kill switch, each a delegate that tests can swap. The
 * checks reduce any candidate field to a lower-case identifier, a dotted version, a clamped count
 * or a boolean, or to null. Build, in the other partial, keeps a field only when Clean returns
 * non-null, so FieldKinds and the regexes here decide what can leave the machine. StatsId reads or
 * creates the persistent id through Mutate and caches it. Start settles consent before it sets
 * _active, and every recording path checks that flag first.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Services.Admin;
using Services.Definitions;
using Services.Interfaces;
using Services.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Services.Utils
{
    /// <summary>
    /// Anonymous usage stats. Only the name list and per-name field sets in
    /// <see cref="EventFields"/> leave the machine, so deciding what contributes lives in this
    /// client. English only; nothing here carries text a person wrote, a file name or a path.
    ///
    /// The queue is file-only, capped at 500 events / 64 KB and trimmed oldest-first. Batches hold
    /// at most 200 events, events older than 30 days are dropped, and a send is tried at most once
    /// every 20 hours. Disabled when <c>feature.usagestats</c> reads false.
    /// </summary>
    public static partial class UsageStats
    {
        public const bool DefaultBeforeAnswer = false;
        /// <summary>
        /// Append enforces both caps: the event count first, then the serialized UTF-8 size of the
        /// whole queue.
        /// </summary>
        public const int MaxEvents = 500;
        public const int MaxQueueBytes = 65536;
        /// <summary>What the uninstall feedback page and the browser ping carry.</summary>
        public const int UninstallEvents = 10;
        /// <summary>Path only; appended to each of <see cref="Bases"/>.</summary>
        public const string UploadPath = "/api/usage";
        /// <summary>The batch schema.</summary>
        public const int Schema = 1;
        /// <summary>The <c>feature</c> value the kill switch is read under.</summary>
        public const string Feature = "usagestats";

        /// <summary>
        /// Filled by StatsId only with a non-empty id; ForgetStatsId clears it so the next call
        /// reads the file again.
        /// </summary>
        private static string _statsId;
        /// <summary>
        /// Read without the lock by Start, Record and AppStarted. It stays false until Start or
        /// UseForTests sets it, so nothing is recorded before consent is settled.
        /// </summary>
        private static volatile bool _active;
        /// <summary>
        /// Cache for CachedPro: the time of the last remote check, its result, and the last local
        /// license state seen. A null _proSeen means none has been seen, so the first call always
        /// resets the timer.
        /// </summary>
        private static DateTime _proAt;
        private static bool _pro;
        private static bool? _proSeen;

        /// <summary>
        /// Public so tests can point it elsewhere; Mutate creates the directory before each write.
        /// </summary>
        public static string StoreFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "usage-stats.json");
        /// <summary>
        /// Event times, day keys and send spacing all read this clock, but CachedPro reads the
        /// system clock directly.
        /// </summary>
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;
        public static Func<string> AppVersion = () => Constants.AppVersion;
        public static Func<string> WindowsVersion = () => Constants.WindowsVersion;
        /// <summary>
        /// Defaults to CachedPro, so the remote subscription check runs at most once every ten
        /// minutes for a given local license state.
        /// </summary>
        public static Func<bool> IsPro = CachedPro;
        public static Func<string> Language = () =>
        {
            // A failure yields an empty string, and Build then leaves the language out of the
            // envelope.
            try { return Loc.Language?.Code ?? ""; }
            catch (Exception) { return ""; }
        };
        public static Func<string> InstallId = () =>
        {
            // The install id sent is the stats id kept in the state file.
            try { return StatsId(); }
            catch (Exception) { return ""; }
        };
        public static Func<bool> KillSwitchOn = () =>
        {
            // True means collection may run. A failure to read the flag also returns true, so an
            // unreadable flag does not stop collection.
            try { return FeatureFlags.IsOn(Feature); }
            catch (Exception) { return true; }
        };

        /// <summary>
        /// One lock for every read-change-write of the state file in this process, used by Mutate
        /// and DeleteStore.
        /// </summary>
        private static readonly object Gate = new object();

        // ------------------------------------------------------------------ ids / numbers

        /// <summary>The largest count any field may carry.</summary>
        public const long MaxCount = 1000000000000L;

        /// <summary>Lower-case identifier or null. Non-identifier strings are not sent.</summary>
        public static string ToId(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            // Trimmed and lower-cased before matching, so " Home " becomes "home". Anything over
            // 48 characters, or starting with "_" or "-", gives null.
            var v = s.Trim().ToLowerInvariant();
            return IdRx.IsMatch(v) ? v : null;
        }

        /// <summary>
        /// Maps each field to the check Clean applies. A field missing here is always dropped, even
        /// where EventFields lists it for an event.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Kind> FieldKinds =
            new System.Collections.Generic.Dictionary<string, Kind>
            {
                { Fields.ScanKind, Kind.Id },    { Fields.JunkMb, Kind.Count },  { Fields.Cookies, Kind.Count },
                { Fields.Spyware, Kind.Bool },   { Fields.SpywareCount, Kind.Count }, { Fields.Outdated, Kind.Count },
                { Fields.Note, Kind.Bool },      { Fields.Offer, Kind.Bool },    { Fields.Campaign, Kind.Id },
                { Fields.Medium, Kind.Id },      { Fields.Via, Kind.Id },        { Fields.Popup, Kind.Id },
                { Fields.Clicked, Kind.Bool },   { Fields.Screen, Kind.Id },     { Fields.From, Kind.Version },
                { Fields.To, Kind.Version },     { Fields.Category, Kind.Id },   { Fields.Reason, Kind.Id },
                { Fields.Trigger, Kind.Id },     { Fields.Why, Kind.Id },        { Fields.Detail, Kind.Id },
                { Fields.Button, Kind.Id },      { Fields.How, Kind.Id },        { Fields.Stage, Kind.Id },
                { Fields.Src, Kind.Id },         { Fields.OfferId, Kind.Id },    { Fields.Milestone, Kind.Id },
                { Fields.Value, Kind.Count },    { Fields.Step, Kind.Id },       { Fields.Seconds, Kind.Count },
                { Fields.Files, Kind.Count },    { Fields.Items, Kind.Count },   { Fields.Limit, Kind.Id }
            };

        /// <summary>
        /// 1 to 48 characters, the first a lower-case letter or digit.
        /// </summary>
        private static readonly Regex IdRx = new Regex("^[a-z0-9][a-z0-9_-]{0,47}$", RegexOptions.CultureInvariant);
        private static readonly Regex VersionRx = new Regex("^\\d{1,5}(\\.\\d{1,5}){1,3}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// 8 to 64 letters, digits or hyphens; a Guid in "N" form (32 hex characters) fits.
        /// </summary>
        private static readonly Regex InstallIdRx = new Regex("^[A-Za-z0-9-]{8,64}$", RegexOptions.CultureInvariant);
        private static readonly Regex LangRx = new Regex("^[a-z]{2,3}(-[A-Za-z]{2,4})?$", RegexOptions.CultureInvariant);

        /// <summary>Check kinds accepted verbatim; anything else becomes <c>other</c>.</summary>
        public static readonly string[] ScanKinds =
            { "ai", "manual", "quick-check", "automatic", "after-update", "scheduled" };

        /// <summary>What codes <c>reason</c> and the not-checked lines may carry. Anything that could be
        /// text (paths, exception messages) does not match and becomes <c>other</c>.</summary>
        private static readonly Regex ReasonRx = new Regex(
            "^(failed|noresponse|cancelled|folderbudget|engineunfinished|unfinished|watchdog[a-z]{1,30}|software[a-z]{1,20}-[a-z]{1,30})$",
            RegexOptions.CultureInvariant);

        public static string ScanKindId(string kind)
        {
            // Spaces become hyphens, so "Quick Check" becomes "quick-check" and matches; null or
            // an unlisted kind gives "other".
            var k = (kind ?? "").Trim().ToLowerInvariant().Replace(' ', '-');
            return Array.IndexOf(ScanKinds, k) >= 0 ? k : "other";
        }

        public static string ReasonId(string code)
        {
            // Dots become hyphens before matching: "SoftwareScan.Timeout" becomes
            // "softwarescan-timeout", which fits the software pattern. A path or a message does
            // not fit and gives "other".
            var r = (code ?? "").Trim().ToLowerInvariant().Replace('.', '-');
            return ReasonRx.IsMatch(r) ? r : "other";
        }

        /// <summary>Coarse and allow-list only. Returns null for anything not sendable.</summary>
        internal static object Clean(string field, object value)
        {
            // Null is always dropped, whatever the field.
            if (value == null) return null;
            Kind kind;
            if (!FieldKinds.TryGetValue(field, out kind)) return null;
            switch (kind)
            {
                case Kind.Bool:
                    // Only a real bool passes; the string "true" is rejected.
                    return value is bool ? (bool?)(bool)value : null;
                case Kind.Count:
                    long v;
                    // Only int, long and non-NaN double are accepted; a double is truncated toward
                    // zero, and float, decimal or short values are rejected.
                    if (value is int) v = (int)value;
                    else if (value is long) v = (long)value;
                    else if (value is double && !double.IsNaN((double)value)) v = (long)(double)value;
                    else return null;
                    // Clamped to 0..MaxCount and returned as a boxed long: -5 gives 0, and
                    // 2,000,000,000,000 gives 1,000,000,000,000.
                    return Math.Max(0, Math.Min(MaxCount, v));
                case Kind.Version:
                    var ver = value as string;
                    return ver != null && VersionRx.IsMatch(ver) ? (object)ver : null;
                default:
                    // Covers Kind.Id. Clean does not lower-case, so callers pass values through
                    // ToId or ScanKindId first, or a capitalised id is dropped.
                    var id = value as string;
                    return id != null && IdRx.IsMatch(id) ? (object)id : null;
            }
        }

        private enum Kind { Id, Version, Count, Bool }

        /// <summary>Drops the cached stats identity so the next call reads the state file again.</summary>
        public static void ForgetStatsId() { _statsId = null; }

        /// <summary>Created on first use if it cannot be read.</summary>
        public static string StatsId()
        {
            // Cached after the first successful read or creation.
            if (!string.IsNullOrEmpty(_statsId)) return _statsId;
            string id = null;
            // A stored id that still matches InstallIdRx is reused and the callback returns false,
            // so nothing is written. Otherwise a new Guid is stored. The callback may run more
            // than once, so it assigns id rather than adding to it.
            Mutate(st =>
            {
                if (!string.IsNullOrEmpty(st.StatsId) && InstallIdRx.IsMatch(st.StatsId)) { id = st.StatsId; return false; }
                id = st.StatsId = Guid.NewGuid().ToString("N"); return true;
            });
            // Only a non-empty id is cached; when none was obtained the result is an empty string
            // and the next call tries again.
            if (!string.IsNullOrEmpty(id)) _statsId = id;
            return id ?? "";
        }

        // -------------------- switches --------------------

        /// <summary>Subscribes the Telemetry notifier once. Safe to call more than once.</summary>
        public static void Start()
        {
            // Returns at once when already active, which keeps the screen handler from being
            // attached twice. After UseForTests, which sets _active, no handler is attached.
            if (_active) return;
            // Settled before the collector turns on, so a refused installer never records one event.
            SettleChoice(true);
            _active = true;
            // The handler swallows every exception so a failed record never reaches the code
            // raising the screen event.
            try { Telemetry.ScreenWasShown += key => { try { ScreenOpened(key); } catch (Exception) { } }; }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------ test seam

        public static void UseForTests(string file, Func<DateTime> now, bool pro = false,
            string lang = "en", string installId = "0123456789abcdef", string version = "5.4.0.2",
            bool? answer = true)
        {
            // Redirects every input to fixed values. _active is set directly, so Start's settling
            // and screen subscription are skipped.
            StoreFile = file;
            UtcNow = now;
            IsPro = () => pro;
            Language = () => lang;
            InstallId = () => installId;
            AppVersion = () => version;
            KillSwitchOn = () => true;
            _active = true;
            // Installer and region never leak between tests.
            InstallerChoice = () => null;
            GeoId = () => (int?)244;   // United States, not an opt-in region
            // A null answer leaves the consent in the test file as it is; otherwise SetEnabled
            // writes it with "settings" as the source.
            if (answer.HasValue) SetEnabled(answer.Value);
        }

        /// <summary>
        /// Restores only the installer and region readers and deactivates; the other delegates keep
        /// their test values.
        /// </summary>
        public static void ResetForTests()
        {
            _active = false;
            InstallerChoice = DefaultInstallerChoice;
            GeoId = DefaultGeoId;
        }
    }
}
