using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Services.Localization
{
    /// <summary>
    /// Offline quality checks of the translated resx strings against English: placeholders, format specifiers,
    /// do-not-translate terms, links, glossary terms, plural forms and script. No online step, no machine translation.
    /// Used by tools\i18n\qa.ps1 and the unit test; the back-translation review (TranslationReview.cs) is part of the report.
    /// </summary>
    public static class TranslationQa
    {
        /// <summary>Names that must appear unchanged in every translation.</summary>
        public static readonly string[] DoNotTranslate = new[]
        {
            "DraleRel", "FennoLin", "Pro", "Lock Mode", "Windows", "Microsoft",
            "Chrome", "Firefox", "Edge", "Opera", "Brave", "EICAR", "DoD 5220.22-M",
        };

        // {0} {0,-10} {1:N0}; doubled braces are literal text.
        private static readonly Regex Placeholder = new Regex(@"(?<!\{)\{(\d+)(?:[,:][^}]*)?\}(?!\})", RegexOptions.Compiled);
        // Links: they must stay unchanged and count for no script.
        private static readonly Regex Url = new Regex(@"(https?://|www\.)[^\s""'<>)]+|[a-z0-9.-]+\.(com|net|org)(/[^\s""'<>)]*)?", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // key.{category}; the plural suffixes of all languages (en: one/other, ru: one/few/many/other).
        private static readonly string[] PluralSuffixes = PluralRules.AllCategories.Select(c => "." + c).ToArray();

        // language script -> ISO 15924 scripts its letters may come from
        private static readonly Dictionary<string, string[]> ScriptsOf = new Dictionary<string, string[]>
        {
            { "Jpan", new[] { "Hira", "Kana", "Hani" } },
            { "Kore", new[] { "Hang", "Hani" } },
            { "Hans", new[] { "Hani" } },
            { "Hant", new[] { "Hani" } },
        };

        // ------------------------------------------------------------------ issues

        /// <returns>
        /// All issues found, per key in ordinal order, followed by the missing plural forms.
        /// If glossaryOk is given, the "glossary" check is skipped for those keys (their resx comment
        /// contains "glossary-ok").
        /// </returns>
        public static List<QaIssue> Check(LanguageInfo lang, IDictionary<string, string> english,
            IDictionary<string, string> translated, Glossary glossary = null, ICollection<string> glossaryOk = null)
        {
            var issues = new List<QaIssue>();
            var terms = glossary?.TermsFor(lang.Code);

            foreach (var pair in translated.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                var key = pair.Key;
                var text = pair.Value ?? "";

                var source = EnglishKeyFor(key, english);
                if (source == null)
                {
                    issues.Add(new QaIssue(lang.Code, key, "unknown-key", "not in English (renamed or removed?)"));
                    continue;
                }
                var en = english[source];

                if (text.Length == 0)
                {
                    issues.Add(new QaIssue(lang.Code, key, "empty", "empty value (English is used)"));
                    continue;
                }

                issues.AddRange(CheckEntry(lang, key, en, text));

                if (terms != null && (glossaryOk == null || !glossaryOk.Contains(key)) && !string.Equals(text, en, StringComparison.Ordinal))
                    foreach (var term in terms)
                        if (term.AppliesTo(en) && !term.UsedIn(text))
                            issues.Add(new QaIssue(lang.Code, key, "glossary",
                                $"\"{term.English}\" must be \"{string.Join("\" or \"", term.Translations)}\" " +
                                "(GLOSSARY.md §5; resx comment glossary-ok = reviewed exception)"));
            }

            if (PluralRules.CategoriesOf.TryGetValue(lang.Plural, out var categories))
                foreach (var count in translated.Keys.Where(IsPluralKey).Select(k => k.Substring(0, k.LastIndexOf('.'))).Distinct())
                    foreach (var category in categories)
                        if (!translated.ContainsKey(count + "." + category))
                            issues.Add(new QaIssue(lang.Code, count + "." + category, "plural", $"missing ({lang.Code} uses " + string.Join("/", categories) + ")"));
            return issues;
        }

        /// <summary>
        /// Checks of a single entry: placeholders, format specifiers, DNT terms, links, and either "same as English"
        /// (three or more letters besides placeholders, links and DNT terms) or the script check.
        /// </summary>
        public static List<QaIssue> CheckEntry(LanguageInfo lang, string key, string en, string text)
        {
            var issues = new List<QaIssue>();

            var enP = Placeholders(en);
            var tP = Placeholders(text);
            var plural = IsPluralKey(key);
            bool placeholdersOk = plural
                ? tP.Where(p => p != "{0}").All(enP.Contains) && enP.Where(p => p != "{0}").All(tP.Contains)
                : enP.SetEquals(tP);
            if (!placeholdersOk)
                issues.Add(new QaIssue(lang.Code, key, "placeholders", $"English has {Show(enP)}, translation has {Show(tP)}"));
            else
            {
                var enFormats  = FullPlaceholders(en);
                // a plural form may show the count ({0}, {0:N0}) that the English text leaves out
                var extraFormat = FullPlaceholders(text)
                    .Where(p => !enFormats.Contains(p) && (!plural || enP.Contains("{0}") || (p != "{0}" && !p.StartsWith("{0:", StringComparison.Ordinal))))
                    .ToList();
                if (extraFormat.Count > 0)
                    issues.Add(new QaIssue(lang.Code, key, "format", $"English has {string.Join(" ", enFormats.OrderBy(x => x, StringComparer.Ordinal))}, translation has {string.Join(" ", extraFormat)}"));
            }

            foreach (var term in DntIn(en))
                if (!ContainsWord(text, term))
                    issues.Add(new QaIssue(lang.Code, key, "dnt", $"\"{term}\" must stay exactly as is"));
            foreach (Match m in Url.Matches(en))
                if (text.IndexOf(m.Value, StringComparison.OrdinalIgnoreCase) < 0)
                    issues.Add(new QaIssue(lang.Code, key, "dnt", $"link {m.Value} must stay unchanged"));

            if (string.Equals(text, en, StringComparison.Ordinal) && Letters(Strip(en)) >= 3)
                issues.Add(new QaIssue(lang.Code, key, "untranslated", "same as English"));
            else
            {
                var script = ScriptCheck(lang, text);
                if (script != null)
                    issues.Add(new QaIssue(lang.Code, key, script.Item1, script.Item2));
            }

            return issues;
        }

        /// <summary>Whole-folder check: parses all files of one language, runs Check, and counts the translated/English keys.</summary>
        public static List<QaIssue> CheckFolder(string neutralFolder, LanguageInfo lang, out int translatedCount, out int englishCount)
        {
            // exactly one variant segment for the neutral file ("Strings.<key>.resx"); a translated
            // file ("Strings.<key>.<lang>.resx") must not count as English.
            var english = LoadFolder(neutralFolder, "Strings.*.resx",
                f => Path.GetFileName(f).Count(ch => ch == '.') == 2);
            englishCount = english.Count(k => !IsPluralKey(k.Key) || k.Key.EndsWith(".other", StringComparison.Ordinal));

            var issues = new List<QaIssue>();
            var langFolder = Path.Combine(neutralFolder, lang.Code);
            var translated = new Dictionary<string, string>(StringComparer.Ordinal);
            var glossaryOk = new HashSet<string>(StringComparer.Ordinal);
            if (Directory.Exists(langFolder))
                foreach (var file in Directory.GetFiles(langFolder, "Strings.*." + lang.Code + ".resx"))
                {
                    try
                    {
                        foreach (var e in StringTable.ReadFile(file))
                        {
                            translated[e.Key] = e.Value;
                            if (e.Comment != null && e.Comment.IndexOf("glossary-ok", StringComparison.OrdinalIgnoreCase) >= 0)
                                glossaryOk.Add(e.Key);
                        }
                    }
                    catch (Exception ex)
                    {
                        issues.Add(new QaIssue(lang.Code, Path.GetFileName(file), "file", "can't read: " + ex.Message));
                    }
                }
            translatedCount = translated.Count(k => k.Value.Length > 0 && (!IsPluralKey(k.Key) || k.Key.EndsWith(".other", StringComparison.Ordinal)));

            issues.AddRange(Check(lang, english, translated, Glossary.ForStringsFolder(neutralFolder), glossaryOk));
            return issues;
        }

        /// <summary>
        /// Root of the repo (the folder that holds docs/i18n) at or above the given folder, or
        /// null when none is found.
        /// </summary>
        public static string RepoRootAbove(string folder)
        {
            try
            {
                for (var dir = new DirectoryInfo(folder); dir != null; dir = dir.Parent)
                    if (Directory.Exists(Path.Combine(dir.FullName, "docs", "i18n")))
                        return dir.FullName;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>Every file matching the pattern (and the filter) in a folder merged into one dictionary; later files win.</summary>
        public static Dictionary<string, string> LoadFolder(string folder, string pattern, Func<string, bool> filter = null)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (!Directory.Exists(folder))
                return result;
            foreach (var file in Directory.GetFiles(folder, pattern).Where(f => filter == null || filter(f)))
                foreach (var e in StringTable.ReadFile(file))
                    result[e.Key] = e.Value;
            return result;
        }

        // ------------------------------------------------------------------ entry points

        /// <summary>
        /// Entry point of tools\i18n\qa.ps1 and the unit test: checks the given languages (comma-separated codes;
        /// empty = all), writes the Markdown report, and returns what the caller prints (one line per language
        /// that has something to show, then the error total).
        /// </summary>
        public static string[] Run(string neutralFolder, string codesCsv, string reportPath)
        {
            var codes = (codesCsv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim()).ToList();
            var langs = Languages.All.Where(l => codes.Count == 0 || codes.Contains(l.Code, StringComparer.OrdinalIgnoreCase)).ToList();
            WriteMarkdown(neutralFolder, langs, reportPath);

            var lines = new List<string>();
            int errors = 0;
            foreach (var lang in langs.Where(l => !l.Pseudo && l.Code != "en"))
            {
                var issues = CheckFolder(neutralFolder, lang, out var done, out var total);
                int err = issues.Count(i => i.IsError);
                errors += err;
                if (done > 0 || issues.Count > 0)
                    lines.Add(string.Format(CultureInfo.InvariantCulture, "{0,-8} translated {1}/{2}  errors {3}  warnings {4}",
                        lang.Code, done, total, err, issues.Count - err));
            }
            lines.Add("errors=" + errors);
            return lines.ToArray();
        }

        /// <summary>Builds the Markdown QA report for the given languages, writes it to path when that is not null, and returns it.</summary>
        public static string WriteMarkdown(string neutralFolder, IEnumerable<LanguageInfo> langs, string path)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# Translation QA report");
            sb.AppendLine();
            sb.AppendLine("Generated by `Services.Localization.TranslationQa` (tools\\i18n\\qa.ps1, or the unit test with I18N_QA_REPORT=1). Do not edit by hand.");
            sb.AppendLine("Errors must be fixed before release; warnings are for review. Kinds: see docs/i18n/WORKFLOW.md \"Checks\".");
            sb.AppendLine("Back-translation = the offline meaning-drift review (docs/i18n/review/<code>.tsv, WORKFLOW.md §11): rows reviewed / rows to review,");
            sb.AppendLine("and how many are flagged `drift` (meaning changed: fix the translation) or `minor` (nuance; optional).");
            sb.AppendLine();
            sb.AppendLine("| Code | Language | Translated | Errors | Warnings | Back-translation | Drift | Minor |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|");

            var all = new List<QaIssue>();
            var repoRoot = RepoRootAbove(neutralFolder);
            foreach (var lang in langs.Where(l => !l.Pseudo && l.Code != "en"))
            {
                var issues = CheckFolder(neutralFolder, lang, out var done, out var total);
                // review issues are added before the row so the Errors and Warnings columns match the Problems list
                var review = repoRoot == null ? null : TranslationReview.Summarize(neutralFolder, lang,
                    Path.Combine(repoRoot, "docs", "i18n", "review"));
                if (review != null)
                    issues.AddRange(review.Issues);
                all.AddRange(issues);
                sb.AppendLine($"| {lang.Code} | {lang.EnglishName} | {done} / {total} | " +
                              $"{issues.Count(i => i.IsError)} | {issues.Count(i => !i.IsError)} | " +
                              $"{(review == null || review.ToReview == 0 ? "-" : review.Reviewed + " / " + review.ToReview)} | " +
                              $"{(review?.Drift ?? 0)} | {(review?.Minor ?? 0)} |");
            }

            sb.AppendLine();
            sb.AppendLine("## Problems");
            sb.AppendLine();
            if (all.Count == 0)
                sb.AppendLine("None.");
            foreach (var group in all.GroupBy(i => i.Code))
            {
                sb.AppendLine($"### {group.Key}");
                sb.AppendLine();
                foreach (var i in group.OrderBy(i => i.IsError ? 0 : 1).ThenBy(i => i.Key, StringComparer.Ordinal).Take(500))
                    sb.AppendLine($"- {(i.IsError ? "**error** " : "")}`{i.Key}` {i.Kind}: {i.Detail.Replace("|", "\\|")}");
                if (group.Count() > 500)
                    sb.AppendLine($"- ... {group.Count() - 500} more");
                sb.AppendLine();
            }

            var md = sb.ToString();
            if (path != null)
                File.WriteAllText(path, md, new UTF8Encoding(false));
            return md;
        }

        // ------------------------------------------------------------------ detail

        public static bool IsPluralKey(string key) => PluralSuffixes.Any(s => key.EndsWith(s, StringComparison.Ordinal));

        /// <summary>The English key a translated key belongs to ("x.3.one" -> "x.3.other" fallback), null when there is none.</summary>
        public static string EnglishKeyFor(string key, IDictionary<string, string> english)
        {
            if (english.ContainsKey(key))
                return key;
            if (IsPluralKey(key))
            {
                var prefix = key.Substring(0, key.LastIndexOf('.'));
                if (english.ContainsKey(prefix + ".other"))
                    return prefix + ".other";
            }
            return null;
        }

        public static HashSet<string> Placeholders(string s)
            => new HashSet<string>(Placeholder.Matches(s).Cast<Match>().Select(m => "{" + m.Groups[1].Value + "}"));

        /// <summary>Full placeholder as written ("{0:N0}", "{1}"); used for the format-specifier check.</summary>
        public static HashSet<string> FullPlaceholders(string s)
            => new HashSet<string>(Placeholder.Matches(s).Cast<Match>().Select(m => m.Value.Replace(" ", "")), StringComparer.Ordinal);

        static string Show(HashSet<string> p) => p.Count == 0 ? "none" : string.Join(" ", p.OrderBy(x => x));

        /// <summary>Every DNT term occurring in the English (word boundaries; "Pro" must not match "Professional").</summary>
        public static IEnumerable<string> DntIn(string english) => DoNotTranslate.Where(t => ContainsWord(english, t));

        static bool OtherScript(char c) => char.IsLetter(c) && c > 0x24F; // Cyrillic/Greek/Hebrew/... next to Latin ("Opera" followed by Cyrillic is a word boundary)

        static bool ContainsWord(string text, string word)
        {
            for (var i = text.IndexOf(word, StringComparison.Ordinal); i >= 0; i = text.IndexOf(word, i + word.Length, StringComparison.Ordinal))
            {
                // A plural "s" right after the word still ends it ("Chromes").
                // A letter of another script next to the word counts as a boundary too.
                var before   = i == 0 || !char.IsLetterOrDigit(text[i - 1]) || OtherScript(text[i - 1]);
                var afterIdx = i + word.Length;
                var after    = afterIdx >= text.Length || !char.IsLetterOrDigit(text[afterIdx]) || OtherScript(text[afterIdx])
                    || (text[afterIdx] == 's' && (afterIdx + 1 >= text.Length || !char.IsLetterOrDigit(text[afterIdx + 1])));
                if (before && after)
                    return true;
            }
            return false;
        }

        static string Strip(string s)
        {
            s = Placeholder.Replace(s, " ");
            s = Url.Replace(s, " ");
            foreach (var t in DoNotTranslate)
                s = s.Replace(t, " ");
            return s;
        }

        static int Letters(string s) => s.Count(char.IsLetter);

        /// <summary>The ISO 15924 script of a codepoint, or null when it counts for neither side (digits, punctuation). "Zyyy" = common (symbols, emoji, ZWJ).</summary>
        public static string ScriptOf(int cp)
        {
            if (cp < 0x80) return cp >= 'a' && cp <= 'z' || cp >= 'A' && cp <= 'Z' ? "Latn" : null;
            if (cp <= 0x24F || cp >= 0x1E00 && cp <= 0x1EFF || cp >= 0x250 && cp <= 0x2AF) return char.IsLetter((char)cp) ? "Latn" : null; // ä ø ő ţ, ś ź č, ư ạ ề, ɛ ə
            if (cp >= 0x2B0 && cp <= 0x36F) return null; // modifier marks, combining marks
            if (cp >= 0x370 && cp <= 0x3FF) return "Grek";
            if (cp >= 0x400 && cp <= 0x52F) return "Cyrl";
            if (cp >= 0x530 && cp <= 0x58F) return "Armn";
            if (cp >= 0x590 && cp <= 0x5FF) return "Hebr";
            if (cp >= 0x600 && cp <= 0x6FF || cp >= 0x750 && cp <= 0x77F || cp >= 0xFB50 && cp <= 0xFDFF || cp >= 0xFE70 && cp <= 0xFEFF) return "Arab";
            if (cp == 0x964 || cp == 0x965) return null;                    // । ॥ (danda)
            if (cp >= 0x900 && cp <= 0x97F) return "Deva";
            if (cp >= 0x980 && cp <= 0x9FF) return "Beng";
            if (cp >= 0xA00 && cp <= 0xA7F) return "Guru";
            if (cp >= 0xA80 && cp <= 0xAFF) return "Gujr";
            if (cp >= 0xB00 && cp <= 0xB7F) return "Orya";
            if (cp >= 0xB80 && cp <= 0xBFF) return "Taml";
            if (cp >= 0xC00 && cp <= 0xC7F) return "Telu";
            if (cp >= 0xC80 && cp <= 0xCFF) return "Knda";
            if (cp >= 0xD00 && cp <= 0xD7F) return "Mlym";
            if (cp >= 0xD80 && cp <= 0xDFF) return "Sinh";
            if (cp >= 0xE00 && cp <= 0xE7F) return "Thai";
            if (cp >= 0xE80 && cp <= 0xEFF) return "Laoo";
            if (cp >= 0x1000 && cp <= 0x109F) return "Mymr";
            if (cp >= 0x10A0 && cp <= 0x10FF) return "Geor";
            if (cp >= 0x1100 && cp <= 0x11FF || cp >= 0x3130 && cp <= 0x318F || cp >= 0xAC00 && cp <= 0xD7AF) return "Hang";
            if (cp >= 0x1200 && cp <= 0x139F) return "Ethi";
            if (cp >= 0x1780 && cp <= 0x17FF) return "Khmr";
            if (cp >= 0x3040 && cp <= 0x309F) return "Hira";
            if (cp >= 0x30A0 && cp <= 0x30FF) return "Kana";
            if (cp >= 0x4E00 && cp <= 0x9FFF || cp >= 0x3400 && cp <= 0x4DBF || cp >= 0xF900 && cp <= 0xFAFF) return "Hani";
            return "Zyyy";
        }

        /// <summary>
        /// Wrong script of a translation: a Latin-script language must have no letters of another
        /// script (the "Opera Хочу" kind); any other language must have at least half of its letters
        /// in its own script (the "送信..." untranslated kind, including when English only got a
        /// link/DNT word around it). Emoji/digits/symbols/links/DNT words count for neither.
        /// <see cref="ScriptProblem"/>.
        /// </summary>
        public static Tuple<string, string> ScriptCheck(LanguageInfo lang, string text)
        {
            var problem = ScriptDetail(lang, text);
            return problem == null ? null : new Tuple<string, string>(problem.StartsWith("mostly ", StringComparison.Ordinal) ? "script" : "wrong-script", problem);
        }

        public static string ScriptProblem(LanguageInfo lang, string text) => ScriptCheck(lang, text)?.Item2;

        static string ScriptDetail(LanguageInfo lang, string text)
        {
            var expected = ScriptsOf.TryGetValue(lang.Script, out var s) ? s : new[] { lang.Script };
            var count = new Dictionary<string, int>();
            var stripped = Strip(text);
            for (int i = 0; i < stripped.Length; i++)
            {
                int cp = char.ConvertToUtf32(stripped, i);
                if (char.IsHighSurrogate(stripped[i]))
                    i++;

                var sc = ScriptOf(cp);
                if (sc != null && sc != "Zyyy")
                    count[sc] = count.TryGetValue(sc, out var n) ? n + 1 : 1;
            }

            var total = count.Values.Sum();
            if (total == 0)
                return null;
            var matched = count.Where(c => expected.Contains(c.Key)).Sum(c => c.Value);

            if (lang.Script == "Latn")
                return matched == total ? null : "non-Latin letters: " + string.Join(", ", count.Where(c => c.Key != "Latn").Select(c => $"{c.Key} {c.Value}"));

            // non-Latin languages may mix in some Latin (product names, units):
            // at least half of the letters must be in the language's own script
            if (total >= 4 && matched * 2 < total)
                return "mostly " + string.Join(", ", count.OrderByDescending(c => c.Value).Select(c => $"{c.Key} {c.Value}"))
                    + " letters, expected " + string.Join("/", expected);
            var strays = count.Where(c => !expected.Contains(c.Key) && c.Key != "Latn").ToList();
            return strays.Count == 0 ? null
                : "letters of another script: " + string.Join(", ", strays.Select(c => $"{c.Key} {c.Value}"));
        }
    }
}
