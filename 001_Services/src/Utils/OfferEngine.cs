/*
 * Decides whether this computer should see a discount popup today, and builds everything that
 * popup needs. Next is the entry point. It checks the feature flag and paid status, then retries
 * any unconfirmed "shown" report. It prefers an offer cached earlier the same local day; otherwise
 * it asks each server base in turn, at most once per local day, and validates the answer with
 * Parse and IsUsable before caching it. The state file, guarded by one lock, carries the last ask
 * day, the cached offer, the ids already shown and a pending report between calls. Callers then
 * use PopupTexts, Countdown and CheckoutLink for display, and MarkShown to record and report the
 * offer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using NLog;
using Services.Definitions;
using Services.Infrastructure;

namespace Services.Utils
{
    /// <summary>
    /// The auto offer popup (plans/AUTO-OFFER-POPUP.md). Asks the License
    /// server for the one discount this computer should see, and reports what
    /// became of it. Default answer for every "can we even try" question is
    /// NO; a wrong "no" only means no popup today, a wrong "yes" bothers
    /// someone. The whole thing sits behind the feature flag "offers".
    /// </summary>
    public static class OfferEngine
    {
        /// <summary>
        /// Flag name that FlagOn passes to FeatureFlags.IsOn.
        /// </summary>
        public const string Feature = "offers";
        /// <summary>
        /// Appended to each server base, after its trailing slashes are trimmed, to form the /next
        /// and /shown endpoints.
        /// </summary>
        public const string NextPath = "/api/offers/next";
        public const string ShownPath = "/api/offers/shown";
        /// <summary>
        /// Sent as the "popup" value with every tracking event below.
        /// </summary>
        public const string PopupType = "offerpopup";
        public const string FirstScanKind = "firstscan";

        /// <summary>
        /// IsUsable rejects any offer whose kind is not in this list; Parse trims and lowercases
        /// the kind before it is compared.
        /// </summary>
        public static readonly string[] Kinds = { "intro", "later", "seasonal", "milestone" };
        public static readonly string[] NullReasons = { "first_28_days", "pro", "one_per_30_days", "nothing_due", "off", "install_date_unknown", "former_customer" };

        /// <summary>
        /// Win32 call used by CountryFromWindowsRegion; a result above zero means characters were
        /// written to the buffer.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetGeoInfoW", CharSet = CharSet.Unicode)]
        private static extern int GetGeoInfo(int location, int geoType, StringBuilder data, int dataCount, int langId);

        // Time. Tests freeze this.
        #pragma warning disable CA1031
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;
        /// <summary>
        /// Read afresh on every Next and TellShown call, which try the bases in the returned order
        /// and stop at the first one that answers.
        /// </summary>
        public static Func<string[]> Bases = Constants.ApiServerBases;
        /// <summary>
        /// Must return status 0 when no answer arrived at all; Next treats 0 as "try the next base"
        /// and any other code as the server's word.
        /// </summary>
        public static Func<string, Tuple<int, string>> HttpGet = DefaultGet;
        public static Func<string, string, int> HttpPost = DefaultPost;

        /// <summary>Runs the given work on a background thread. Tests replace it with "run inline".</summary>
        public static Action<Action> RunInBackground = a => { Task.Run(a); };
        #pragma warning restore CA1031

        /// <summary>
        /// Next and the two "today" queries read this first, and answer no at once when it returns
        /// false.
        /// </summary>
        public static Func<bool> FlagOn = () => { try { return FeatureFlags.IsOn(Feature); } catch (Exception) { return false; } };
        /// <summary>
        /// True only when no developer server override is set and the license servers are flagged
        /// old; if the check itself throws it also counts as old, so Next does not ask.
        /// </summary>
        public static Func<bool> OnOldServer = () => { try { return DevOverrides.ServerBase == null && LicenseServers.IsOldServer; } catch (Exception) { return true; } };
        /// <summary>
        /// One JSON file in the user's local application data folder; a .tmp file beside it is used
        /// while saving.
        /// </summary>
        public static string StateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "offers.json");

        /// <summary>
        /// Exact, case-sensitive match on the two popup type names; anything else, including null,
        /// gives false.
        /// </summary>
        public static bool IsOfferPopupType(string popupType)
        {
            return popupType == "OfferPopup" || popupType == "OfferCard";
        }

        // =====================================================================
        // Server talk (step 1)
        // =====================================================================

        public static string BuildNextUrl(string baseUrl, OfferRequest r)
        {
            // Parameters go in a fixed order, and Add skips null or empty values, so a missing
            // language or a rejected country leaves its key out entirely.
            var q = new List<string>();
            // With an install id the server keeps its own history, so last_shown is only sent when
            // there is none.
            bool tie = !string.IsNullOrEmpty(r.Iid);
            if (tie) Add(q, "iid", r.Iid);
            Add(q, "v", r.Version);
            Add(q, "lang", r.Lang);
            Add(q, "country", CleanCountry(r.Country));
            // Any edition other than exactly "expired" is reported as "free".
            Add(q, "edition", r.Edition == "expired" ? "expired" : "free");
            // Negative scan counts are clamped, so -3 is sent as scans=0.
            Add(q, "scans", Math.Max(0, r.Scans).ToString(CultureInfo.InvariantCulture));
            if (r.Installed != null) Add(q, "installed", r.Installed.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            if (!tie && r.LastShownUtc != null) Add(q, "last_shown", ToUtc(r.LastShownUtc.Value).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
            // Only ids with the same shape IsUsable demands are sent, with duplicates removed and
            // order kept; for ["a1","a1","bad id",null] the query gets shown=a1.
            List<string> shown = (r.Shown ?? new List<string>()).Where(i => Regex.IsMatch(i ?? "", @"^[A-Za-z0-9_-]{1,48}$")).Distinct().ToList();
            if (shown.Count > 0) q.Add("shown=" + string.Join(",", shown.Select(Uri.EscapeDataString)));
            // Trailing slashes on the base are trimmed so the path is not doubled; a null base
            // gives a URL that starts with the path.
            return (baseUrl ?? "").TrimEnd('/') + NextPath + "?" + string.Join("&", q);
        }

        private static void Add(List<string> q, string key, string value)
        {
            // Values are escaped with Uri.EscapeDataString; keys are written as they are.
            if (!string.IsNullOrEmpty(value)) q.Add(key + "=" + Uri.EscapeDataString(value));
        }

        public static string ShownJson(string iid, string offerId)
        {
            // The anonymous object produces the JSON names "iid" and "offer_id"; a null install id
            // serializes as JSON null.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new { iid, offer_id = offerId });
        }

        public static string CleanCountry(string c)
        {
            // The value is trimmed and upper-cased first, so " de " becomes "DE"; anything that is
            // not then exactly two ASCII letters gives null.
            string u = (c ?? "").Trim().ToUpperInvariant();
            return Regex.IsMatch(u, @"^[A-Z]{2}$") ? u : null;
        }

        /// <summary>Reads a /next answer. Unreadable => null. Unusable offer => Reason "bad_offer".</summary>
        public static OfferAnswer Parse(string json, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // DateParseHandling.None keeps ends_utc as raw text so it can be parsed below with
                // the invariant culture; a top-level array or plain value makes the cast yield
                // null.
                var root = Newtonsoft.Json.JsonConvert.DeserializeObject<JToken>(json, new Newtonsoft.Json.JsonSerializerSettings { DateParseHandling = Newtonsoft.Json.DateParseHandling.None }) as JObject;
                // An answer with no "offer" property at all is unreadable, unlike one whose offer
                // is JSON null.
                if (root == null || root.Property("offer") == null) return null;
                string reason = (root.Value<string>("reason") ?? "").Trim().ToLowerInvariant();
                var node = root["offer"];
                // An explicitly null offer means the server chose nothing; its reason is kept
                // lowercased, or becomes "none" when missing, and Next maps it through WhyFor.
                if (node == null || node.Type == JTokenType.Null) return new OfferAnswer { Reason = reason.Length > 0 ? reason : "none" };
                // An offer that is a string, number or array is unreadable rather than
                // "bad_offer".
                if (node.Type != JTokenType.Object) return null;
                var o = (JObject)node;
                // Missing fields default to empty or zero so that IsUsable, not an exception,
                // rejects them; a field of the wrong JSON type throws, and the catch returns null.
                var info = new OfferInfo {
                    Id = o.Value<string>("id") ?? "",
                    Kind = (o.Value<string>("kind") ?? "").Trim().ToLowerInvariant(),
                    PercentOff = o.Value<int?>("percent_off") ?? 0,
                    Plan = o.Value<int?>("plan") ?? 0,
                    Currency = (o.Value<string>("currency") ?? "").Trim().ToLowerInvariant(),
                    RegularAmount = o.Value<long?>("regular_amount") ?? 0,
                    FirstYearAmount = o.Value<long?>("first_year_amount") ?? 0,
                    Text = o.Value<string>("text") ?? "",
                    CheckoutUrl = o.Value<string>("checkout_url") ?? "",
                    Title = CleanTitle(o.Value<string>("title")),
                    SaleDay = CleanDay(o.Value<string>("sale_day")),
                };
                DateTime ends;
                // Text without an offset is assumed to be UTC, and text with one is converted to
                // UTC; a missing or unparseable end makes the offer unusable.
                if (!DateTime.TryParse(o.Value<string>("ends_utc") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out ends)) return new OfferAnswer { Reason = "bad_offer" };
                // Forces Kind to Utc so that ToUtc elsewhere takes the value as it is.
                info.EndsUtc = DateTime.SpecifyKind(ends, DateTimeKind.Utc);
                if (!IsUsable(info, nowUtc)) return new OfferAnswer { Reason = "bad_offer" };
                // A usable offer keeps the server's reason, which may be empty; Next passes it on
                // as the decision's Why.
                return new OfferAnswer { Offer = info, Reason = reason };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsUsable(OfferInfo o, DateTime nowUtc)
        {
            if (o == null) return false;
            // Same id shape BuildNextUrl uses for the shown list: one to 48 letters, digits,
            // underscores or hyphens.
            if (!Regex.IsMatch(o.Id ?? "", @"^[A-Za-z0-9_-]{1,48}$")) return false;
            if (Array.IndexOf(Kinds, o.Kind) < 0) return false;
            if (o.PercentOff < 1 || o.PercentOff > 99) return false;
            // Amounts are in the currency's smallest unit, as FormatMoney reads them. The
            // first-year price must be positive and strictly below the regular price, so 1498
            // against 2999 passes and 2999 against 2999 fails.
            if (o.RegularAmount <= 0 || o.FirstYearAmount <= 0 || o.FirstYearAmount >= o.RegularAmount) return false;
            // Parse lowercases the currency, so "EUR" from the server arrives here as "eur" and
            // passes.
            if (!Regex.IsMatch(o.Currency ?? "", @"^[a-z]{3}$")) return false;
            // An offer ending at exactly the current instant is already unusable.
            if (o.EndsUtc <= ToUtc(nowUtc)) return false;
            return CheckoutHostOk(o.CheckoutUrl);
        }

        public static string CleanDay(string d)
        {
            DateTime x;
            string s = (d ?? "").Trim();
            // Only an exact yyyy-MM-dd value survives, returned trimmed; anything else becomes "",
            // which every sale-day check reads as "no sale day".
            return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out x) ? s : "";
        }

        /// <summary>True when the offer names no sale day, or that day is today on this PC.</summary>
        public static bool IsSaleDayHere(OfferInfo o, DateTime localNow)
        {
            // Compares the local calendar date as text, so a sale day counts as "here" from local
            // midnight to local midnight whatever the UTC time; a null offer also counts as here.
            return o == null || string.IsNullOrEmpty(o.SaleDay) || localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == o.SaleDay;
        }

        /// <summary>
        /// The deadline the seasonal timer counts down to: one day after its
        /// date in that PC's own time zone, but never later than ends_utc.
        /// Anything unreadable gives back ends_utc unchanged.
        /// </summary>
        public static DateTime CountdownEndUtc(OfferInfo o, TimeZoneInfo tz)
        {
            // The server's end is the upper bound on every path.
            DateTime cap = ToUtc(o.EndsUtc);
            DateTime day;
            // No sale day, or one that does not parse, keeps the server's end.
            if (string.IsNullOrEmpty(o.SaleDay) || !DateTime.TryParseExact(o.SaleDay, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)) return cap;
            try
            {
                // This is midnight at the start of the day after the sale day, as wall-clock time.
                // For a PC two hours ahead of UTC it becomes 22:00 UTC on the sale day itself.
                DateTime local = DateTime.SpecifyKind(day.AddDays(1), DateTimeKind.Unspecified);
                // A null zone means this PC's zone; a wall-clock time that does not exist in that
                // zone throws, and the catch falls back to the cap.
                DateTime byDay = TimeZoneInfo.ConvertTimeToUtc(local, tz ?? TimeZoneInfo.Local);
                return byDay < cap ? byDay : cap;
            }
            catch (Exception)
            {
                return cap;
            }
        }

        /// <summary>Collapses whitespace; longer than 80 characters => "" (not usable).</summary>
        public static string CleanTitle(string t)
        {
            // Runs of any whitespace, including newlines, become one space; a null title becomes
            // "".
            string s = Regex.Replace(t ?? "", @"\s+", " ").Trim();
            // A title of exactly 80 characters is kept; "" makes PopupTexts fall back to the
            // translated title.
            return s.Length <= 80 ? s : "";
        }

        private static bool CheckoutHostOk(string url)
        {
            Uri u;
            // Relative or unparseable URLs fail; null is treated as empty.
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttps) return false;
            string h = u.Host.ToLowerInvariant();
            // The lowercased host must be the vendor domain itself or end in a dot plus that
            // domain; a host that only ends in the domain's letters, without the dot, fails.
            return h == "dralerel.com" || h.EndsWith(".dralerel.com", StringComparison.Ordinal);
        }

        /// <summary>Which of the package's own pictures goes with this offer. Never null; default "card".</summary>
        public static string ArtFor(OfferInfo o)
        {
            // Only seasonal offers get their own art, chosen by the prefix of the lowercased id; a
            // seasonal id with no known prefix, and every other kind, gets "card".
            if (o != null && o.Kind == "seasonal")
            {
                string id = (o.Id ?? "").ToLowerInvariant();
                if (id.StartsWith("new_year", StringComparison.Ordinal)) return "newyear";
                if (id.StartsWith("spring", StringComparison.Ordinal)) return "spring";
                if (id.StartsWith("labor_day", StringComparison.Ordinal)) return "laborday";
                if (id.StartsWith("black_friday", StringComparison.Ordinal)) return "blackfriday";
            }
            return "card";
        }

        /// <summary>A money amount the way this PC's Windows would write it. Unknown currency shows as "EUR&#160;14.98".</summary>
        public static string FormatMoney(long amount, string currency, CultureInfo culture)
        {
            string cur = (currency ?? "").Trim().ToLowerInvariant();
            // Currencies in the zero-decimal set are taken as whole units, so 1500 "jpy" shows
            // 1500 with no decimals; all others are divided by 100, so 1498 "eur" becomes 14.98.
            int digits = ZeroDecimal.Contains(cur) ? 0 : 2;
            decimal value = digits == 0 ? amount : amount / 100m;
            // The culture's number format is cloned before the symbol and digits are changed, so
            // the shared culture object stays untouched; a null culture means the invariant one.
            NumberFormatInfo nf = (NumberFormatInfo)(culture ?? CultureInfo.InvariantCulture).NumberFormat.Clone();
            // A known code gets its symbol, an unknown code is shown upper-cased and followed by a
            // no-break space, and an empty code gets no symbol; the symbol's position still comes
            // from the culture's currency pattern.
            nf.CurrencySymbol = Symbols.TryGetValue(cur, out string sym) ? sym : (cur.Length > 0 ? cur.ToUpperInvariant() + "\u00A0" : "");
            nf.CurrencyDecimalDigits = digits;
            return value.ToString("C", nf);
        }

        // =====================================================================
        // Popup texts (step 4)
        // =====================================================================

        public sealed class Texts
        {
            /// <summary>
            /// Every field starts as "", so a caller can bind them without null checks.
            /// </summary>
            public string Title = "";
            public string Percent = "";
            public string FirstYear = "";
            public string FirstYearPrice = "";
            public string Renewal = "";
            public string EndsIn = "";
            public string Button = "";
        }

        /// <summary>
        /// Uses the app's translator, formatter and culture; the other overload takes them as
        /// arguments so they can be replaced.
        /// </summary>
        public static Texts PopupTexts(OfferInfo o) { return PopupTexts(o, Services.Localization.Loc.T, (k, a) => Services.Localization.Loc.F(k, a), Services.Localization.Loc.Culture); }

        /// <summary>Title from the sale picture or the offer kind, unless the offer names its own. Footer uses first_year and the regular amount.</summary>
        public static Texts PopupTexts(OfferInfo o, Func<string, string> t, Func<string, object[], string> f, CultureInfo culture)
        {
            string title;
            // The art picks a seasonal title first; otherwise the kind picks the intro or
            // milestone title, or the "later" title for any other kind. The offer must not be null
            // here, since its kind and amounts are read without checks.
            switch (ArtFor(o))
            {
                case "blackfriday": title = t("Updater.Sale.BlackFriday.Title"); break;
                case "newyear":     title = t("Updater.Sale.NewYear.Title"); break;
                case "spring":      title = t("Updater.Sale.Spring.Title"); break;
                case "laborday":    title = t("Updater.Sale.Summer.Title"); break;
                default: title = t(o.Kind == "intro" ? "Updater.Offer.Title.Intro" : (o.Kind == "milestone" ? "Updater.Offer.Title.Milestone" : "Updater.Offer.Title.Later")); break;
            }
            // A title sent by the server, already cleaned by CleanTitle, wins over both.
            if (!string.IsNullOrEmpty(o.Title)) title = o.Title;
            return new Texts
            {
                Title = title,
                Percent = f("Updater.Offer.PercentOff", new object[] { o.PercentOff }),
                FirstYear = t("Updater.Offer.FirstYear"),
                FirstYearPrice = f("Updater.Offer.FirstYearPrice", new object[] { FormatMoney(o.FirstYearAmount, o.Currency, culture) }),
                Renewal = f("Updater.Offer.Renewal", new object[] { FormatMoney(o.RegularAmount, o.Currency, culture) }),
                EndsIn = t("Updater.Offer.EndsIn"),
                Button = f("Updater.Offer.Button", new object[] { o.PercentOff }),
            };
        }

        // =====================================================================
        // The countdown (step 5) - numbers the caller refreshes, no sound or fade
        // =====================================================================

        /// <summary>Days, hours, minutes and seconds left. All zero past ends_utc (Over = true).</summary>
        public static OfferCountdown Countdown(DateTime endsUtc, DateTime nowUtc)
        {
            // Both ends pass through ToUtc, so a Local time is converted and an Unspecified one is
            // read as UTC.
            TimeSpan left = ToUtc(endsUtc) - ToUtc(nowUtc);
            // Zero or negative time left gives an all-zero countdown with Over set.
            if (left <= TimeSpan.Zero) return new OfferCountdown { Over = true };
            // Days is the whole number of days left; hours, minutes and seconds are the remainder.
            // 1 day 2 h 3 min 4.9 s left gives 1, 2, 3, 4, since fractions of a second are
            // dropped.
            return new OfferCountdown { Days = (int)left.TotalDays, Hours = left.Hours, Minutes = left.Minutes, Seconds = left.Seconds };
        }

        // =====================================================================
        // The pay link (step 6)
        // =====================================================================

        /// <summary>checkout_url with the counting tail added; drops "embedded", and "iid"/"install" when there is no install ID.</summary>
        public static string CheckoutLink(OfferInfo o, string installId)
        {
            // The fragment is cut off first so parameter removal only sees the query, then added
            // back after the counting tail.
            string farPart = o.CheckoutUrl ?? "";
            string fragment = "";
            int hash = farPart.IndexOf('#');
            if (hash >= 0) { fragment = farPart.Substring(hash); farPart = farPart.Substring(0, hash); }
            farPart = RemoveParams(farPart, "embedded");
            if (string.IsNullOrEmpty(installId)) farPart = RemoveParams(farPart, "iid", "install");
            // With no install id, a checkout URL ending "?embedded=1&plan=2&iid=x#top" is reduced
            // to "?plan=2". AppCounting.PurchaseUrl then gets it with "popup", "offer-" plus the
            // offer id, and a null install id, and "#top" is appended to its result.
            return AppCounting.PurchaseUrl(farPart, "popup", "offer-" + o.Id, string.IsNullOrEmpty(installId) ? null : installId) + fragment;
        }

        private static string RemoveParams(string url, params string[] names)
        {
            // A URL without a query string comes back unchanged.
            int q = url.IndexOf('?'); if (q < 0) return url;
            // A parameter matches when it equals a name, or starts with the name and "=", ignoring
            // case. Empty pieces from "&&" are dropped, and a parameter that only shares a prefix,
            // such as "iidx=1", is kept.
            IEnumerable<string> keep = url.Substring(q + 1).Split('&').Where(p => p.Length > 0 && !names.Any(n => p.Equals(n, StringComparison.OrdinalIgnoreCase) || p.StartsWith(n + "=", StringComparison.OrdinalIgnoreCase)));
            string qs = string.Join("&", keep);
            // When nothing is left, the "?" is dropped too.
            return url.Substring(0, q) + (qs.Length > 0 ? "?" + qs : "");
        }

        public static string WhyFor(string reason)
        {
            // Maps server reasons to suppression categories: "pro" and "one_per_30_days" get their
            // own, and every other reason, including null, is "other".
            switch (reason) { case "pro": return "paid_user"; case "one_per_30_days": return "frequency_cap"; default: return "other"; }
        }

        // =====================================================================
        // State file (plans/AUTO-OFFER-POPUP.md "State file")
        // =====================================================================

        public sealed class State
        {
            /// <summary>
            /// Local calendar day, from Day, of the last reachable server answer; Next asks at most
            /// once per such day.
            /// </summary>
            public string LastAskDay;
            /// <summary>
            /// Offer from the last usable answer, valid only while CachedDay is today; any later
            /// reachable answer, or MarkShown, clears it.
            /// </summary>
            public OfferInfo Cached;
            public string CachedDay;
            /// <summary>
            /// Ids this user has already seen; MarkShown keeps only the newest 50, and Next never
            /// shows one of these again.
            /// </summary>
            public List<string> ShownIds = new List<string>();
            /// <summary>
            /// Sent as last_shown only when there is no install id.
            /// </summary>
            public DateTime? LastShownUtc;
            /// <summary>
            /// Offer id whose /shown report has not been confirmed with a 2xx; Next retries it
            /// before anything else.
            /// </summary>
            public string PendingShownId;
        }

        /// <summary>
        /// Load and Save each hold this for their whole file access, so a background TellShown and
        /// the calling thread never interleave within one read or write.
        /// </summary>
        private static readonly object _gate = new object();

        public static State Load()
        {
            lock (_gate)
            {
                try
                {
                    // A missing file, unreadable JSON or a literal null all start from an empty
                    // state.
                    if (!File.Exists(StateFile)) return new State();
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<State>(File.ReadAllText(StateFile)) ?? new State();
                }
                catch (Exception)
                {
                    return new State();
                }
            }
        }

        private static void Save(State s)
        {
            lock (_gate)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                    // The new text is written to a side file and then renamed into place, so Load
                    // never reads half-written JSON.
                    string tmp = StateFile + ".tmp";
                    File.WriteAllText(tmp, Newtonsoft.Json.JsonConvert.SerializeObject(s));
                    if (File.Exists(StateFile)) File.Delete(StateFile);   // no File.Move overwrite flag
                    File.Move(tmp, StateFile);
                }
                catch (Exception) { /* a lost frequency note only means one extra hello */ }
            }
        }

        /// <summary>
        /// Local calendar date of a UTC instant as yyyy-MM-dd, so "today" rolls over at the PC's
        /// local midnight.
        /// </summary>
        private static string Day(DateTime utc) { return ToUtc(utc).ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

        private static DateTime ToUtc(DateTime t)
        {
            // Only Local times are converted; Utc and Unspecified values are taken as already
            // being UTC.
            return t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc);
        }

        // =====================================================================
        // Deciding if the server already asked (spec 6)
        // =====================================================================

        /// <summary>True when the server has already handed us this kind of offer today and it has not ended.</summary>
        public static bool ServerGaveKindToday(string kind)
        {
            try
            {
                if (!FlagOn()) return false;
                State s = Load(); DateTime now = UtcNow();
                // Read-only: loads the state but never asks the server or saves.
                return s.Cached != null && s.CachedDay == Day(now) && s.Cached.Kind == kind && s.Cached.EndsUtc > ToUtc(now);
            }
            catch (Exception) { return false; }
        }

        /// <summary>True when there is a usable unshown cached offer for today.</summary>
        public static bool HasUnshownOfferToday()
        {
            try
            {
                if (!FlagOn()) return false;
                State s = Load(); DateTime now = UtcNow();
                // Same test as the cache branch in Next, plus the sale-day check, but without
                // asking about a bad moment.
                return s.Cached != null && s.CachedDay == Day(now) && s.Cached.EndsUtc > ToUtc(now) && !s.ShownIds.Contains(s.Cached.Id)
                    && IsSaleDayHere(s.Cached, ToUtc(now).ToLocalTime());
            }
            catch (Exception) { return false; }
        }

        // =====================================================================
        // The decision (step 3)
        // =====================================================================

        /// <summary>Cache or server. badMoment is asked before showing a cached offer and before asking the server.</summary>
        public static OfferDecision Next(Func<bool> isPaidUser, Func<string> badMoment, Func<OfferRequest> buildRequest)
        {
            try
            {
                // Each None carries a why, a detail, and whether the server was asked.
                if (!FlagOn()) return OfferDecision.None("other", "offers_off", false);
                // If the paid check throws, SafeBool treats the user as paid, and no offer is
                // shown.
                if (SafeBool(isPaidUser)) return OfferDecision.None("paid_user", "", false);
                DateTime now = UtcNow(); string today = Day(now);
                State s = Load();

                OfferRequest pendingRequest = null;
                if (!string.IsNullOrEmpty(s.PendingShownId))     // Claim not confirmed while offline
                {
                    // The built request is kept so the server request below reuses it instead of
                    // building a second one.
                    pendingRequest = SafeRequest(buildRequest);
                    if (!string.IsNullOrEmpty(pendingRequest != null ? pendingRequest.Iid : null)) TellShown(s, pendingRequest.Iid, s.PendingShownId);
                }

                // A cached offer is reused only on the local day it was fetched, while it still
                // runs and before it is shown; this path never contacts the server.
                if (s.Cached != null && s.CachedDay == today && s.Cached.EndsUtc > ToUtc(now) && !s.ShownIds.Contains(s.Cached.Id))
                {
                    // A seasonal offer meant for another local date is held back but stays cached
                    // for the day.
                    if (!IsSaleDayHere(s.Cached, ToUtc(now).ToLocalTime())) return OfferDecision.None("other", "not_sale_day_here", false);
                    string badCached = SafeString(badMoment);
                    if (badCached != null) return OfferDecision.None(badCached, "", false);
                    return new OfferDecision { Offer = s.Cached, Why = "cached" };
                }

                // Reached only without a usable cache: any reachable answer earlier today, even an
                // error, ends asking until local midnight.
                if (s.LastAskDay == today) return OfferDecision.None("frequency_cap", "asked_today", false);
                string bad = SafeString(badMoment);
                if (bad != null) return OfferDecision.None(bad, "", false);
                // The bad-moment check runs before the old-server check, so a busy user is
                // reported as busy.
                if (OnOldServer()) return OfferDecision.None("offline", "old_server", false);

                OfferRequest request = pendingRequest ?? SafeRequest(buildRequest);
                if (request == null) return OfferDecision.None("other", "no_request", false);
                if (string.IsNullOrEmpty(request.Iid)) request.LastShownUtc = s.LastShownUtc;   // desktop never linked its install
                // The local shown list replaces whatever the builder set, so the server hears
                // about every id this PC has seen.
                request.Shown = new List<string>(s.ShownIds);

                Tuple<int, string> got = null;
                // Bases are tried in order; a thrown HttpGet counts like status 0, and the next
                // base is tried.
                foreach (string b in Bases() ?? new string[0])
                {
                    try { got = HttpGet(BuildNextUrl(b, request)); }
                    #pragma warning disable CA1031
                    catch (Exception) { got = null; }
                    #pragma warning restore CA1031
                    // Any nonzero status, even an error, stops the loop, so a 500 from the first
                    // base is not retried on another.
                    if (got != null && got.Item1 != 0) break;
                }

                // With nothing reachable the state is left as it was, so a later call the same day
                // may ask again.
                if (got == null || got.Item1 == 0) return OfferDecision.None("offline", "no_answer", false);
                s.LastAskDay = today; s.Cached = null; s.CachedDay = null;       // every reachable answer counts today
                // Busy and unexpected statuses save the cleared state, so the day's ask is spent
                // and Asked is true.
                if (got.Item1 == 429 || got.Item1 >= 500) { Save(s); return OfferDecision.None("offline", "server_busy", true); }
                if (got.Item1 != 200) { Save(s); return OfferDecision.None("other", "bad_answer", true); }

                OfferAnswer ans = Parse(got.Item2, now);
                if (ans == null) { Save(s); return OfferDecision.None("other", "bad_answer", true); }
                // A null offer reports the mapped why, with the server's reason as detail.
                if (ans.Offer == null) { Save(s); return OfferDecision.None(WhyFor(ans.Reason), UsageStats.ToId(ans.Reason) ?? "other", true); }
                if (s.ShownIds.Contains(ans.Offer.Id))           // "once ever" beats a server bug
                {
                    // The id is reported as shown again and stays pending until a 2xx confirms it;
                    // without an install id nothing is sent.
                    if (!string.IsNullOrEmpty(request.Iid)) { s.PendingShownId = ans.Offer.Id; TellShown(s, request.Iid, ans.Offer.Id); }
                    Save(s); return OfferDecision.None("already_shown", "", true);
                }
                // The offer is cached before the sale-day check; both the cache branch and
                // HasUnshownOfferToday apply that check again later.
                s.Cached = ans.Offer; s.CachedDay = today; Save(s);
                return IsSaleDayHere(ans.Offer, ToUtc(now).ToLocalTime())
                    ? new OfferDecision { Offer = ans.Offer, Why = ans.Reason, Asked = true }
                    : OfferDecision.None("other", "not_sale_day_here", true);
            }
            catch (Exception)
            {
                // Any unexpected failure is reported as not asked.
                return OfferDecision.None("other", "error", false);
            }
        }

        // =====================================================================
        // After the popup (step 7)
        // =====================================================================

        /// <summary>Local note first, then a report to the server that uses the per-installation install ID when available.</summary>
        public static void MarkShown(OfferInfo offer, string installId)
        {
            try
            {
                // The local note is saved before the report is sent, so the offer counts as shown
                // even if the report fails.
                if (offer == null) return;
                State s = Load();
                s.LastShownUtc = ToUtc(UtcNow());
                if (!s.ShownIds.Contains(offer.Id)) s.ShownIds.Add(offer.Id);
                while (s.ShownIds.Count > 50) s.ShownIds.RemoveAt(0);
                s.Cached = null; s.CachedDay = null;
                // Without an install id nothing is marked pending, since there is no id to report
                // with.
                if (!string.IsNullOrEmpty(installId)) s.PendingShownId = offer.Id;
                Save(s);

                if (string.IsNullOrEmpty(installId)) return;
                string iid = installId;
                // The report runs through RunInBackground on a freshly loaded state, and clears
                // PendingShownId only if it still names this offer.
                RunInBackground(() => TellShown(Load(), iid, offer.Id));
            }
            #pragma warning disable CA1031
            catch (Exception) { /* the popup already went away; nothing to tell */ }
            #pragma warning restore CA1031
        }

        private static void TellShown(State s, string iid, string offerId)
        {
            try
            {
                string json = ShownJson(iid, offerId);
                foreach (string b in Bases() ?? new string[0])
                {
                    int code;
                    // A thrown post counts as 0, and the next base is tried.
                    try { code = HttpPost(b.TrimEnd('/') + ShownPath, json); }
                    #pragma warning disable CA1031
                    catch (Exception) { code = 0; }
                    #pragma warning restore CA1031
                    // The first base that answers at all ends the loop. Only a 2xx for the pending
                    // id clears it and saves, so a 4xx or 5xx leaves the report pending for the
                    // next call to Next.
                    if (code != 0) { if (code >= 200 && code < 300 && s.PendingShownId == offerId) { s.PendingShownId = null; Save(s); } return; }
                }
            }
            #pragma warning disable CA1031
            catch (Exception) { }
            #pragma warning restore CA1031
        }

        /// <summary>
        /// A missing delegate reads as false and a throwing one as true, which for isPaidUser means
        /// no offer.
        /// </summary>
        private static bool SafeBool(Func<bool> f) { try { return f != null && f(); } catch (Exception) { return true; } }
        /// <summary>
        /// A missing or throwing bad-moment check reads as null, meaning no reason was found.
        /// </summary>
        private static string SafeString(Func<string> f) { try { return f != null ? f() : null; } catch (Exception) { return null; } }
        /// <summary>
        /// A missing or throwing builder gives null, which Next reports as no_request.
        /// </summary>
        private static OfferRequest SafeRequest(Func<OfferRequest> f) { try { return f != null ? f() : null; } catch (Exception) { return null; } }

        // =====================================================================
        // Local bad-moment answers
        // =====================================================================

        /// <summary>One reason to stay out of the way right now, or null. Order decides which reason wins.</summary>
        public static string BadMomentWhy(bool userBusyFullScreen, string busyReason, bool doNotDisturb, bool cameraOrMicInUse, Services.Modes.Mode activeMode)
        {
            // Order picks the winner: a game or focus mode beats a camera or microphone in use,
            // which beats a full-screen app, which beats do-not-disturb. On a call with
            // do-not-disturb on, the answer is "video_call".
            if (activeMode == Services.Modes.Mode.Game || activeMode == Services.Modes.Mode.Focus) return "game_or_fullscreen";
            if (cameraOrMicInUse) return "video_call";
            // A full-screen reason of exactly "presentation" is reported as presenting; any other
            // reason counts as game or full-screen.
            if (userBusyFullScreen) return busyReason == "presentation" ? "presenting" : "game_or_fullscreen";
            if (doNotDisturb) return "disabled_in_settings";
            return null;
        }

        /// <summary>
        /// The same answer computed from this PC right now. This is only the
        /// final local guard; the first trigger runs before the wrapper window
        /// is shown, so it does not refuse just because that window itself is
        /// active or because the user recently touched DraleRel.
        /// </summary>
        public static string BadMomentNow()
        {
            #pragma warning disable CA1031
            // Each probe runs in its own try, so one that throws keeps its default (not busy, off,
            // no mode) and the others still count.
            string busy = null; bool busyOn = false, dnd = false, camera = false;
            Services.Modes.Mode mode = Services.Modes.Mode.None;
            try { string why; busyOn = PCUtils.IsUserBusyForPopups(out why); busy = why; } catch (Exception) { }
            try { dnd = BackgroundWork.DoNotDisturbOn(); } catch (Exception) { }
            try { camera = BackgroundWork.CameraOrMicrophoneInUse(); } catch (Exception) { }
            try { mode = Services.Modes.ModesService.ActiveMode; } catch (Exception) { }
            return BadMomentWhy(busyOn, busy, dnd, camera, mode);
            #pragma warning restore CA1031
        }

        // =====================================================================
        // Asking one real server (step 2)
        // =====================================================================

        /// <summary>The Windows two-letter region, filtered to the same simple country shape we send to the server.</summary>
        public static string CountryFromWindowsRegion()
        {
            try
            {
                int? geoId = UsageStats.GeoId();
                // No geo id, or a non-positive one, means no country.
                if (geoId == null || geoId.Value <= 0) return null;
                // The buffer holds a two-letter code with room to spare; any text that is not two
                // letters after CleanCountry gives null.
                var raw = new StringBuilder(8);
                return GetGeoInfo(geoId.Value, 4 /* GEO_ISO2 */, raw, raw.Capacity, 0) > 0 ? CleanCountry(raw.ToString()) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static DateTime? InstallDate()
        {
            #pragma warning disable CA1031
            // Only the date part is kept; a date of today or later, or a failed read, gives null,
            // so no installed value is sent.
            try { DateTime d = RegistryUtils.GetAppInstallDate(); return d.Date >= DateTime.Today ? null : (DateTime?)d.Date; } catch (Exception) { return null; }
            #pragma warning restore CA1031
        }

        /// <summary>Real request from this PC: own install ID, current count from disk.</summary>
        public static OfferRequest RequestForThisPc()
        {
            var r = new OfferRequest
            {
                Iid = AppCounting.LinkInstallId(),
                Version = Constants.AppVersion,
                Lang = Constants.AppLanguage(),
                Country = CountryFromWindowsRegion(),
            };
            #pragma warning disable CA1031
            // If the count cannot be read, Scans keeps its default, and BuildNextUrl clamps it to
            // zero or more.
            try { r.Scans = new UsageStatisticsUtils(new LoggerNoLog()).GetScansCount(); } catch (Exception) { }
            #pragma warning restore CA1031
            r.Installed = InstallDate();
            // Only a positive IsLapsedPro result sends "expired"; anything else is "free".
            r.Edition = IsLapsedPro() ? "expired" : "free";
            return r;
        }

        /// <summary>True only on a real determination that there is no active subscription (expired, or the activation code is gone from this PC). Unreadable store => false, so it falls to the last-known flag, which also fails toward free.</summary>
        public static bool IsLapsedPro()
        {
            #pragma warning disable CA1031
            try
            {
                var s = new SubscriptionUtils();
                // First check: an activation code is present but the registration check reports
                // free.
                if (!string.IsNullOrEmpty(s.getActivationCode()) && s.getRegistrationStatus("", false) == ProCheckResult.Free) return true;
            }
            catch (Exception) { }
            try
            {
                // Otherwise a stored pro-ended record with a seen time or an end date counts as
                // lapsed; a missing or unreadable record that throws gives false.
                ProEndedState st = ProEnded.Deserialize(RegistryUtils.GetRegistryKeyValue<string>("ProEndedState", false));
                return st.EndedSeenUtcTicks != 0 || !string.IsNullOrEmpty(st.EndedDate);
            }
            catch (Exception) { return false; }
            #pragma warning restore CA1031
        }

        /// <returns>Status 0 = no answer at all; everything else is the server's own code. An error response carries no body.</returns>
        private static Tuple<int, string> DefaultGet(string url)
        {
            // Set by the exception filter, so the error response can be read for its status and
            // disposed in finally.
            HttpWebResponse bad = null;
            #pragma warning disable CA1031
            try
            {
                // Tls12 is added to the protocols already enabled for the process; if that fails,
                // the request still goes out.
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
                var req = (HttpWebRequest)WebRequest.Create(url);
                // Eight-second limits on both the connection and the read bound how long one dead
                // base holds Next before the next base is tried.
                req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.UserAgent = Constants.UserAgent;
                req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);   // never reuse a yesterday answer
                #pragma warning restore CA1031
                // Only a successful response's body is read; non-success statuses arrive as the
                // WebException handled below.
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var reader = new StreamReader(resp.GetResponseStream()))
                    return Tuple.Create((int)resp.StatusCode, reader.ReadToEnd());
                #pragma warning disable CA1031
            }
            catch (WebException ex) when ((bad = ex.Response as HttpWebResponse) != null)
            {
                // The status is returned without reading the body, so Parse never sees an error
                // page.
                return Tuple.Create((int)bad.StatusCode, (string)null);
            }
            catch (Exception)
            {
                // No response at all, such as a name lookup, timeout or TLS failure, gives status
                // 0.
                return Tuple.Create(0, (string)null);
            }
            finally { try { if (bad != null) bad.Dispose(); } catch (Exception) { } }
            #pragma warning restore CA1031
        }

        /// <returns>HTTP status code, 0 = never arrived.</returns>
        private static int DefaultPost(string url, string json)
        {
            #pragma warning disable CA1031
            try
            {
                try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (Exception) { }
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 8000; req.ReadWriteTimeout = 8000; req.UserAgent = Constants.UserAgent;
                // The body is sent as UTF-8, with an exact content length.
                byte[] body = Encoding.UTF8.GetBytes(json);
                req.ContentLength = body.Length;
                #pragma warning restore CA1031
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
                using (var resp = (HttpWebResponse)req.GetResponse()) return (int)resp.StatusCode;
                #pragma warning disable CA1031
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse resp)
            {
                // The status is read before the error response is disposed.
                try { return (int)resp.StatusCode; } finally { try { resp.Dispose(); } catch (Exception) { } }
            }
            catch (Exception)
            {
                return 0;
            }
            #pragma warning restore CA1031
        }

        // =====================================================================
        // Tracking (step 8)
        // =====================================================================

        public static void TrackTriggered(string trigger)
        {
            // The trigger is recorded as UsageStats.ToId returns it, alongside the popup type.
            UsageStats.Record("popup_triggered", new Dictionary<string, object> { { "popup", PopupType }, { "trigger", UsageStats.ToId(trigger) } });
        }

        public static void TrackSuppressed(string why, string detail)
        {
            // A why that ToId turns into null is recorded as "other"; the detail is recorded as
            // ToId returns it.
            UsageStats.Record("popup_suppressed", new Dictionary<string, object> { { "popup", PopupType }, { "why", UsageStats.ToId(why) ?? "other" }, { "detail", UsageStats.ToId(detail) } });
        }

        public static void TrackFailed(string stage)
        {
            UsageStats.Record("popup_failed", new Dictionary<string, object> { { "popup", PopupType }, { "stage", UsageStats.ToId(stage) } });
        }

        // =====================================================================
        // Small sales (plans/SALES.md section 2)
        // =====================================================================

        private static readonly HashSet<string> ZeroDecimal = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bif", "clp", "djf", "gnf", "jpy", "kmf", "krw", "mga", "pyg", "rwf", "ugx", "vnd", "vuv", "xaf", "xof", "xpf" };

        /// <summary>
        /// Keys match ignoring case; FormatMoney uses a listed symbol as is, and codes not listed
        /// fall back to the upper-cased code.
        /// </summary>
        private static readonly Dictionary<string, string> Symbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "usd", "$" }, { "eur", "€" }, { "gbp", "£" }, { "jpy", "¥" }, { "cad", "CA$" }, { "aud", "A$" },
            { "nzd", "NZ$" }, { "chf", "CHF" }, { "sek", "kr" }, { "nok", "kr" }, { "dkk", "kr" }, { "pln", "zł" },
            { "czk", "Kč" }, { "inr", "₹" }, { "brl", "R$" }, { "mxn", "MX$" }, { "krw", "₩" }, { "huf", "Ft" },
            { "ron", "lei" }, { "try", "₺" }, { "zar", "R" },
        };
    }
}
