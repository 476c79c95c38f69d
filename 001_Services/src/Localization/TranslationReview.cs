/*
 * Keeps one tab-separated review table per language, listing every string whose translation
 * differs from English with a reviewer's back-translation and drift verdict. CurrentRows derives
 * those strings from the resx files. Export rewrites the table from them and keeps only reviews
 * whose English and translation are unchanged. Summarize compares the table with the current
 * strings to count reviewed, stale and drifted rows. Escape and Unescape keep every field on one
 * line, so each row is one line of the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Services.Localization
{
    /// <summary>translations/review/{code}.tsv - one row per string a language differs from English:
    /// an independent back-translation and a drift call.</summary>
    public static class TranslationReview
    {
        /// <summary>
        /// This is the header that Write puts out; Read and Write handle the row fields by fixed
        /// position in this same order.
        /// </summary>
        public static readonly string[] Columns = { "key", "english", "translation", "back_translation", "drift", "note" };

        /// <summary>
        /// The drift cell is lowercased when read, so a verdict in any case counts.
        /// </summary>
        public static readonly string[] DriftValues = { "ok", "minor", "drift" };

        public static string FileFor(string reviewFolder, string code)
        {
            return Path.Combine(reviewFolder, code + ".tsv");
        }

        /// <summary>Rows whose translation differs from English, English from this release's resx only.</summary>
        public static List<Row> CurrentRows(string stringsFolder, LanguageInfo lang)
        {
            // Only names with exactly two dots count as English, so "Strings.Main.resx" is read
            // and "Strings.Main.de.resx" is not.
            var en = TranslationQa.LoadFolder(stringsFolder, "Strings.*.resx",
                f => Path.GetFileName(f).Count(ch => ch == '.') == 2);
            var loc = TranslationQa.LoadFolder(Path.Combine(stringsFolder, lang.Code),
                "Strings.*." + lang.Code + ".resx", null);
            var rows = new List<Row>();
            // Ordinal key order keeps the rows in the same order on every export. Strings with no
            // English counterpart are left out, as are empty translations and translations equal
            // to English.
            foreach (var kv in loc.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                string eng = TranslationQa.EnglishKeyFor(kv.Key, en);
                if (eng == null || string.IsNullOrEmpty(kv.Value) || kv.Value == en[eng]) continue;
                rows.Add(new Row { Key = kv.Key, English = en[eng], Translation = kv.Value });
            }
            return rows;
        }

        /// <summary>Rebuild the row file from the current translations. A row keeps its review only when its
        /// English and translation are unchanged, so an edited string comes back blank - it must be
        /// reviewed again rather than carry a verdict on words that are gone. Returns the row count and
        /// how many rows still need review.</summary>
        public static Tuple<int, int> Export(string stringsFolder, LanguageInfo lang, string reviewFolder)
        {
            var fresh = CurrentRows(stringsFolder, lang);
            // A missing file reads as no rows, so a first export leaves every row blank.
            Dictionary<string, Row> old = Read(FileFor(reviewFolder, lang.Code))
                .ToDictionary(r => r.Key, StringComparer.Ordinal);
            foreach (var r in fresh)
            {
                Row prev;
                // A change on either side drops the old verdict; old rows that are no longer
                // current are not written.
                if (!old.TryGetValue(r.Key, out prev) || prev.English != r.English || prev.Translation != r.Translation)
                    continue;
                r.BackTranslation = prev.BackTranslation;
                r.Drift = prev.Drift;
                r.Note = prev.Note;
            }
            Directory.CreateDirectory(reviewFolder);
            Write(FileFor(reviewFolder, lang.Code), fresh);
            // Item1 is the row count, Item2 the number of rows that are not Reviewed.
            return Tuple.Create(fresh.Count, fresh.Count(r => !r.Reviewed));
        }

        /// <summary>Counts from the TSV, with every drifted row as an issue.
        /// A missing file means nothing reviewed yet, not a block.</summary>
        public static Summary Summarize(string stringsFolder, LanguageInfo lang, string reviewFolder)
        {
            var s = new Summary();
            var current = CurrentRows(stringsFolder, lang);
            s.ToReview = current.Count;
            if (current.Count == 0) return s;
            var byKey = Read(FileFor(reviewFolder, lang.Code)).ToDictionary(r => r.Key, StringComparer.Ordinal);
            foreach (var now in current)
            {
                Row r;
                // A current string absent from the table adds only to ToReview; one whose English
                // or translation changed since review counts as Stale, not Reviewed.
                if (!byKey.TryGetValue(now.Key, out r)) continue;
                if (r.English != now.English || r.Translation != now.Translation) { s.Stale++; continue; }
                if (!r.Reviewed) continue;
                s.Reviewed++;
                // Only a drift verdict becomes an issue, quoting the back-translation and any
                // note; minor is counted but raises none.
                if (r.Drift.Equals("drift", StringComparison.OrdinalIgnoreCase))
                {
                    s.Drift++;
                    s.Issues.Add(new QaIssue(lang.Code, now.Key, "drift",
                        "back-translation \"" + r.BackTranslation + "\"" + (r.Note.Length > 0 ? " - " + r.Note : "")));
                }
                else if (r.Drift.Equals("minor", StringComparison.OrdinalIgnoreCase)) s.Minor++;
            }
            return s;
        }

        public sealed class Row
        {
            public string Key = "", English = "", Translation = "", BackTranslation = "", Drift = "", Note = "";

            /// <summary>A back-translation and a known drift value mean the string is done.</summary>
            public bool Reviewed { get { return BackTranslation.Length > 0 && DriftValues.Contains(Drift, StringComparer.OrdinalIgnoreCase); } }
        }

        public sealed class Summary
        {
            public int ToReview, Reviewed, Drift, Minor, Stale;
            public List<QaIssue> Issues = new List<QaIssue>();
        }

        // --- TSV I/O ---

        public static List<Row> Read(string path)
        {
            var rows = new List<Row>();
            if (!File.Exists(path)) return rows;
            bool first = true;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                // Only a first line starting with the key column is taken as a header; any other
                // first line is read as data.
                if (first) { first = false; if (raw.StartsWith("key\t", StringComparison.Ordinal)) continue; }
                if (raw.Trim().Length == 0) continue;
                string[] f = raw.Split('\t').Select(Unescape).ToArray();
                string At(int i) { return i < f.Length ? f[i] : ""; }
                // Rows under three fields are dropped; missing trailing fields read as empty, so
                // an unreviewed row may stop after the translation.
                if (f.Length < 3) continue;
                rows.Add(new Row { Key = At(0), English = At(1), Translation = At(2),
                    BackTranslation = At(3), Drift = At(4).Trim().ToLowerInvariant(), Note = At(5) });
            }
            return rows;
        }

        public static void Write(string path, IEnumerable<Row> rows)
        {
            var sb = new StringBuilder();
            sb.Append(string.Join("\t", Columns)).Append('\n');
            foreach (var r in rows)
                sb.Append(string.Join("\t", new[] { r.Key, r.English, r.Translation, r.BackTranslation, r.Drift, r.Note }
                    .Select(Escape))).Append('\n');
            // temp + replace: a reader mid-write gets the old file or the new one, never half a table
            string tmp = path + ".tmp";
            // Written as UTF-8 without a byte order mark, with LF line endings.
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // File.Replace needs an existing destination, so a first write moves the temp file
            // into place instead.
            if (File.Exists(path)) File.Replace(tmp, path, null, true);
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Backslashes are doubled first so the escapes added after them stay single: a tab becomes
        /// \t and a newline \n. Carriage returns are removed, so a CRLF reads back as a bare
        /// newline.
        /// </summary>
        public static string Escape(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "").Replace("\n", "\\n"); }

        public static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash takes the next character: t and n give tab and newline, and any
                // other, such as a second backslash, stays as itself. A lone trailing backslash is
                // kept.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n);
                }
                else sb.Append(s[i]);
            }
            return sb.ToString();
        }

        // --- console (--i18n-review) ---

        public static string[] RunExport(string stringsFolder, string codesCsv, string reviewFolder)
        {
            // A null or empty list means every language; codes are matched ignoring case.
            var only = (codesCsv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(c => c.Trim()).ToList();
            var msgs = new List<string>();
            foreach (LanguageInfo lang in Languages.All)
            {
                if (lang.Pseudo || lang.Code == "en") continue;
                if (only.Count > 0 && !only.Contains(lang.Code, StringComparer.OrdinalIgnoreCase)) continue;
                // A named language is exported even with no rows, which gives a header-only table;
                // without a list, languages with nothing to review are skipped.
                if (only.Count == 0 && CurrentRows(stringsFolder, lang).Count == 0) continue;
                Tuple<int, int> r = Export(stringsFolder, lang, reviewFolder);
                msgs.Add(lang.Code + ": " + r.Item1 + " rows, " + r.Item2 + " to review -> " + FileFor(reviewFolder, lang.Code));
            }
            if (msgs.Count == 0) msgs.Add("no translations to review");
            return msgs.ToArray();
        }
    }
}
