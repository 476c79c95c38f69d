/*
 * Reads the project glossary table from markdown into approved wordings per language, one Term per
 * English header column. ForStringsFolder finds the file above a strings folder and keeps a single
 * parsed copy until the path or write time changes. AppliesTo finds each Term's English term in
 * source strings, and UsedIn checks that a back-translation still holds the stems of one approved
 * wording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Services.Localization
{
    /// <summary>Project vocabulary from docs/i18n/GLOSSARY.md - a table that says language first and
    /// the English project terms across the header: | Lang | term | term | ... |.
    /// Projects that have no such table get no glossary.</summary>
    public sealed class Glossary
    {
        readonly Dictionary<string, List<Term>> _byLang =
            new Dictionary<string, List<Term>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Header cells that describe the table rather than name a term.</summary>
        static readonly string[] NotTerms = { "Lang", "address form" };

        /// <summary>Null for a code the glossary does not cover, so the prompt says nothing at all about it.</summary>
        public IReadOnlyList<Term> TermsFor(string code)
        {
            List<Term> t;
            // A listed language whose cells all came out empty holds an empty list, so it also
            // yields null here.
            return _byLang.TryGetValue(code, out t) && t.Count > 0 ? t : null;
        }

        public IEnumerable<string> Languages { get { return _byLang.Keys; } }

        public static Glossary Parse(string markdown)
        {
            var g = new Glossary();
            string[] header = null;
            // Null input gives an empty glossary. Lines are skipped until one that, once trimmed,
            // starts exactly with the Lang header cell.
            foreach (string raw in (markdown ?? "").Split('\n'))
            {
                string line = raw.Trim();
                if (header == null)
                {
                    if (line.StartsWith("| Lang |", StringComparison.Ordinal)) header = Cells(line);
                    continue;
                }
                // The first line after the header that does not start with a pipe, a blank line
                // included, ends the table, so any later table is ignored.
                if (!line.StartsWith("|", StringComparison.Ordinal)) break;
                string[] cells = Cells(line);
                if (cells.Length == 0 || cells[0].StartsWith("---", StringComparison.Ordinal) || cells[0] == "...") continue;
                string lang = cells[0];
                bool arabic = Services.Localization.Languages.Find(lang)?.Script == "Arab";
                var terms = new List<Term>();
                for (int i = 1; i < cells.Length && i < header.Length; i++)
                {
                    if (NotTerms.Contains(header[i], StringComparer.OrdinalIgnoreCase)) continue;
                    // Parenthetical notes are blanked before splitting on slash or semicolon, so
                    // "Ordner (m.) / Verzeichnis" gives Ordner and Verzeichnis; a cell left with
                    // nothing adds no term.
                    string note = Regex.Replace(cells[i], @"\([^)]*\)", " ");
                    var translations = note.Trim()
                        .Split(new char[] { '/', ';' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(x => x.Trim())
                        .Where(x => x.Length > 0)
                        .ToList();
                    if (translations.Count > 0)
                        terms.Add(new Term(header[i], translations, arabic));
                }
                // A later row for the same code, compared without case, replaces the earlier one.
                g._byLang[lang] = terms;
            }
            return g;
        }

        static string[] Cells(string line)
        {
            // "| Lang | file |" gives the cells Lang and file; an empty inner cell stays an empty
            // string, so each cell keeps its header position.
            return line.Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray();
        }

        /// <summary>docs/i18n/GLOSSARY.md above a strings folder, cached until the file changes.</summary>
        static string _cachePath;
        static DateTime _cacheTime;
        static Glossary _cache;
        static readonly object CacheGate = new object();

        public static Glossary ForStringsFolder(string stringsFolder)
        {
            try
            {
                // A null from RepoRootAbove or a missing glossary file gives null, and so does any
                // exception, such as a read failure.
                string repo = TranslationQa.RepoRootAbove(stringsFolder);
                if (repo == null) return null;
                string path = Path.Combine(repo, "docs", "i18n", "GLOSSARY.md");
                if (!File.Exists(path)) return null;
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                // One entry serves the whole process, keyed by path and UTC write time; asking for
                // a different folder's glossary reparses and replaces it.
                lock (CacheGate)
                {
                    if (_cache != null && _cachePath == path && _cacheTime == stamp) return _cache;
                    _cache = Parse(File.ReadAllText(path, Encoding.UTF8));
                    _cachePath = path;
                    _cacheTime = stamp;
                    return _cache;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>One cell of the table: the English project term from the header, the approved wording in
        /// the row. The English term is matched from the start of a word, with any ending allowed, so a plural
        /// in a sentence still counts as the term.</summary>
        public sealed class Term
        {
            public string English { get; }
            public IReadOnlyList<string> Translations { get; }
            readonly Regex _en;
            /// <summary>Stems of each translation's words, so another inflection of the same word still matches.</summary>
            readonly string[][] _stems;
            public Term(string english, IEnumerable<string> translations, bool arabicScript)
            {
                English = english;
                Translations = translations.ToList();
                // Words may be separated by spaces or hyphens and the match may end in further
                // letters, so "drop-down list" also matches "drop down lists". The lookbehind
                // rejects a match that starts inside a longer word.
                var words = english.Split(new char[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape);
                _en = new Regex(@"(?<!\p{L})" + string.Join(@"[\s-]+", words) + @"\p{L}*",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                // Words shorter than two characters are left out; a translation with no words left
                // can never satisfy UsedIn.
                _stems = Translations
                    .Select(t => t.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(w => w.Length >= 2).Select(w => Stem(w, arabicScript)).ToArray())
                    .ToArray();
            }

            public bool AppliesTo(string english)
            {
                return _en.IsMatch(english);
            }

            /// <summary>True when the reviewer's back-translation says the translation kept the
            /// project's chosen wording.</summary>
            public bool UsedIn(string text)
            {
                // Case-insensitive substring test: for "Datei öffnen" the stems Date and öffne
                // must both appear in the text, in any order.
                return _stems.Any(words => words.Length > 0 && words.All(s =>
                    text.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            /// <summary>Drop a leading Arabic article and cut longer words to about 70 per cent, so the
            /// column's dictionary form matches another inflection. Words of up to four letters stay whole.</summary>
            static string Stem(string w, bool arabic)
            {
                if (arabic && w.StartsWith("ال", StringComparison.Ordinal) && w.Length > 4) w = w.Substring(2);
                // Keeps the ceiling of 70 per cent of the letters, at least four: "translation"
                // (11) keeps eight, "translat", and a five-letter word keeps four.
                return w.Length <= 4 ? w : w.Substring(0, Math.Max(4, (int)Math.Ceiling(w.Length * 0.7)));
            }
        }
    }
}
