/*
 * Keeps a fixed table of supported interface languages and answers lookups against it: exact code
 * lookup, mapping of arbitrary culture tags to a supported code, the sorted picker list, the
 * installer language list and a formatting culture per language. All is the single source; ByCode,
 * the picker list and the installer list are all derived from it, so adding or removing an entry
 * changes all of them. Resolve leans on Find for exact and primary-subtag matches and only
 * switches on a few language families that split into several entries. FormatCulture is
 * independent of the lookup path and only reads an entry's format cultures. Everything is static
 * and holds no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Services.Localization {
    // One entry per supported language, listed alphabetically by English name.
    // Fonts lead with Segoe UI Variable where it covers the script; scripts Segoe UI lacks get
    // dedicated fallback fonts.
    public static class Languages {
        /// <summary>
        /// Font list shared by most entries; entries whose scripts need other fonts spell out their
        /// own list inline instead.
        /// </summary>
        private const string SegoeUi = "Segoe UI Variable Text, Segoe UI";
        private const string Indic = "Segoe UI, Nirmala UI";
        /// <summary>
        /// Code Resolve returns for any qps tag that does not ask for the right-to-left variant; it
        /// is also the code of the long pseudo entry in All.
        /// </summary>
        public const string PseudoCode = "qps-ploc";
        /// <summary>
        /// Returned by Resolve when a qps tag carries a plocm subtag; its entry is the only pseudo
        /// language with the right-to-left flag set.
        /// </summary>
        public const string PseudoRtlCode = "qps-plocm";
        /// <summary>
        /// Fallback code Resolve returns for blank or unrecognized tags, so it must stay the code
        /// of an entry in All.
        /// </summary>
        public const string English = "en";

        /// <summary>
        /// Arguments read, in order: code, English name, endonym, script, right-to-left flag,
        /// installer language name or null when the language has none, font list, plural rule name,
        /// format culture names (several joined by semicolons, as in prs-AF;fa-AF), and the pseudo
        /// flag. Installer names can repeat, as Farsi does for prs and fa, which NsisLanguages
        /// removes with Distinct. Codes must be unique ignoring case, because ByCode is built from
        /// this list.
        /// </summary>
        public static readonly IReadOnlyList<LanguageInfo> All = new List<LanguageInfo>
        {
            new LanguageInfo("en", "English", "English", "Latn", false, "English", SegoeUi, "one1", "en-US", false),
            new LanguageInfo("af", "Afrikaans", "Afrikaans", "Latn", false, "Afrikaans", SegoeUi, "one1", "af-ZA", false),
            new LanguageInfo("sq", "Albanian", "Shqip", "Latn", false, "Albanian", SegoeUi, "one1", "sq-AL", false),
            new LanguageInfo("am", "Amharic", "አማርኛ", "Ethi", false, null, "Segoe UI, Ebrima, Nyala", "one01", "am-ET", false),
            new LanguageInfo("ar", "Arabic", "العربية", "Arab", true, "Arabic", SegoeUi, "ar", "ar-SA", false),
            new LanguageInfo("as", "Assamese", "অসমীয়া", "Beng", false, null, "Segoe UI, Nirmala UI", "one01", "as-IN", false),
            new LanguageInfo("az", "Azerbaijani", "Azərbaycan dili", "Latn", false, null, SegoeUi, "one1", "az-Latn-AZ", false),
            new LanguageInfo("eu", "Basque", "Euskara", "Latn", false, "Basque", SegoeUi, "one1", "eu-ES", false),
            new LanguageInfo("be", "Belarusian", "Беларуская", "Cyrl", false, "Belarusian", SegoeUi, "eastslavic", "be-BY", false),
            new LanguageInfo("bn", "Bengali", "বাংলা", "Beng", false, null, "Segoe UI, Nirmala UI", "one01", "bn-BD", false),
            new LanguageInfo("bs", "Bosnian", "Bosanski", "Latn", false, "Bosnian", SegoeUi, "southslavic", "bs-Latn-BA", false),
            new LanguageInfo("bg", "Bulgarian", "Български", "Cyrl", false, "Bulgarian", SegoeUi, "one1", "bg-BG", false),
            new LanguageInfo("my", "Burmese", "မြန်မာ", "Mymr", false, null, "Segoe UI, Myanmar Text", "none", "my-MM", false),
            new LanguageInfo("ca", "Catalan", "Català", "Latn", false, "Catalan", SegoeUi, "onemillion", "ca-ES", false),
            new LanguageInfo("zh-Hans", "Chinese (Simplified)", "简体中文", "Hans", false, "SimpChinese", "Segoe UI, Microsoft YaHei UI, Microsoft YaHei", "none", "zh-CN", false),
            new LanguageInfo("zh-Hant", "Chinese (Traditional)", "繁體中文", "Hant", false, "TradChinese", "Segoe UI, Microsoft JhengHei UI, Microsoft JhengHei", "none", "zh-TW", false),
            new LanguageInfo("hr", "Croatian", "Hrvatski", "Latn", false, "Croatian", SegoeUi, "southslavic", "hr-HR", false),
            new LanguageInfo("cs", "Czech", "Čeština", "Latn", false, "Czech", SegoeUi, "westslavic", "cs-CZ", false),
            new LanguageInfo("da", "Danish", "Dansk", "Latn", false, "Danish", SegoeUi, "one1", "da-DK", false),
            new LanguageInfo("prs", "Dari", "دری", "Arab", true, "Farsi", SegoeUi, "one01", "prs-AF;fa-AF", false),
            new LanguageInfo("nl", "Dutch", "Nederlands", "Latn", false, "Dutch", SegoeUi, "one1", "nl-NL", false),
            new LanguageInfo("et", "Estonian", "Eesti", "Latn", false, "Estonian", SegoeUi, "one1", "et-EE", false),
            new LanguageInfo("fo", "Faroese", "Føroyskt", "Latn", false, null, SegoeUi, "one1", "fo-FO", false),
            new LanguageInfo("fi", "Finnish", "Suomi", "Latn", false, "Finnish", SegoeUi, "one1", "fi-FI", false),
            new LanguageInfo("fr", "French", "Français", "Latn", false, "French", SegoeUi, "fr", "fr-FR", false),
            new LanguageInfo("gl", "Galician", "Galego", "Latn", false, "Galician", SegoeUi, "one1", "gl-ES", false),
            new LanguageInfo("ka", "Georgian", "ქართული", "Geor", false, "Georgian", "Segoe UI, Sylfaen", "one1", "ka-GE", false),
            new LanguageInfo("de", "German", "Deutsch", "Latn", false, "German", SegoeUi, "one1", "de-DE", false),
            new LanguageInfo("el", "Greek", "Ελληνικά", "Grek", false, "Greek", SegoeUi, "one1", "el-GR", false),
            new LanguageInfo("gu", "Gujarati", "ગુજરાતી", "Gujr", false, null, "Segoe UI, Nirmala UI", "one01", "gu-IN", false),
            new LanguageInfo("ht", "Haitian Creole", "Kreyòl ayisyen", "Latn", false, null, SegoeUi, "none", "fr-HT", false),
            new LanguageInfo("ha", "Hausa", "Hausa", "Latn", false, null, SegoeUi, "one1", "ha-Latn-NG", false),
            new LanguageInfo("he", "Hebrew", "עברית", "Hebr", true, "Hebrew", SegoeUi, "he", "he-IL", false),
            new LanguageInfo("hi", "Hindi", "हिन्दी", "Deva", false, "Hindi", "Segoe UI, Nirmala UI", "one01", "hi-IN", false),
            new LanguageInfo("hu", "Hungarian", "Magyar", "Latn", false, "Hungarian", SegoeUi, "one1", "hu-HU", false),
            new LanguageInfo("is", "Icelandic", "Íslenska", "Latn", false, "Icelandic", SegoeUi, "ismk", "is-IS", false),
            new LanguageInfo("ig", "Igbo", "Igbo", "Latn", false, null, SegoeUi, "none", "ig-NG", false),
            new LanguageInfo("id", "Indonesian", "Bahasa Indonesia", "Latn", false, "Indonesian", SegoeUi, "none", "id-ID", false),
            new LanguageInfo("ga", "Irish", "Gaeilge", "Latn", false, "Irish", SegoeUi, "ga", "ga-IE", false),
            new LanguageInfo("it", "Italian", "Italiano", "Latn", false, "Italian", SegoeUi, "onemillion", "it-IT", false),
            new LanguageInfo("ja", "Japanese", "日本語", "Jpan", false, "Japanese", "Segoe UI, Yu Gothic UI, Meiryo UI, Meiryo", "none", "ja-JP", false),
            new LanguageInfo("kn", "Kannada", "ಕನ್ನಡ", "Knda", false, null, "Segoe UI, Nirmala UI", "one01", "kn-IN", false),
            new LanguageInfo("kk", "Kazakh", "Қазақ тілі", "Cyrl", false, null, SegoeUi, "one1", "kk-KZ", false),
            new LanguageInfo("km", "Khmer", "ខ្មែរ", "Khmr", false, null, "Segoe UI, Leelawadee UI, Khmer UI", "none", "km-KH", false),
            new LanguageInfo("rw", "Kinyarwanda", "Ikinyarwanda", "Latn", false, null, SegoeUi, "one1", "rw-RW", false),
            new LanguageInfo("ko", "Korean", "한국어", "Kore", false, "Korean", "Segoe UI, Malgun Gothic", "none", "ko-KR", false),
            new LanguageInfo("ckb", "Kurdish (Sorani)", "کوردی", "Arab", true, null, SegoeUi, "one1", "ku-Arab-IQ;ckb-IQ", false),
            new LanguageInfo("kmr", "Kurdish (Kurmanji)", "Kurmancî", "Latn", false, "Kurdish", SegoeUi, "one1", "tr-TR", false),
            new LanguageInfo("ky", "Kyrgyz", "Кыргызча", "Cyrl", false, null, SegoeUi, "one1", "ky-KG", false),
            new LanguageInfo("lo", "Lao", "ລາວ", "Laoo", false, null, "Segoe UI, Leelawadee UI, Lao UI", "none", "lo-LA", false),
            new LanguageInfo("lv", "Latvian", "Latviešu", "Latn", false, "Latvian", SegoeUi, "lv", "lv-LV", false),
            new LanguageInfo("lt", "Lithuanian", "Lietuvių", "Latn", false, "Lithuanian", SegoeUi, "lt", "lt-LT", false),
            new LanguageInfo("lb", "Luxembourgish", "Lëtzebuergesch", "Latn", false, "Luxembourgish", SegoeUi, "one1", "lb-LU", false),
            new LanguageInfo("mk", "Macedonian", "Македонски", "Cyrl", false, "Macedonian", SegoeUi, "ismk", "mk-MK", false),
            new LanguageInfo("mg", "Malagasy", "Malagasy", "Latn", false, null, SegoeUi, "one01", "mg-MG", false),
            new LanguageInfo("ms", "Malay", "Bahasa Melayu", "Latn", false, "Malay", SegoeUi, "none", "ms-MY", false),
            new LanguageInfo("ml", "Malayalam", "മലയാളം", "Mlym", false, null, "Segoe UI, Nirmala UI", "one1", "ml-IN", false),
            new LanguageInfo("mt", "Maltese", "Malti", "Latn", false, null, SegoeUi, "mt", "mt-MT", false),
            new LanguageInfo("mi", "Maori", "Te Reo Māori", "Latn", false, null, SegoeUi, "one1", "mi-NZ", false),
            new LanguageInfo("mr", "Marathi", "मराठी", "Deva", false, null, "Segoe UI, Nirmala UI", "one1", "mr-IN", false),
            new LanguageInfo("mn", "Mongolian", "Монгол", "Cyrl", false, "Mongolian", SegoeUi, "one1", "mn-MN", false),
            new LanguageInfo("ne", "Nepali", "नेपाली", "Deva", false, null, "Segoe UI, Nirmala UI", "one1", "ne-NP", false),
            new LanguageInfo("nb", "Norwegian (Bokmål)", "Norsk bokmål", "Latn", false, "Norwegian", SegoeUi, "one1", "nb-NO", false),
            new LanguageInfo("nn", "Norwegian (Nynorsk)", "Norsk nynorsk", "Latn", false, "NorwegianNynorsk", SegoeUi, "one1", "nn-NO;nb-NO", false),
            new LanguageInfo("or", "Odia", "ଓଡ଼ିଆ", "Orya", false, null, "Segoe UI, Nirmala UI, Kalinga", "one1", "or-IN", false),
            new LanguageInfo("ps", "Pashto", "پښتو", "Arab", true, "Pashto", SegoeUi, "one1", "ps-AF", false),
            new LanguageInfo("fa", "Persian", "فارسی", "Arab", true, "Farsi", SegoeUi, "one01", "fa-IR", false),
            new LanguageInfo("pl", "Polish", "Polski", "Latn", false, "Polish", SegoeUi, "pl", "pl-PL", false),
            new LanguageInfo("pt", "Portuguese", "Português", "Latn", false, "PortugueseBR", SegoeUi, "ptbr", "pt-BR", false),
            new LanguageInfo("pa", "Punjabi", "ਪੰਜਾਬੀ", "Guru", false, null, "Segoe UI, Nirmala UI", "one01", "pa-IN", false),
            new LanguageInfo("ro", "Romanian", "Română", "Latn", false, "Romanian", SegoeUi, "ro", "ro-RO", false),
            new LanguageInfo("ru", "Russian", "Русский", "Cyrl", false, "Russian", SegoeUi, "eastslavic", "ru-RU", false),
            new LanguageInfo("sr", "Serbian", "Srpski", "Latn", false, "SerbianLatin", SegoeUi, "southslavic", "sr-Latn-RS", false),
            new LanguageInfo("st", "Sesotho", "Sesotho", "Latn", false, null, SegoeUi, "one1", "st-ZA", false),
            new LanguageInfo("sn", "Shona", "chiShona", "Latn", false, null, SegoeUi, "one1", "sn-Latn-ZW;en-ZW", false),
            new LanguageInfo("si", "Sinhala", "සිංහල", "Sinh", false, null, "Segoe UI, Nirmala UI, Iskoola Pota", "one01", "si-LK", false),
            new LanguageInfo("sk", "Slovak", "Slovenčina", "Latn", false, "Slovak", SegoeUi, "westslavic", "sk-SK", false),
            new LanguageInfo("sl", "Slovenian", "Slovenščina", "Latn", false, "Slovenian", SegoeUi, "sl", "sl-SI", false),
            new LanguageInfo("so", "Somali", "Soomaali", "Latn", false, null, SegoeUi, "one1", "so-SO", false),
            new LanguageInfo("es", "Spanish", "Español", "Latn", false, "Spanish", SegoeUi, "onemillion", "es-ES", false),
            new LanguageInfo("sw", "Swahili", "Kiswahili", "Latn", false, null, SegoeUi, "one1", "sw-KE", false),
            new LanguageInfo("sv", "Swedish", "Svenska", "Latn", false, "Swedish", SegoeUi, "one1", "sv-SE", false),
            new LanguageInfo("tl", "Tagalog", "Tagalog", "Latn", false, null, SegoeUi, "fil", "fil-PH", false),
            new LanguageInfo("tg", "Tajik", "Тоҷикӣ", "Cyrl", false, null, SegoeUi, "one1", "tg-Cyrl-TJ", false),
            new LanguageInfo("ta", "Tamil", "தமிழ்", "Taml", false, null, "Segoe UI, Nirmala UI", "one1", "ta-IN", false),
            new LanguageInfo("te", "Telugu", "తెలుగు", "Telu", false, null, "Segoe UI, Nirmala UI", "one1", "te-IN", false),
            new LanguageInfo("th", "Thai", "ไทย", "Thai", false, "Thai", "Segoe UI, Leelawadee UI, Leelawadee", "none", "th-TH", false),
            new LanguageInfo("tn", "Tswana", "Setswana", "Latn", false, null, SegoeUi, "one1", "tn-ZA;tn-BW", false),
            new LanguageInfo("tr", "Turkish", "Türkçe", "Latn", false, "Turkish", SegoeUi, "one1", "tr-TR", false),
            new LanguageInfo("tk", "Turkmen", "Türkmen dili", "Latn", false, null, SegoeUi, "one1", "tk-TM", false),
            new LanguageInfo("uk", "Ukrainian", "Українська", "Cyrl", false, "Ukrainian", SegoeUi, "eastslavic", "uk-UA", false),
            new LanguageInfo("ur", "Urdu", "اردو", "Arab", true, null, SegoeUi, "one1", "ur-PK", false),
            new LanguageInfo("uz", "Uzbek", "Oʻzbekcha", "Latn", false, "Uzbek", SegoeUi, "one1", "uz-Latn-UZ", false),
            new LanguageInfo("vi", "Vietnamese", "Tiếng Việt", "Latn", false, "Vietnamese", SegoeUi, "none", "vi-VN", false),
            new LanguageInfo("cy", "Welsh", "Cymraeg", "Latn", false, "Welsh", SegoeUi, "cy", "cy-GB", false),
            new LanguageInfo("xh", "Xhosa", "isiXhosa", "Latn", false, null, SegoeUi, "one1", "xh-ZA", false),
            new LanguageInfo("yo", "Yoruba", "Èdè Yorùbá", "Latn", false, null, SegoeUi, "none", "yo-NG", false),
            new LanguageInfo("zu", "Zulu", "isiZulu", "Latn", false, null, SegoeUi, "one01", "zu-ZA", false),
            new LanguageInfo("qps-ploc", "Pseudo (long)", "[Ƥšéûðö]", "Latn", false, null, SegoeUi, "one1", "en-US", true),
            new LanguageInfo("qps-plocm", "Pseudo (right-to-left)", "[Ƥšéûðö ЯТL]", "Latn", true, null, SegoeUi, "one1", "en-US", true),
        };

        /// <summary>
        /// Static initializers run in textual order, so this must stay below All or it would read a
        /// null list during type initialization. ToDictionary throws on a duplicate key, and with
        /// the case-insensitive comparer "EN" and "en" count as duplicates, so a clashing entry
        /// breaks the whole type on first use. Lookups here ignore case, so "ZH-HANT" finds
        /// zh-Hant.
        /// </summary>
        private static readonly Dictionary<string, LanguageInfo> ByCode = All.ToDictionary(l => l.Code, StringComparer.OrdinalIgnoreCase);

        // Case-insensitive invariant-culture comparison used to sort the picker by endonym.
        public static readonly StringComparer PickerOrder = StringComparer.Create(CultureInfo.InvariantCulture, ignoreCase: true);

        // NSIS language names of the non-pseudo languages, English first; each appears once.
        public static IReadOnlyList<string> NsisLanguages => new List<string> { "English" }
            .Concat(All.Where(l => !l.Pseudo && l.Nsis != null && l.Nsis != "English").Select(l => l.Nsis).Distinct(StringComparer.Ordinal))
            .ToList();

        /// <summary>
        /// Guards null because a Dictionary lookup with a null key throws; unknown codes also
        /// return null. The code is matched exactly apart from case, with no trimming or fallback;
        /// Resolve does that work.
        /// </summary>
        public static LanguageInfo Find(string code)
            => code != null && ByCode.TryGetValue(code, out var l) ? l : null;

        /// <summary>
        /// Uses the indexer, so it throws KeyNotFoundException if the en entry is ever removed from
        /// All.
        /// </summary>
        public static LanguageInfo EnglishInfo => ByCode["en"];

        // Non-pseudo languages, sorted by endonym, then by code.
        public static IReadOnlyList<LanguageInfo> PickerList
            => All.Where(l => !l.Pseudo).OrderBy(l => l.Endonym, PickerOrder).ThenBy(l => l.Code, StringComparer.Ordinal).ToList();

        // Resolves a culture tag to the nearest supported language code, falling back to English.
        public static string Resolve(string cultureName) {
            // Null, empty and whitespace-only input all resolve to English without further
            // parsing.
            if (string.IsNullOrWhiteSpace(cultureName)) return English;
            // Accepts underscore-separated tags, so "pt_BR " becomes "pt-BR" before any lookup.
            var tag = cultureName.Trim().Replace('_', '-');
            // An exact hit wins before any family rule, which is why "nn-NO" never needs the nb
            // case below.
            var match = Find(tag);
            // Returns the entry's own code rather than the input, so "ZH-hant" comes back in the
            // table's casing "zh-Hant".
            if (match != null) return match.Code;
            // Split always yields at least one element, so parts[0] exists even for a tag with no
            // hyphen.
            var parts = tag.Split('-');
            // Only subtags after the language are checked, each as a whole subtag ignoring case,
            // so "zh-Hant-TW" satisfies both Has("Hant") and Has("TW") while "zh-Hants" satisfies
            // neither.
            bool Has(string sub) => parts.Skip(1).Any(p => string.Equals(p, sub, StringComparison.OrdinalIgnoreCase));
            // Only language families that split across several entries, or whose primary subtag is
            // not itself a code in All, need a case here; everything else falls through to the
            // primary-subtag lookup.
            switch (parts[0].ToLowerInvariant()) {
                // Traditional script or a TW, HK or MO region selects Traditional; "zh-HK" gives
                // zh-Hant, while "zh-SG" and bare "zh" give zh-Hans.
                case "zh": return Has("Hant") || Has("TW") || Has("HK") || Has("MO") ? "zh-Hant" : "zh-Hans";
                // "no" has no entry of its own, so "no-NO" maps to Bokmål; "nb-NO" also lands here
                // because it is not an exact code.
                case "nb": case "no": return "nb";
                // Arabic script or an IQ or IR region means Sorani: "ku-Arab-IQ" gives ckb, while
                // "ku-TR" or bare "ku" gives kmr.
                case "ku": return Has("Arab") || Has("IQ") || Has("IR") ? "ckb" : "kmr";
                // Only the AF region selects Dari: "fa-AF" gives prs, "fa-IR" gives fa.
                case "fa": return Has("AF") ? "prs" : "fa";
                // The Tagalog entry is keyed "tl", so "fil-PH" is mapped to it here.
                case "fil": return "tl";
                // Reached only for qps tags that missed the exact lookup, such as "qps-plocm-x";
                // any other qps tag, such as "qps-ploca", falls back to the long pseudo language.
                case "qps": return Has("plocm") ? PseudoRtlCode : PseudoCode;
            }
            // Drops region and script: "de-AT" gives de, "pt-PT" gives pt, and an unknown language
            // such as "xx-YY" gives English.
            return Find(parts[0].ToLowerInvariant())?.Code ?? English;
        }

        // First loadable culture among the language's format cultures, switched to the Gregorian
        // calendar where one is available; en-US when none loads.
        public static CultureInfo FormatCulture(LanguageInfo lang) {
            // Names are tried in listed order, and the first one that loads wins; later names
            // serve only as fallbacks when an earlier one throws.
            foreach (var cultureName in lang.FormatCultures)
                try {
                    // GetCultureInfo returns a cached read-only instance, so it is cloned to get a
                    // writable copy whose calendar can be changed. An unknown name throws
                    // CultureNotFoundException and a null name throws an ArgumentException, and
                    // either moves the loop on to the next name.
                    var culture = (CultureInfo) CultureInfo.GetCultureInfo(cultureName).Clone();
                    // Cultures that already use a Gregorian calendar keep it as is, including its
                    // calendar type.
                    if (!(culture.DateTimeFormat.Calendar is GregorianCalendar)) {
                        // Takes the first Gregorian calendar the culture supports; if there is
                        // none, the culture keeps its own default calendar instead of failing.
                        var gregorian = culture.OptionalCalendars.OfType<GregorianCalendar>().FirstOrDefault();
                        // Taken from OptionalCalendars, so the assignment passes the check that
                        // the calendar is valid for this culture.
                        if (gregorian != null) culture.DateTimeFormat.Calendar = gregorian;
                    }
                    // Wrapped read-only so callers cannot change the returned formats; a fresh
                    // clone is built on every call and nothing is cached.
                    return CultureInfo.ReadOnly(culture);
                } catch (CultureNotFoundException) { } catch (ArgumentException) { }
            // Reached only when every listed name failed to load, including an entry with no
            // format cultures; returns the shared cached en-US instance, which already uses the
            // Gregorian calendar.
            return CultureInfo.GetCultureInfo("en-US");
        }
    }
}
