/*
 * Covers consent, persistence, recording, the uninstall summary and the daily upload. All state
 * lives in one JSON file that changes only through Mutate: it reads the file, lets a callback
 * decide and writes back while holding the Gate lock and an exclusive file share, and a callback
 * returning false writes nothing. Consent comes from an unseen installer answer first, then the
 * region default, then settings. Record builds an event outside the lock, and Append adds it to
 * the capped Queue and the short Recent tail. TrySendDaily stamps the try time, ages the queue,
 * posts gzipped chunks to each base in turn and then removes the chunks that were settled, by key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Admin;
using Services.Definitions;
using Services.Interfaces;
using Services.Localization;

namespace Services.Utils
{
    public static partial class UsageStats
    {
        private static bool CachedPro()
        {
            // When the local license state changes, the ten-minute remote cache no longer applies.
            var local = LicenseState.IsPro;
            // A change in the local license state zeroes the cache time, so the next line falls
            // through to a fresh remote check.
            if (local != _proSeen) { _proSeen = local; _proAt = DateTime.MinValue; }
            if ((DateTime.UtcNow - _proAt).TotalMinutes < 10) return _pro;
            // A throwing check counts as free.
            try { _pro = new SubscriptionUtils().MayBePaidUser(); }
            catch (Exception) { _pro = false; }
            _proAt = DateTime.UtcNow;
            return _pro;
        }

        // ------------------------------------------------------------------ state file

        private static State Parse(string text)
        {
            // Empty or whitespace text, a JSON null and malformed text all give a fresh State
            // whose Enabled is null.
            try { return string.IsNullOrWhiteSpace(text) ? new State() : JsonConvert.DeserializeObject<State>(text) ?? new State(); }
            catch (Exception) { return new State(); }
        }

        /// <summary>Missing, unreadable or garbled all read as "no answer yet".</summary>
        public static State Load()
        {
            // Takes no lock and no exclusive share; any read or parse failure returns a fresh
            // State.
            try { return File.Exists(StoreFile) ? Parse(File.ReadAllText(StoreFile)) : new State(); }
            catch (Exception) { return new State(); }
        }

        /// <summary>
        /// Read-decide-write under one process-wide lock and one cross-process share that allows no reader. Returning false
        /// writes nothing. The whole operation is bounded: a write slips between this process' opens, so a sustained run of
        /// losses is theoretically possible, and giving up just skips one unessential count. The lock also makes the
        /// "first scan" moment exactly once even with the background worker and a foreground scan both calling in.
        /// </summary>
        private static bool Mutate(Func<State, bool> change)
        {
            lock (Gate)
            {
                // The callback can run more than once per call: once on a throwaway empty State
                // when the file is missing, and again after each retried IOException. Callbacks
                // therefore assign captured values instead of adding to them. At most 20 tries
                // with 100 ms sleeps, about two seconds of waiting.
                for (var attempt = 0; attempt < 20; attempt++)
                {
                    try
                    {
                        // A file that does not exist yet loads as an empty state; if the very first
                        // mutation is one that changes nothing, the all-defaults file must not be
                        // created. (A corrupt file is still rewritten, below.)
                        if (!File.Exists(StoreFile) && !change(new State())) return false;

                        // Runs on every attempt; CreateDirectory does nothing when the folder
                        // already exists.
                        Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
                        // FileShare.None makes a second opener throw IOException, which the loop
                        // below retries.
                        using (var fs = new FileStream(StoreFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                        {
                            string json;
                            // leaveOpen is true, so disposing the reader keeps fs open for the
                            // write.
                            using (var r = new StreamReader(fs, Encoding.UTF8, true, 4096, true))
                                json = r.ReadToEnd();

                            // A corrupt file parses as a fresh State, so a callback that returns
                            // true overwrites it.
                            var s = Parse(json);
                            if (!change(s)) return false;

                            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(s, Formatting.None));
                            // Rewinding and truncating before the write keeps a shorter JSON from
                            // leaving a tail of old bytes.
                            fs.Position = 0;
                            fs.SetLength(0);
                            fs.Write(data, 0, data.Length);
                            return true;
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Fallback when the exclusive open is denied: read and write through
                        // DataFiles without the share; any failure here returns false with no
                        // retry.
                        try
                        {
                            var s = Parse(File.Exists(StoreFile) ? File.ReadAllText(StoreFile) : "");
                            if (!change(s)) return false;
                            DataFiles.WriteAllText(StoreFile, JsonConvert.SerializeObject(s, Formatting.None));
                            return true;
                        }
                        catch (Exception) { return false; }
                    }
                    catch (IOException)
                    {
                        // Only IOException is retried; every other exception ends the call with
                        // false.
                        Thread.Sleep(100);
                    }
                    catch (Exception) { return false; }
                }
                return false;
            }
        }

        // ------------------------------------------------------------------ consent

        /// <summary>On only after an explicit yes, whether from the installer, the region default or
        /// settings; no answer counts as off.</summary>
        public static bool IsEnabled(State s) { return s.Enabled == true; }

        /// <summary>
        /// True once any source stored a yes or a no, so a decline counts as answered.
        /// </summary>
        public static bool Answered { get { return Load().Enabled.HasValue; } }

        /// <summary>The email report-page link carries the stats id only while the person agreed.</summary>
        public static bool IdInLinks { get { return Enabled; } }

        /// <summary>
        /// Reads the file on every call; nothing is cached.
        /// </summary>
        public static bool Enabled { get { return IsEnabled(Load()); } }

        /// <summary>Removes the state file; when the stored answer is a decline, only that answer is
        /// kept.</summary>
        public static void DeleteStore()
        {
            try
            {
                // True when the stored answer is a decline. That file is rewritten to hold only
                // Enabled = false so the refusal survives; otherwise the file is deleted, and the
                // next SettleChoice(true) can store a region default again. The cached stats id is
                // left for ForgetStatsId.
                var agreed = Load().Enabled == false;
                lock (Gate)
                {
                    if (agreed) DataFiles.WriteAllText(StoreFile, JsonConvert.SerializeObject(new State { Enabled = false }));
                    else DataFiles.Delete(StoreFile);
                }
            }
            catch (Exception) { }
        }

        public static void SetEnabled(bool on)
        {
            // Marks settings as the source. InstallerToken is untouched, so an installer answer
            // with an unseen token still overrides this at the next SettleChoice.
            Mutate(s =>
            {
                s.Enabled = on;
                s.ChoiceFrom = "settings";
                // A no empties the queue, the recent tail, the feature-day map and the drop
                // counter, so nothing gathered before the refusal is sent or shown later.
                if (!on) { s.Queue.Clear(); s.Recent.Clear(); s.FeatureDays.Clear(); s.Dropped = 0; }
                return true;
            });
        }

        // ------------------------------------------------------------------ defaults by region

        /// <summary>Country codes that get the opt-in default: the EU plus UK, Switzerland, Iceland,
        /// Norway, Liechtenstein, Brazil. Everyone else keeps on-by-default.</summary>
        public static readonly IReadOnlyCollection<string> OptInCountryCodes = new HashSet<string>(
            new[] { "AT", "BE", "BG", "HR", "CY", "CZ", "DK", "EE", "FI", "FR", "DE", "GR", "HU", "IE",
                    "IT", "LV", "LT", "LU", "MT", "NL", "PL", "PT", "RO", "SK", "SI", "ES", "SE",
                    "IS", "LI", "NO", "GB", "CH", "BR" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>Which WINDOWS region numbers get the opt-in default (Microsoft GeoID table):
        /// the 27 EU member states plus Iceland, Liechtenstein, Norway, United Kingdom,
        /// Switzerland and Brazil.</summary>
        public static readonly IReadOnlyDictionary<int, string> OptInRegions = new Dictionary<int, string>
        {
            { 14, "Austria" }, { 21, "Belgium" }, { 35, "Bulgaria" }, { 108, "Croatia" },
            { 59, "Cyprus" }, { 75, "Czechia" }, { 61, "Denmark" }, { 70, "Estonia" }, { 77, "Finland" },
            { 84, "France" }, { 94, "Germany" }, { 98, "Greece" }, { 109, "Hungary" }, { 68, "Ireland" },
            { 118, "Italy" }, { 140, "Latvia" }, { 141, "Lithuania" }, { 147, "Luxembourg" }, { 163, "Malta" },
            { 176, "Netherlands" }, { 191, "Poland" }, { 193, "Portugal" }, { 200, "Romania" },
            { 143, "Slovakia" }, { 212, "Slovenia" }, { 217, "Spain" }, { 221, "Sweden" },
            { 110, "Iceland" }, { 145, "Liechtenstein" }, { 177, "Norway" }, { 242, "United Kingdom" },
            { 223, "Switzerland" }, { 32, "Brazil" }
        };

        /// <summary>
        /// Both are replaceable so tests can fix the region and the installer answer.
        /// </summary>
        public static Func<int?> GeoId = DefaultGeoId;
        public static Func<Tuple<bool, string>> InstallerChoice = DefaultInstallerChoice;

        /// <summary>True when the installer recorded that the person made the choice themselves.</summary>
        public static Func<bool> InstallerChoiceByUser = () =>
        {
            // The 32-bit view is read first, and the first view holding a string value decides:
            // "user" gives true, any other string false, and no value anywhere false.
            var hives = new[] { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (var view in hives)
                try
                {
                    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\DraleRel", false))
                    {
                        // A non-string value counts as absent.
                        var by = key == null ? null : key.GetValue("UsageStatsBy") as string;
                        if (by != null) return by == "user";
                    }
                }
                catch (Exception) { }
            return false;
        };

        /// <summary>
        /// Called only from DefaultGeoId, where any exception, including a missing entry point,
        /// falls back to the registry.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetUserGeoID(int geoClass);

        /// <summary>A missing, malformed or listed country code needs the opt-in default.</summary>
        public static bool NeedsOptInCountry(string country)
        {
            // " de " is trimmed to "de", which is listed (case ignored), giving true; "US" gives
            // false; "USA" gives true because its length is not 2.
            return country == null || country.Trim().Length != 2 || OptInCountryCodes.Contains(country.Trim());
        }

        /// <summary>An unknown region or a listed one needs the opt-in default.</summary>
        public static bool NeedsOptIn(int? geoId)
        {
            // Null, zero or a negative number give true; 94, which is listed, gives true; an
            // unlisted positive number gives false.
            return !geoId.HasValue || geoId.Value <= 0 || OptInRegions.ContainsKey(geoId.Value);
        }

        private static int? DefaultGeoId()
        {
            // The API result is used when positive; otherwise the per-user registry value is
            // parsed as a string. Null when neither is positive, which NeedsOptIn treats as
            // opt-in.
            try { var g = GetUserGeoID(16); if (g > 0) return g; } catch (Exception) { }
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(@"Control Panel\International\Geo", false))
                { int g; if (int.TryParse(k == null ? null : k.GetValue("Nation") as string, out g) && g > 0) return g; }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>The installer's answer and its token, read from the 32-bit hive first, then the
        /// 64-bit one; null when neither holds one.</summary>
        private static Tuple<bool, string> DefaultInstallerChoice()
        {
            var hives = new[] { RegistryView.Registry32, RegistryView.Registry64 };
            foreach (var view in hives)
                try
                {
                    using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(@"SOFTWARE\DraleRel", false))
                    {
                        // Only the strings "1" and "0" count; any other value, or none, lets the
                        // next view be tried.
                        var ans = key == null ? null : key.GetValue("UsageStats") as string;
                        var token = key == null ? null : key.GetValue("UsageStatsAt") as string;
                        if (ans == "1" || ans == "0")
                            return Tuple.Create(ans == "1", token ?? "");
                    }
                }
                catch (Exception) { }
            return null;
        }

        /// <summary>Settles an installer decision whose token was not seen yet; a refusal clears what
        /// is buffered. Where there is no answer at all and <paramref name="useRegion"/> is true, the
        /// region default is stored; otherwise the answer stays open.</summary>
        public static void SettleChoice(bool useRegion)
        {
            try
            {
                // Read outside the lock; the callback below compares it with the freshly read
                // state.
                var inst = InstallerChoice();
                Mutate(s =>
                {
                    // An installer answer wins whenever its token differs from the stored one,
                    // even over a choice made in settings; the same token means it was already
                    // applied.
                    if (inst != null && s.InstallerToken != inst.Item2)
                    {
                        s.Enabled = inst.Item1;
                        s.InstallerToken = inst.Item2;
                        s.ChoiceFrom = InstallerChoiceByUser() ? "installer-user" : "installer";
                        // An installer decline clears the buffers just as SetEnabled(false) does.
                        if (!inst.Item1) { s.Queue.Clear(); s.Recent.Clear(); s.FeatureDays.Clear(); s.Dropped = 0; }
                        return true;
                    }
                    // A stored answer, or useRegion false, ends here. TrySendDaily passes false,
                    // so only Start can store a region default.
                    if (s.Enabled.HasValue || !useRegion) return false;
                    // A listed region stores false (opt-in); an unlisted one stores true.
                    s.Enabled = !NeedsOptIn(GeoId());
                    s.ChoiceFrom = "region";
                    return true;
                });
            }
            catch (Exception) { }
        }

        /// <summary>The event with its envelope and its allow-listed, cleaned fields; null for an
        /// unknown name.</summary>
        public static Ev Build(string name, IDictionary<string, object> fields)
        {
            string[] allowed;
            // A null name, or one missing from EventFields, gives null, and Record then returns
            // false.
            if (name == null || !EventFields.TryGetValue(name, out allowed)) return null;
            // Envelope parts are read once here, outside the lock, so Mutate retries reuse the
            // same event.
            var ev = new Ev { Name = name, Utc = TruncSeconds(UtcNow()) };
            try { var v = AppVersion(); if (v != null && VersionRx.IsMatch(v)) ev.Version = v; } catch (Exception) { }
            // A failed plan check records "free"; a version, language or id that fails its check
            // is left out.
            try { ev.Plan = IsPro() ? "pro" : "free"; } catch (Exception) { ev.Plan = "free"; }
            try { var l = Language(); if (!string.IsNullOrEmpty(l) && LangRx.IsMatch(l)) ev.Lang = l; } catch (Exception) { }
            try { var i = InstallId(); if (!string.IsNullOrEmpty(i) && InstallIdRx.IsMatch(i)) ev.InstallId = i; } catch (Exception) { }
            if (fields != null)
                foreach (var kv in fields)
                {
                    // A field not listed for this event is skipped, even where FieldKinds knows
                    // it.
                    if (Array.IndexOf(allowed, kv.Key) < 0) continue;
                    var clean = Clean(kv.Key, kv.Value);
                    // F stays null when no field survives, and the "f" property is then omitted
                    // from the JSON.
                    if (clean != null) (ev.F ?? (ev.F = new Dictionary<string, object>()))[kv.Key] = clean;
                }
            return ev;
        }

        /// <summary>UTC, cut to whole seconds.</summary>
        private static DateTime TruncSeconds(DateTime t)
        {
            // Local times are converted; Unspecified times are taken as UTC already.
            t = t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
            // 12:00:05.750 becomes 12:00:05.
            return new DateTime(t.Ticks - (t.Ticks % TimeSpan.TicksPerSecond), DateTimeKind.Utc);
        }

        // ------------------------------------------------------------------ recording

        /// <summary>An unrecognised name or field, or anything rejected by <see cref="Clean"/>, is
        /// dropped before it reaches the queue. A save failure also does not leak into the app.</summary>
        public static bool Record(string name, IDictionary<string, object> fields = null)
        {
            // No gate, so the event is kept whenever consent and the kill switch allow.
            return Record(name, fields, null);
        }

        private static bool Record(string name, IDictionary<string, object> fields, Func<State, bool> gate)
        {
            try
            {
                // The kill switch is deliberately not cached: it can turn collection off for a
                // running installation, including a legal or privacy stop.
                if (!_active || !KillSwitchOn()) return false;
                // Built outside the lock; a gate that later returns false discards it.
                var ev = Build(name, fields);
                if (ev == null) return false;
                return Mutate(s =>
                {
                    // Consent is checked on the state read inside the lock, so a refusal written
                    // just before wins.
                    if (!IsEnabled(s)) return false;
                    // The gate runs only after consent passes. Its state changes are written
                    // together with the event, or not at all.
                    if (gate != null && !gate(s)) return false;
                    Append(s, ev);
                    return true;
                });
            }
            catch (Exception) { return false; }
        }

        /// <summary>Adds to the queue and the bounded recent tail; the queue is trimmed oldest-first,
        /// by count and then by bytes.</summary>
        internal static void Append(State s, Ev e)
        {
            // Every event also goes to Recent, which keeps the last UninstallEvents entries;
            // events trimmed from Recent are not counted as dropped.
            s.Queue.Add(e);
            s.Recent.Add(e);
            while (s.Recent.Count > UninstallEvents) s.Recent.RemoveAt(0);
            // Count cap: with 500 events queued, adding one removes the oldest and adds one to
            // Dropped.
            while (s.Queue.Count > MaxEvents) { s.Queue.RemoveAt(0); s.Dropped++; }
            // The queue is serialized once; each removal then subtracts the event's size plus one
            // byte for its comma. At 65,600 bytes with a 120-byte oldest event, 121 is subtracted
            // to give 65,479, still over the cap, so another event goes.
            var size = Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(s.Queue));
            while (size > MaxQueueBytes && s.Queue.Count > 0)
            {
                size -= Encoding.UTF8.GetByteCount(JsonConvert.SerializeObject(s.Queue[0])) + 1;
                s.Queue.RemoveAt(0);
                s.Dropped++;
            }
        }

        private static Dictionary<string, object> F(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Pairs of key and value; an odd trailing element is ignored, a repeated key keeps the
            // later value, and nulls are kept here for Clean to drop.
            for (var i = 0; i + 1 < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        // ------------------------------------------------------------------ typed shorthand

        /// <summary>The very first scan started; later scans record nothing here.</summary>
        public static void ScanStarted(bool scannedBefore)
        {
            if (scannedBefore) return;
            // Recorded inside the lock, once; a second concurrent caller finds the flag already set
            // and the mutation records nothing, so the counter counts one and an event is built only
            // for the writer that will keep it.
            Record(Events.FirstScanStarted, null, s =>
            {
                if (s.FirstScanStarted) return false;
                s.FirstScanStarted = true;
                return true;
            });
        }

        public static void ScanFinished(string kind, long junkBytes, long cookies, long spyware, long outdatedPrograms)
        {
            // Claimed only after the first start is stored, and only once. Record checks consent
            // and the kill switch before the gate runs, so while collection is off the flag stays
            // unset.
            Record(Events.FirstScanFinished, null, s =>
            {
                if (!s.FirstScanStarted || s.FirstScanFinished) return false;
                s.FirstScanFinished = true;
                return true;
            });
            // Integer division to whole MB: 5,500,000 bytes gives 5, and a negative size gives 0.
            // Clean clamps the other counts.
            Record(Events.ScanResult, F(Fields.ScanKind, ScanKindId(kind),
                Fields.JunkMb, Math.Max(0, junkBytes) / (1024L * 1024L),   // MB, so it fits the count range
                Fields.Cookies, cookies,
                Fields.Spyware, spyware > 0,      // whether any detection was found
                Fields.SpywareCount, spyware, Fields.Outdated, outdatedPrograms));
        }

        public static void CleanClicked() { Record(Events.CleanClicked); }

        /// <summary>Once per completed check while the note is showing; the offer half only when the
        /// small upgrade offer appears instead of the note.</summary>
        public static void ScanCompleteNoteShown(bool note, bool offer)
        {
            // Nothing is recorded when both are false.
            if (note || offer) Record(Events.ScanCompleteNoteShown, F(Fields.Note, note, Fields.Offer, offer));
        }

        /// <summary>The checkout page was created (not whether anyone paid).</summary>
        public static void CheckoutOpened(string campaign, string medium, string via = "browser")
        {
            // Any part ToId rejects becomes null, and Clean then drops it.
            Record(Events.CheckoutOpened, F(Fields.Campaign, ToId(campaign), Fields.Medium, ToId(medium),
                Fields.Via, ToId(via)));
        }

        /// <summary>An automatic popup actually appeared on screen (not merely eligible or queued).</summary>
        /// <param name="offerId">Server offer id when a promo drove the popup, null for defaults.</param>
        public static void PopupShown(string popupType, string offerId = null)
        {
            // A null offerId leaves the field out.
            Record(Events.PopupShown, F(Fields.Popup, ToId(popupType), Fields.OfferId, ToId(offerId)));
        }

        /// <summary>A person clicked the popup's main action button (not the corner close
        /// control, which is what <c>clicked=false</c> on <see cref="PopupClosed"/> counts).</summary>
        /// <param name="offerId">Server offer id when a promo drove the popup, null for defaults.</param>
        public static void PopupClicked(string popupType, string offerId = null)
        {
            Record(Events.PopupClicked, F(
                Fields.Popup, ToId(popupType),
                Fields.OfferId, ToId(offerId)));
        }

        /// <summary>An automatic popup went away, once per appearance.</summary>
        /// <param name="clicked">True when the person used the popup's own actions (checkout opened
        /// or declined); false when they abandoned it with the corner control or Esc.</param>
        public static void PopupClosed(string popupType, bool clicked)
        {
            Record(Events.PopupClosed, F(Fields.Popup, ToId(popupType), Fields.Clicked, clicked));
        }

        /// <summary>
        /// Case is ignored, though ToId has already lower-cased the key.
        /// </summary>
        private static readonly HashSet<string> NotFeatures = new HashSet<string>(
            new[] { "home", "scanning", "results", "complete", "detail", "programs" }, StringComparer.OrdinalIgnoreCase);

        /// <summary>A new on-screen section was shown (a <c>Telemetry.ScreenWasShown</c> key). Screens
        /// that are not features are not tracked.</summary>
        /// <returns>True when the view was recorded; a second view of the same feature on the same
        /// day, and anything rejected, is not.</returns>
        public static bool ScreenOpened(string key)
        {
            var id = ToId((key ?? "").Split(':')[0]);   // "protection:drift" → "protection"
            // A key that is not an identifier, or a non-feature screen, gives false without
            // touching the state.
            if (id == null || NotFeatures.Contains(id)) return false;
            // One per day and feature; sending every return to the section would be a visit counter.
            var day = UtcNow().ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The gate refuses a feature already stored for today's local date.
            return Record(Events.ScreenOpened, F(Fields.Screen, id), s =>
            {
                string last;
                if (s.FeatureDays.TryGetValue(id, out last) && last == day) return false;

                // Entries from other days are pruned, so the map holds only today's features: a
                // "protection" entry from an earlier day is gone once "tools" is opened today.
                foreach (var old in s.FeatureDays.Where(kv => kv.Value != day).Select(kv => kv.Key).ToList())
                    s.FeatureDays.Remove(old);
                s.FeatureDays[id] = day;
                return true;
            });
        }

        /// <summary>Something a scan could not check, by category and coarse reason code. No paths.</summary>
        public static void ScanNotChecked(string category, string reasonCode)
        {
            // The category goes through ToId and is dropped if it is not an id, while an unmatched
            // reason becomes "other" rather than being dropped.
            Record(Events.ScanNotChecked, F(Fields.Category, ToId(category), Fields.Reason, ReasonId(reasonCode)));
        }

        // ------------------------------------------------------------------ version change / update

        /// <summary>Once per launch. A version other than the last one seen, except on a fresh first
        /// run, sets the update time and, only when it is a plausible number, records the change. The
        /// version file and the queue become consistent together, or the file is not rewritten and
        /// the next launch retries.</summary>
        public static void AppStarted(bool firstRun)
        {
            try
            {
                // Nothing happens before Start, and nothing at all, not even LastVersion, when the
                // app version fails VersionRx.
                if (!_active) return;
                var now = UtcNow();
                string to = AppVersion();
                if (to == null || !VersionRx.IsMatch(to)) return;
                var ev = KillSwitchOn() ? Build(Events.AppUpdated, null) : null;   // built once, off-lock

                Mutate(s =>
                {
                    // The same version writes nothing.
                    if (string.Equals(s.LastVersion, to, StringComparison.Ordinal)) return false;
                    var old = s.LastVersion;
                    s.LastVersion = to;
                    if (old == null && firstRun) return true;   // fresh install: a change line would only be noise

                    // Stamped whatever the consent state; UninstallPingJson reads it for
                    // daysSinceUpdate.
                    s.LastUpdateUtc = TruncSeconds(now);
                    // Appended only with consent and the kill switch on. Fields are set directly,
                    // skipping Clean: "to" passed VersionRx above and "from" is checked on the
                    // next line.
                    if (ev != null && IsEnabled(s))
                    {
                        ev.F = new Dictionary<string, object> { { "to", to } };
                        // A stored "5.3" becomes "from"; a stored value that fails VersionRx is
                        // left out. With no stored version and firstRun false, only "to" is sent.
                        if (old != null && VersionRx.IsMatch(old)) ev.F["from"] = old;
                        Append(s, ev);
                    }
                    return true;
                });
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------ uninstall feedback ping

        /// <summary>Coarse relative time, the same shape as the report page uses, since the page builder
        /// reads no resource files at run time.</summary>
        public static string Ago(TimeSpan t)
        {
            // Truncated at each step: 45 s gives "45 s", 90 minutes "1 h", 47.9 hours "47 h", 50
            // hours "2 d"; a negative span counts as zero.
            if (t < TimeSpan.Zero) t = TimeSpan.Zero;
            if (t.TotalMinutes < 1) return ((int)t.TotalSeconds) + " s";
            if (t.TotalHours < 1) return ((int)t.TotalMinutes) + " min";
            if (t.TotalHours < 48) return ((int)t.TotalHours) + " h";
            return ((int)t.TotalDays) + " d";
        }

        private static string Fs(Ev e, string f)
        {
            // A missing F or field gives an empty string; a stored bool prints as "true" or
            // "false" after lower-casing.
            object v = null;
            return e.F != null && e.F.TryGetValue(f, out v)
                ? Convert.ToString(v, CultureInfo.InvariantCulture)?.ToLowerInvariant() ?? "" : "";
        }

        /// <summary>One short line for what a stored event means. Built from the name and the already
        /// canonical fields only, never from a free-text field, and no string is ever appended from
        /// the record itself. Unknown names are reported verbatim, so an event added by a later build
        /// still shows up usefully instead of going blank.</summary>
        public static string Describe(Ev e)
        {
            // Every case reads only canonical field values through Fs; a missing field makes its
            // part empty.
            switch (e.Name)
            {
                case Events.PopupShown: return "popup " + Fs(e, Fields.Popup) + " shown";
                case Events.PopupClicked: return "popup " + Fs(e, Fields.Popup) + " clicked";
                case Events.PopupClosed: return "popup " + Fs(e, Fields.Popup) + " closed" +
                        (Fs(e, Fields.Clicked) == "true" ? " after a click" : "");
                case Events.AppUpdated: return (Fs(e, Fields.From) != ""
                        ? "updated from " + Fs(e, Fields.From) + " to " : "updated to ") + Fs(e, Fields.To);
                case Events.ScreenOpened: return "screen " + Fs(e, Fields.Screen) + " opened";
                case Events.FirstScanStarted: return "first scan started";
                case Events.FirstScanFinished: return "first scan finished";
                case Events.ScanResult: return "scan finished";
                case Events.CleanClicked: return "clean clicked";
                // Offer wins when both flags are true.
                case Events.ScanCompleteNoteShown: return "scan-complete " + (Fs(e, Fields.Offer) == "true" ? "offer" : "note") + " shown";
                case Events.CheckoutOpened: return "checkout " + Fs(e, Fields.Campaign) + " opened" +
                        (Fs(e, Fields.Via) != "" ? " (" + Fs(e, Fields.Via) + ")" : "");
                case Events.ScanNotChecked: return Fs(e, Fields.Category) + " not checked" +
                        (Fs(e, Fields.Reason) != "" ? " (" + Fs(e, Fields.Reason) + ")" : "");
                case Events.PopupTriggered: return "popup " + Fs(e, Fields.Popup) + " triggered";
                case Events.PopupSuppressed: return "popup " + Fs(e, Fields.Popup) + " not shown" +
                        (Fs(e, Fields.Why) != "" ? " (" + Fs(e, Fields.Why) + ")" : "");
                case Events.PopupFailed: return "popup " + Fs(e, Fields.Popup) + " failed" +
                        (Fs(e, Fields.Stage) != "" ? " (" + Fs(e, Fields.Stage) + ")" : "");
                case Events.SalesPointViewed: return "sales point " + Fs(e, Fields.Src) + " viewed";
                case Events.SalesPointClicked: return "sales point " + Fs(e, Fields.Src) + " clicked";
                case Events.MilestoneReached: return "milestone " + Fs(e, Fields.Milestone) + " " + Fs(e, Fields.Value) + " reached";
                default: return e.Name;
            }
        }

        // ----------------------------------------------------------------

        /// <summary>The most recent events worth sending, one short line each. Reads the local record
        /// only. The report page builder reads no resource files when it runs, so the wording here is
        /// the wording, not a key. Nothing written by a person reaches this.</summary>
        public static List<Dictionary<string, object>> LastEvents(State s, DateTime nowUtc, int max = 10)
        {
            // Each event goes to both Recent and Queue, and after a reload they are separate
            // objects, so duplicates are merged by value: name, time and fields. Recent still
            // supplies lines after a send has emptied the queue.
            var all = s.Recent.Concat(s.Queue)
                       .GroupBy(x => x.Name + "|" + x.Utc.Ticks + "|" + JsonConvert.SerializeObject(x.F))
                       .Select(g => g.First())
                       .OrderByDescending(x => x.Utc);

            var result = new List<Dictionary<string, object>>();
            foreach (var e in all.Take(max))
            {
                // Negative for an event time in the future; both uses below clamp it to zero.
                var ago = nowUtc - e.Utc;
                var d = new Dictionary<string, object>
                {
                    { "e", e.Name },
                    { "agoSeconds", (long)Math.Max(0, ago.TotalSeconds) },
                    { "line", Describe(e) + " " + Ago(ago) + " before" }   // reads the event's own strings, never free text
                };
                if (e.Version != null) d["v"] = e.Version;
                if (e.F != null) d["f"] = e.F;        // allow-listed canonical values only, same as the wire
                result.Add(d);
            }
            return result;
        }

        /// <summary>
        /// The uninstall feedback ping. Without consent only version, plan and install age go out,
        /// with <c>stats</c> false. <c>daysSinceUpdate</c> falls back to the install age when this
        /// version never recorded an update. <c>stats</c> tells the page which wording to show, so the
        /// server never guesses a person's consent.
        /// </summary>
        public static string UninstallPingJson(State s, string installId, string version, bool pro,
            int daysInstalled, DateTime? installDateUtc, DateTime nowUtc)
        {
            var plan = pro ? "pro" : "free";
            // A negative age becomes 0.
            daysInstalled = Math.Max(0, daysInstalled);

            // Without consent there is no install id and no event list.
            if (!IsEnabled(s))
                return JsonConvert.SerializeObject(new Dictionary<string, object>   // no events captured
                {
                    { "version", version }, { "plan", plan }, { "daysInstalled", daysInstalled }, { "stats", false }
                });

            // Whole days, truncated: an update 10.5 days ago gives 10; with neither date known,
            // the install age is used.
            var baseline = s.LastUpdateUtc ?? installDateUtc;
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "installId", installId ?? "" }, { "version", version }, { "plan", plan },
                { "daysInstalled", daysInstalled },
                { "daysSinceUpdate", baseline != null ? Math.Max(0, (int)(nowUtc - baseline.Value).TotalDays) : daysInstalled },
                { "stats", true }, { "lastEvents", LastEvents(s, nowUtc, UninstallEvents) }
            });
        }

        // ------------------------------------------------------------------ daily send

        public const int MaxPerRequest = 200;
        /// <summary>
        /// Both are used by TrySendDaily: spacing between tries, and the age past which queued
        /// events are dropped.
        /// </summary>
        public static readonly TimeSpan MinBetweenTries = TimeSpan.FromHours(20);
        /// <summary>Queued events older than this are dropped before a batch is built.</summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

        /// <summary>
        /// Returns the HTTP status, 0 for no answer; tests replace it.
        /// </summary>
        public static Func<string, byte[], int> PostGzip = DefaultPostGzip;
        /// <summary>
        /// Tried in order for every chunk.
        /// </summary>
        public static Func<string[]> Bases = Constants.ApiServerBases;
        public static Func<bool> OnOldServer = () =>
        {
            // A failed check counts as the old server, which makes TrySendDaily wait.
            try { return DevOverrides.ServerBase == null && LicenseServers.IsOldServer; }
            catch (Exception) { return true; }
        };

        /// <summary>Whole seconds since 1970 (UTC).</summary>
        private static long Unix(DateTime utc)
        {
            // The cast truncates: 90.9 seconds after the epoch gives 90.
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static string BatchJson(IList<Ev> events, int dropped, DateTime nowUtc)
        {
            // The batch envelope comes from the last event in the list, the newest one since
            // events are appended in order; an empty list uses a blank Ev.
            var first = events.Count > 0 ? events[events.Count - 1] : new Ev();
            var list = new List<Dictionary<string, object>>();
            foreach (var e in events)
            {
                var d = new Dictionary<string, object>
                {
                    { "e", e.Name }, { "t", Unix(e.Utc) }
                };
                // An event repeats an envelope part only when it differs and is not null, so
                // events queued before an update keep their older "v".
                if (e.Version != first.Version && e.Version != null) d["v"] = e.Version;
                if (e.Plan != first.Plan && e.Plan != null) d["p"] = e.Plan;
                if (e.Lang != first.Lang && e.Lang != null) d["l"] = e.Lang;
                if (e.InstallId != first.InstallId && e.InstallId != null) d["i"] = e.InstallId;
                if (e.F != null)
                    foreach (var kv in e.F)
                        if (!d.ContainsKey(kv.Key)) d[kv.Key] = kv.Value;  // envelope wins
                list.Add(d);
            }
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                { "schema", Schema },
                { "installId", first.InstallId ?? "" }, { "version", first.Version ?? "" },
                { "edition", first.Plan ?? "free" }, { "lang", first.Lang ?? "" },
                { "windowsVersion", SafeWindowsVersion() },

                { "sent", Unix(TruncSeconds(nowUtc)) }, { "dropped", Math.Max(0, dropped) },
                { "events", list }
            });
        }

        /// <summary>The declared grammar (three numeric parts). Anything else (a verbose caption in
        /// a locale, say) never leaves the machine.</summary>
        private static string SafeWindowsVersion()
        {
            try
            {
                var v = WindowsVersion() ?? "";
                // Three dot-separated numbers of up to 3, 3 and 6 digits; a four-part or worded
                // string sends as empty.
                return System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d{1,3}\.\d{1,3}\.\d{1,6}$") ? v : "";
            }
            catch (Exception) { return ""; }
        }

        public static byte[] Gzip(string json)
        {
            var raw = Encoding.UTF8.GetBytes(json);
            using (var ms = new MemoryStream())
            {
                // The memory stream is left open, and the gzip stream is disposed before ToArray
                // so its final block is flushed into ms.
                using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true))
                    gz.Write(raw, 0, raw.Length);
                return ms.ToArray();
            }
        }

        public enum SendResult { Off, OldServer, NotDue, Empty, Sent, Failed, Rejected }

        /// <summary>
        /// The daily upload. Without consent or with the kill switch off, what is buffered is cleared;
        /// the old server, a recent attempt or an empty queue waits; otherwise the queue is chunked and
        /// each batch removed only after a 2xx or the server's shape rejection (400/413), which will not
        /// fix itself. 429/5xx/network/write failures keep the queue and retry later. Never throws.
        /// </summary>
        public static SendResult TrySendDaily()
        {
            try
            {
                SettleChoice(false);   // region never; installer/declines may still settle here
                var s = Load();
                // Recent is kept; only the queue is cleared.
                if (!IsEnabled(s) || !KillSwitchOn())
                {
                    if (s.Queue.Count > 0)
                        Mutate(x => { if (IsEnabled(x) && KillSwitchOn()) return false; x.Queue.Clear(); return true; });
                    return SendResult.Off;
                }

                if (OnOldServer()) return SendResult.OldServer;

                var now = UtcNow();
                // Not due within 20 hours after the last try. A last try later than now, from a
                // clock moved back, counts as due.
                if (s.LastTryUtc.HasValue && now - s.LastTryUtc.Value < MinBetweenTries
                    && now >= s.LastTryUtc.Value) return SendResult.NotDue;
                if (s.Queue.Count == 0) return SendResult.Empty;

                // Events past MaxAge are dropped and counted before the batch is built.
                List<Ev> all = null; int dropped = 0;
                // LastTryUtc is written before any post, so a failed send also waits 20 hours. The
                // snapshot and the drop count come from the same locked read.
                if (!Mutate(x =>
                    {
                        x.LastTryUtc = now;
                        var n = x.Queue.RemoveAll(e => now - e.Utc > MaxAge);
                        x.Dropped += n;
                        all = x.Queue.ToList(); dropped = x.Dropped; return true;
                    }) || all == null)
                    return SendResult.Failed;
                // Everything aged out: the removal was still written, and nothing is posted.
                if (all.Count == 0) return SendResult.Empty;

                var result = SendResult.Sent;
                var sent = 0; long bytes = 0; int status = 0;
                // Chunks of 200: 450 events go as 200, 200 and 50.
                for (var start = 0; start < all.Count; start += MaxPerRequest)
                {
                    var chunk = all.Skip(start).Take(MaxPerRequest).ToList();
                    // Only the first chunk carries the drop count.
                    var gz = Gzip(BatchJson(chunk, start == 0 ? dropped : 0, now));
                    bytes += gz.Length;
                    status = 0;
                    foreach (var b in Bases())
                    {
                        // Trace: 0 tries the next base, 503 tries the next base, 404 stops the
                        // loop. A 404 is then neither ok nor a rejection, so it counts as Failed
                        // and the queue is kept.
                        status = PostGzip(b.TrimEnd('/') + UploadPath, gz);
                        // No answer, a 429 or a 5xx moves on to the next base; anything else settles it.
                        if (status >= (int)HttpStatusCode.OK && status < (int)HttpStatusCode.InternalServerError
                            && status != 429) break;
                    }

                    var ok = status >= (int)HttpStatusCode.OK && status < (int)HttpStatusCode.OK + 100;
                    var reject = status == (int)HttpStatusCode.BadRequest || status == (int)HttpStatusCode.RequestEntityTooLarge;
                    // Later chunks are left queued; chunks already settled stay removed.
                    if (!ok && !reject) { result = SendResult.Failed; break; }   // transient: keep it all
                    if (reject) result = SendResult.Rejected;

                    // This chunk is settled either way; drop exactly these instances (a newer
                    // matching one that arrived meanwhile stays). Only a 2xx advances the last-sent time.
                    var keys = new HashSet<string>(chunk.Select(Key));
                    var first = start == 0;
                    Mutate(x =>
                    {
                        x.Queue.RemoveAll(e => keys.Contains(Key(e)));
                        // Settling the first chunk, which reported the drop count, resets Dropped.
                        if (first) x.Dropped = 0;
                        if (ok) x.LastSentUtc = now;
                        return true;
                    });
                    // Counts settled chunks, rejected ones included.
                    sent += chunk.Count;
                }

                try
                {
                    // The status shown is the last post's, for example "HTTP 200".
                    var log = RegistryUtils.GetLogger();
                    if (log != null)
                        log.Info("[Usage stats] " + sent + " of " + all.Count + " events, " + bytes +
                                 " bytes: " + (status == 0 ? "no answer" : "HTTP " + status));
                }
                catch (Exception) { }

                return result;
            }
            catch (Exception) { return SendResult.Failed; }
        }

        private static string Key(Ev e)
        {
            // Includes the install id, unlike the grouping in LastEvents.
            return e.Name + "|" + e.Utc.Ticks + "|" + e.InstallId + "|" + JsonConvert.SerializeObject(e.F);
        }

        /// <summary>One gzip POST, no retries. Returns the HTTP status for the caller's log line; 0 when
        /// there was no answer.</summary>
        private static int DefaultPostGzip(string url, byte[] body)
        {
            try
            {
                // Adds TLS 1.2 to the protocols already enabled, for the whole process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (Exception) { }
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "application/json";
                req.Headers[HttpRequestHeader.ContentEncoding] = "gzip";
                // 15 seconds for the connection and for each read or write.
                req.Timeout = 15000; req.ReadWriteTimeout = 15000;
                req.UserAgent = Constants.UserAgent;
                req.ContentLength = body.Length;
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var res = (HttpWebResponse)req.GetResponse()) return (int)res.StatusCode;
            }
            catch (WebException ex)
            {
                // A non-2xx answer arrives as a WebException carrying the response, which gives
                // back its status; with no response the result is 0.
                using (var r = ex.Response as HttpWebResponse)
                    return r != null ? (int)r.StatusCode : 0;
            }
            catch (Exception) { return 0; }
        }

        // ------------------------------------------------------------------ stored shapes

        public sealed class Ev
        {
            /// <summary>
            /// Short property names keep the stored queue small under the 64 KB cap. The stored "t"
            /// is a DateTime, which BatchJson turns into Unix seconds.
            /// </summary>
            [JsonProperty("t")]
            public DateTime Utc;
            [JsonProperty("v", NullValueHandling = NullValueHandling.Ignore)]
            public string Version;
            [JsonProperty("p", NullValueHandling = NullValueHandling.Ignore)]
            public string Plan;
            [JsonProperty("l", NullValueHandling = NullValueHandling.Ignore)]
            public string Lang;
            [JsonProperty("i", NullValueHandling = NullValueHandling.Ignore)]
            public string InstallId;
            [JsonProperty("f", NullValueHandling = NullValueHandling.Ignore)]
            public Dictionary<string, object> F;
            /// <summary>
            /// Defaults to an empty name, so an Ev built with new Ev() or parsed without "e" never
            /// has a null name.
            /// </summary>
            [JsonProperty("e")]
            public string Name = "";
        }

        public sealed class State
        {
            /// <summary>
            /// Negative Order writes the answer and its source first in the file.
            /// </summary>
            [JsonProperty(Order = -3)]
            public string ChoiceFrom;
            [JsonProperty(Order = -2)]
            public bool? Enabled;
            /// <summary>
            /// One-time flags for the first-scan events; ScanFinished sets the second only after
            /// the first.
            /// </summary>
            public bool FirstScanStarted;
            public bool FirstScanFinished;
            public string LastVersion;
            public DateTime? LastUpdateUtc;
            public DateTime? LastTryUtc;
            public DateTime? LastSentUtc;
            /// <summary>
            /// Events removed by the caps or by age and not yet reported; reset once the first
            /// chunk of a send settles.
            /// </summary>
            public int Dropped;
            /// <summary>
            /// The token of the installer answer last applied; SettleChoice compares against it.
            /// </summary>
            public string InstallerToken;
            public string StatsId;
            public List<Ev> Queue = new List<Ev>();
            public List<Ev> Recent = new List<Ev>();
            /// <summary>
            /// Feature id to local day (yyyy-MM-dd); only today's entries survive ScreenOpened.
            /// </summary>
            public Dictionary<string, string> FeatureDays = new Dictionary<string, string>();
        }
    }
}
