/*
 * Works out which language to show at startup, from an environment variable, then a saved choice,
 * then the Windows UI language. It then builds a chain of translation tables that T, F and P
 * search before falling back to the English text and finally to the key itself. Init, Choose and
 * Reload all go through Apply. Apply is the only place that swaps the table chain, the shown
 * language and the culture, does so under Gate, and then raises LanguageChanged. Lookups read
 * those fields without taking Gate. Keys that fall back or are not found are collected in
 * concurrent sets for QA, and the number, date and byte helpers format with the chosen culture.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Services.Localization
{
    /// <summary>
    /// The translation engine.
    ///
    ///     T("Dashboard.Title")
    ///       1. the chosen translation   (the first provider that has the key)
    ///       2. the English string       (the fallback source)
    ///       3. the key itself           (recorded in UnknownKeys)
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Pins the language without touching the saved setting.
        /// </summary>
        public const string EnvVar = "DRALEREL_LANG";

        /// <summary>
        /// Serialises Apply, so two language switches cannot interleave their writes of the
        /// requested language, the font note, the table chain and the culture; T and the other
        /// readers never take it.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Loaded on first use through English and then kept; Apply never replaces it, so switching
        /// language does not reread the English file.
        /// </summary>
        static StringTable _english;
        static ILanguageSetting _setting;
        /// <summary>
        /// Tables for the shown language, in provider order. The array is empty for English and the
        /// pseudo language, which makes Translated always fail for them.
        /// </summary>
        static StringTable[] _tables = new StringTable[0];

        /// <summary>
        /// _language is what is actually shown and _requested is what was asked for; they differ
        /// when the font check forces English.
        /// </summary>
        static LanguageInfo _language = Languages.EnglishInfo;
        static LanguageInfo _requested = Languages.EnglishInfo;
        /// <summary>
        /// Used for formatting until the first Apply replaces it with the culture of the chosen
        /// language.
        /// </summary>
        static CultureInfo _culture = CultureInfo.GetCultureInfo("en-US");

        /// <summary>Every translation source, in order. The first that has a string wins.</summary>
        public static List<ILocProvider> Providers { get; } = new List<ILocProvider>
        {
            new PackFolderProvider(),    // the deployed Definitions\lang
            new BuiltInProvider(),       // the translations under LangFolder
        };

        /// <summary>
        /// Keys that fell back to English in the current language, cleared on every Apply. _unknown
        /// is never cleared, because a key missing from English is missing whatever the language.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte> _missing = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        static readonly ConcurrentDictionary<string, byte> _unknown = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        /// <summary>
        /// Codes whose missing font was already logged, so repeated switches to the same language
        /// log once; only touched inside Gate, since a HashSet is not thread-safe.
        /// </summary>
        static readonly HashSet<string> _fontLogged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Why the requested language is shown in English instead, or null
        /// when the requested language could be shown.
        /// </summary>
        public static string FontNote { get; private set; }

        /// <summary>
        /// Decides whether this machine can display a language. Tests may
        /// replace it.
        /// </summary>
        public static Func<LanguageInfo, bool> FontCheck { get; set; } = FontCoverage.Covers;

        static StringTable English
        {
            // Not locked, so two first calls on different threads may each load the table and the
            // last assignment wins; the lambda reads Log when it is called, so a logger set later
            // is still used.
            get { return _english ?? (_english = StringTable.LoadEnglish(m => Log?.Invoke(m))); }
        }

        public static Action<string> Log { get; set; }

        /// <summary>
        /// The folder the built-in provider reads translations from.
        /// </summary>
        public static string LangFolder { get; set; }

        public static LanguageInfo Language { get { return _language; } }
        public static LanguageInfo Requested { get { return _requested; } }
        public static CultureInfo Culture { get { return _culture; } }
        public static bool IsRtl { get { return _language.Rtl; } }

        /// <summary>The user's saved choice, or null for "follow Windows".</summary>
        public static string OverrideCode { get; private set; }

        /// <summary>Windows UI language, mapped to a shipped code.</summary>
        public static string WindowsLanguageCode { get { return Languages.Resolve(WindowsUiCulture); } }
        /// <summary>
        /// Read once when the class is initialised, so a change of the Windows display language is
        /// only seen after a restart; WindowsLanguageCode maps this fixed name again on each read.
        /// </summary>
        public static readonly string WindowsUiCulture = SafeUiCulture();

        static string SafeUiCulture()
        {
            // Any failure reading the UI culture is treated as en-US, so class initialisation
            // cannot throw here.
            try { return CultureInfo.CurrentUICulture.Name; } catch { return "en-US"; }
        }

        /// <summary>
        /// Startup, before any window. Read the setting, pick the language,
        /// load its translation.
        /// </summary>
        public static void Init(ILanguageSetting setting, Action<string> log = null)
        {
            // A null log keeps any logger assigned earlier.
            if (log != null) Log = log;
            _setting = setting;

            string saved = null;
            // A failing setting store is logged and treated as no saved choice, so startup still
            // picks a language.
            try { saved = setting != null ? setting.Get() : null; }
            catch (Exception e) { Log?.Invoke("[Loc] read setting: " + e.Message); }
            // Blank or whitespace-only means follow Windows; anything else is normalised through
            // Languages.Resolve before it is kept.
            OverrideCode = string.IsNullOrWhiteSpace(saved) ? null : Languages.Resolve(saved);

            string env = null;
            // If the variable cannot be read, env stays null and the saved choice or Windows
            // decides.
            try { env = Environment.GetEnvironmentVariable(EnvVar); } catch { }

            string code;
            // The environment variable beats the saved choice without being saved. For example, a
            // saved "de" with the variable set to "fr" shows French while OverrideCode stays "de".
            // Choose later ignores the variable.
            if (!string.IsNullOrWhiteSpace(env))        code = Languages.Resolve(env);
            else if (OverrideCode != null)              code = OverrideCode;
            else                                        code = WindowsLanguageCode;

            Apply(code);
        }

        /// <summary>Called from the UI when the user picks a language (or "follow Windows").</summary>
        public static void Choose(string code)
        {
            // Kept so the Chosen event can report the choice saved before this call.
            string old = OverrideCode;
            OverrideCode = string.IsNullOrWhiteSpace(code) ? null : Languages.Resolve(code);
            // Saved before Apply. A failed save is only logged, so the language still switches for
            // this session.
            try { _setting?.Set(OverrideCode); } catch (Exception e) { Log?.Invoke("[Loc] save setting: " + e.Message); }
            // A null choice follows Windows, using the UI culture read at startup.
            Apply(OverrideCode ?? WindowsLanguageCode);

            // Raised after Apply, so handlers already see the new language; a handler's exception
            // is logged and does not reach the caller.
            try { Chosen?.Invoke(old, OverrideCode); }
            catch (Exception e) { Log?.Invoke("[Loc] Chosen: " + e.Message); }
        }

        /// <summary>
        /// Raised after the user picks a language, with the choice saved
        /// before the change and the new choice.
        ///
        /// <para>Either is null when it means "follow Windows".</para>
        /// </summary>
        public static event System.Action<string, string> Chosen;

        /// <summary>
        /// Have T() remember which keys it is asked for. Off by default.
        /// </summary>
        public static bool TrackUsage { get; set; }

        /// <summary>Keys T() was asked for since tracking began.</summary>
        public static IReadOnlyCollection<string> UsedKeys
        {
            // Returns a copied list, so callers can enumerate it while T keeps adding keys.
            get { return _used.Keys.ToList(); }
        }
        static readonly ConcurrentDictionary<string, byte> _used =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        static void Used(string key)
        {
            // The 5000 cap stops the set growing without limit when tracking is left on.
            if (TrackUsage && _used.Count < 5000) _used.TryAdd(key, 0);
        }

        /// <summary>
        /// The whole English table, key to text.
        /// </summary>
        public static System.Collections.Generic.IDictionary<string, string> EnglishTable()
        {
            // Builds a new dictionary from the English keys, with one TryGet per key, using the
            // ordinal comparer that the lookups use.
            return System.Linq.Enumerable.ToDictionary(
                English.Keys,
                k => k,
                k => { string v; English.TryGet(k, out v); return v; },
                System.StringComparer.Ordinal);
        }

        /// <summary>
        /// The English text of a key, bypassing every translation. Null when
        /// the key does not exist.
        /// </summary>
        public static string EnglishText(string key)
        {
            string s;
            // Null for an absent key, which lets callers tell that apart from a key whose English
            // text is empty.
            return English.TryGet(key, out s) ? s : null;
        }

        /// <summary>
        /// Loads the requested language's translation again.
        /// </summary>
        public static void Reload()
        {
            // Uses _requested rather than _language, so a language that was shown in English for
            // lack of a font gets its font checked again.
            var code = _requested;
            // English and the pseudo language load no tables, so there is nothing to reload.
            if (code.Code == "en" || code.Pseudo) return;
            Apply(code.Code);
        }

        public static void Apply(string code)
        {
            // Resolve runs again because Apply is public and may get a raw code; anything
            // Languages.Find does not know becomes English.
            LanguageInfo info = Languages.Find(Languages.Resolve(code)) ?? Languages.EnglishInfo;
            var chain = new List<StringTable>();
            lock (Gate)
            {
                _requested = info;
                // Cleared on every call, so a note about an earlier language does not linger after
                // switching.
                FontNote = null;
                // When this machine cannot display the language, say so and
                // fall back to English. Only the app's culture is affected.
                if (!info.Pseudo && info.Code != "en")
                {
                    bool ok;
                    // A font check that throws counts as covered, so a failing check never hides a
                    // language.
                    try { ok = FontCheck(info); } catch { ok = true; }
                    if (!ok)
                    {
                        FontNote = "This PC has no font for " + info.EnglishName + " (" + info.Endonym + "), " +
                            "so DraleRel is shown in English. Installing the Windows font for it brings it back.";
                        // Add returns false after the first time, so the log line appears once per
                        // language for the life of the process.
                        if (_fontLogged.Add(info.Code))
                            Log?.Invoke("[Loc] no font for " + info.Code + " (" + info.Fonts + "): showing English");
                        // _requested still holds the asked-for language, which is what lets Reload
                        // retry it later.
                        info = Languages.EnglishInfo;     // the rest of this builds as English
                    }
                }

                if (info.Code != "en" && !info.Pseudo)
                {
                    // Iterates a copy of Providers. A provider that throws is logged and skipped,
                    // and an empty table is dropped so Translated never scans it. The list order
                    // is kept, so the pack folder wins over the built-in folder.
                    foreach (var p in Providers.ToList())
                    {
                        try
                        {
                            var t = p.Load(info.Code, m => Log?.Invoke(m));
                            if (t.Count > 0) chain.Add(t);
                        }
                        catch (Exception e) { Log?.Invoke("[Loc] provider " + p.Name + ": " + e.Message); }
                    }
                }
                // The chain, language and culture are all published inside the lock. _missing is
                // cleared because it described the previous language.
                _tables = chain.ToArray();
                _language = info;
                _culture  = Languages.FormatCulture(info);
                _missing.Clear();
            }
            // Raised outside the lock, so handlers that call T or even Apply do not run while
            // holding Gate; it fires even when the language did not change.
            try { LanguageChanged?.Invoke(); }
            catch (Exception e) { Log?.Invoke("[Loc] LanguageChanged: " + e.Message); }
        }

        /// <summary>Raised after the language changes.</summary>
        public static event System.Action LanguageChanged;

        /// <summary>
        /// Raised once per key per language the first time it has to fall
        /// back to English, with the key, the language code and the key's
        /// area. Reporting never throws back into T().
        /// </summary>
        public static event Action<string, string, string> MissingTranslation;
        /// <summary>
        /// Keyed by code and key joined with "|", and never cleared, so switching back to a
        /// language does not report its missing keys a second time.
        /// </summary>
        static readonly ConcurrentDictionary<string, byte> _reported =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        /// <summary>
        /// The area of a key - everything before its first dot.
        /// </summary>
        public static string AreaOf(string key)
        {
            // Only a dot after position 0 splits the key: "Dashboard.Title" gives "Dashboard",
            // while ".x" and "Title" are returned whole.
            int i = key.IndexOf('.');
            return i > 0 ? key.Substring(0, i) : key;
        }

        static void Missed(string key, string code)
        {
            // Recorded in _missing on every miss, even when the event was already raised for this
            // key.
            _missing.TryAdd(key, 0);
            // The same key missed by a hundred screens in one session is
            // one problem for the translator, not a hundred.
            var seenBefore = _reported.TryAdd(code + "|" + key, 0) == false;
            if (seenBefore) return;
            try { MissingTranslation?.Invoke(key, code, AreaOf(key)); }
            catch { /* reporting must never throw back into T() */ }
        }
        /// <summary>
        /// Records the key as unknown and returns it, so the UI shows the key text.
        /// </summary>
        static string Unknown(string key) { _unknown.TryAdd(key, 0); return key; }

        // ----------------------------------------------------------------- T
        public static string T(string key)
        {
            // A null or empty key gives an empty string and is not tracked or recorded.
            if (string.IsNullOrEmpty(key)) return "";
            Used(key);
            // Read once, so every check below tests the same language even if Apply runs
            // meanwhile.
            var info = _language;

            if (info.Pseudo)
            {
                // The pseudo language is generated from English, so a key with no English text is
                // unknown.
                if (!English.TryGet(key, out var en)) return Unknown(key);
                return Pseudo.Transform(en);
            }

            // English skips the tables, which are empty for it in any case.
            if (info.Code != "en" && Translated(key, out var value)) return value;

            if (English.TryGet(key, out var english))
            {
                // Only a non-English language counts a fallback as a miss.
                if (info.Code != "en") Missed(key, info.Code);
                return english;
            }
            // Rendering the key rather than throwing is deliberate: one
            // untranslatable label must not blank a whole window.
            return Unknown(key);
        }

        static bool Translated(string key, out string value)
        {
            foreach (var table in _tables)
                if (table.TryGet(key, out value)) return true;
            // Failure leaves value empty rather than null.
            value = "";
            return false;
        }

        // ----------------------------------------------------------- plurals
        /// <summary>Translation filled in with format arguments.</summary>
        public static string F(string key, params object[] args)
        {
            // Goes through T, so a missing translation already falls back to English or to the key
            // before formatting.
            string template = T(key);
            return Format(key, template, args);
        }

        /// <summary>
        /// Pluralised format. en.json needs
        ///     Key.one     = "1 file"
        ///     Key.other   = "{0} files"
        /// and a language whose grammar needs more forms adds
        ///     Key.few, Key.many
        /// The count is the first format argument.
        /// </summary>
        public static string P(string key, long count, params object[] args)
        {
            var info  = _language;
            // Picks the plural form for the count under the shown language's rule, and that form's
            // name becomes the key suffix.
            var cat   = PluralRules.Category(info.Plural, count);
            // Usage is recorded under the .other form, since the form actually looked up changes
            // with the count.
            Used(key + ".other");
            // Tries the exact form, then .other, without recording a miss. Say the rule gives
            // "few" for 3: the lookups are Key.few, then Key.other, and only then T with the form
            // the "one1" rule picks, which falls back to English and records a miss or an unknown
            // key.
            string template = Lookup(key + "." + cat, info) ?? Lookup(key + ".other", info)
                              ?? T(key + "." + PluralRules.Category("one1", count));
            // The count becomes {0} and the caller's arguments shift to {1} onward.
            var all = new object[args.Length + 1];
            all[0] = count;
            Array.Copy(args, 0, all, 1, args.Length);
            // Passes the form key, so a placeholder error retries with that form's English text.
            return Format(key + "." + cat, template, all);
        }

        static string Lookup(string key, LanguageInfo lang)
        {
            // Unlike T, Lookup never falls back between languages and records nothing, so P can
            // try neighbouring forms quietly.
            if (lang.Pseudo)
            {
                if (!English.TryGet(key, out var en)) return null;
                return Pseudo.Transform(en);
            }
            if (lang.Code != "en" && Translated(key, out var value)) return value;
            // English text is used only when English is the shown language; for others a missing
            // form returns null.
            if (lang.Code == "en" && English.TryGet(key, out var english)) return english;
            return null;    // this form does not exist: the count picks a neighbour
        }

        static string Format(string key, string template, object[] args)
        {
            // With no arguments the template is returned without formatting, so literal braces in
            // it survive.
            if (args == null || args.Length == 0) return template;
            try
            {
                // Numbers and dates inside the arguments are formatted with the shown culture.
                return string.Format(_culture, template, args);
            }
            catch (FormatException)
            {
                // A translator dropping or reordering a {n} is not a crash.
                // Fall back to English so the sentence still makes sense.
                Log?.Invoke("[Loc] bad placeholders in " + _language.Code + " " + key);
                // Retries with the English text of the same key. If English also fails, or has no
                // such key, the unformatted template is returned.
                try { return English.TryGet(key, out var en) ? string.Format(_culture, en, args) : template; }
                catch (FormatException) { return template; }
            }
        }

        // ------------------------------------------------------------ numbers
        public static string N(long n) { return n.ToString("N0", _culture); }
        /// <summary>
        /// For example, decimals 1 gives the format string "N1".
        /// </summary>
        public static string N(double n, int decimals) { return n.ToString("N" + decimals.ToString(), _culture); }

        public static string Percent(double fraction, int decimals = 0)
        {
            // The fraction is multiplied by 100 by the "P" format, so 0.25 prints as 25 in the
            // culture's percent pattern.
            return fraction.ToString("P" + decimals.ToString(), _culture);
        }

        /// <summary>Short date and time exactly as the current culture writes them.</summary>
        public static string Date(DateTime d) { return d.ToString("d", _culture); }
        /// <summary>
        /// "t" and "g" are the culture's short time and short date-plus-time patterns.
        /// </summary>
        public static string Time(DateTime d) { return d.ToString("t", _culture); }
        public static string DateTimeShort(DateTime d) { return d.ToString("g", _culture); }

        /// <summary>
        /// Replacing "MMMM" with "MMM" swaps the full month name for the abbreviated one and keeps
        /// the culture's order of day and month.
        /// </summary>
        public static string MonthDay(DateTime d)
        {
            // The culture's own month-day pattern, with the abbreviated month name.
            return d.ToString(_culture.DateTimeFormat.MonthDayPattern
                    .Replace("MMMM", "MMM"), _culture);
        }

        /// <summary>Byte counts: "1.2 MB" in the current language.</summary>
        public static string Bytes(long bytes)
        {
            // The array index is the unit, from bytes (0) up to TB (4).
            string[] keys = { "Common.Units.Bytes", "Common.Units.KB", "Common.Units.MB",
                              "Common.Units.GB", "Common.Units.TB" };
            double value = bytes;
            int unit = 0;
            // Divides by 1024 until the magnitude is below 1024 or the unit is TB. For example,
            // 1,500,000 bytes gives 1464.8 and then 1.43, so the unit is 2 (MB); negative counts
            // use their magnitude.
            while (Math.Abs(value) >= 1024 && unit < keys.Length - 1) { value /= 1024; unit++; }
            // Plain bytes show as a whole number. Larger units show one decimal below 10 and none
            // from 10 up, so 1.43 MB prints as 1.4 and 15.2 MB as 15. The number is passed to the
            // unit's template as {0}.
            return F(keys[unit], unit == 0 ? N(bytes) : N(value, value < 10 ? 1 : 0));
        }

        // ----------------------------------------------------------- QA hooks
        public static IReadOnlyCollection<string> MissingKeys  { get { return _missing.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(); } }
        /// <summary>
        /// Sorted ordinal snapshots; the unknown set holds keys from every language since startup.
        /// </summary>
        public static IReadOnlyCollection<string> UnknownKeys  { get { return _unknown.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList(); } }
        public static IReadOnlyCollection<string> EnglishKeys  { get { return English.Keys.ToList(); } }
        /// <summary>
        /// Checks the English table only, not whether the current language translates the key.
        /// </summary>
        public static bool HasKey(string key)
        {
            string v;
            // A key with an empty English text still counts as present.
            return English.TryGet(key, out v);
        }

        /// <summary>How many distinct keys the chosen language actually defines.</summary>
        public static int TranslatedCount { get { return _tables.SelectMany(t => t.Keys).Distinct().Count(); } }
    }
}
