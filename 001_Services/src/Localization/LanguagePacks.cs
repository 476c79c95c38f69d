/*
 * Takes the site's map of language packs, checks every entry of every pack against the English
 * string table and the translation checks, and writes the entries that pass as a resource file
 * plus a version file in one folder per language. Apply reads the English table once, then runs
 * ApplyOne for each language inside its own try, so a bad pack only marks its own Result. ApplyOne
 * resolves the language code, compares the pack's version with StoredVersion and stops unless it
 * is newer, filters entries through WhyNot, and hands the sorted survivors to Write. Write
 * replaces each file through Atomic and writes the version file last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Services.Localization
{
    /// <summary>
    /// Installs downloaded language packs into a local folder, one sub-folder per
    /// language:
    ///
    ///     &lt;folder&gt;/&lt;code&gt;/Strings.Pack.&lt;code&gt;.resx    the accepted entries
    ///     &lt;folder&gt;/&lt;code&gt;/pack.json                   this pack's version
    ///
    /// A pack is installed only when its version is newer than the stored one. Any
    /// other Strings.*.&lt;code&gt;.resx file in the language's folder is removed.
    ///
    /// Nothing is trusted. An entry is dropped, and reported, if it is not a string,
    /// is empty or too long, has a key the English strings do not define, or fails
    /// the translation checks.
    /// </summary>
    public static class LanguagePacks
    {
        /// <summary>The cap for one pack.</summary>
        public const int MaxEntriesPerPack = 20000;
        /// <summary>The longest text an entry may have.</summary>
        public const int MaxTextLength = 4000;
        /// <summary>The area name used in an installed pack's file name.</summary>
        public const string PackFileArea = "Pack";
        /// <summary>The version file inside a pack's folder.</summary>
        public const string VersionFile = "pack.json";

        /// <summary>The pack version already installed for a language, or 0.</summary>
        public static int StoredVersion(string folder, string code)
        {
            // Any failure counts as version 0, such as a missing file, bad JSON or a "version"
            // that cannot be cast to an int. The next pack with version 1 or more is then
            // installed over it.
            try
            {
                var file = Path.Combine(folder, code, VersionFile);
                if (!File.Exists(file)) return 0;
                return (int?)JObject.Parse(File.ReadAllText(file))["version"] ?? 0;
            }
            catch (Exception) { return 0; }
        }

        /// <summary>The language code, or null, for a culture name as the site has it.</summary>
        public static string CodeFor(string culture)
        {
            if (string.IsNullOrWhiteSpace(culture)) return null;
            // The culture is looked up as given first. Only if that fails is it mapped through
            // Languages.Resolve and looked up again. English and pseudo-languages give null, so no
            // pack is ever installed for them.
            var info = Languages.Find(Languages.Find(culture.Trim())?.Code ?? Languages.Resolve(culture));
            return info != null && !info.Pseudo && info.Code != "en" ? info.Code : null;
        }

        /// <summary>
        /// Install every pack in the site's "langpacks" object, each one on its
        /// own: a language that fails its checks is left out and its old pack is
        /// kept, without taking the others down. The result is one line per
        /// language, for the log, and the English to check against, which is
        /// passed in or read once rather than once per pack.
        /// </summary>
        public static List<Result> Apply(JToken langpacks, string folder, Action<string> log = null, IDictionary<string, string> english = null)
        {
            var results = new List<Result>();
            // A langpacks value that is not a JSON object, or an empty folder, gives an empty list
            // and touches no files.
            if (!(langpacks is JObject obj) || string.IsNullOrEmpty(folder)) return results;
            IDictionary<string, string> en;
            // Without the English table no entry can be checked, so the whole call stops here with
            // an empty list and only the reason goes to the log.
            try { en = english ?? Loc.EnglishTable(); }
            catch (Exception e) { if (log != null) log("[LangPacks] English strings: " + e.Message); return results; }
            foreach (var prop in obj.Properties())
            {
                // The Result is added before ApplyOne runs, so a language whose install throws
                // still appears, with status "ignored" and the exception's type and message as its
                // problem.
                var r = new Result { Code = prop.Name };
                results.Add(r);
                try { ApplyOne(prop.Name, prop.Value, folder, en, r); }
                catch (Exception e) { r.Status = "ignored"; r.Problems.Add(e.GetType().Name + ": " + e.Message); }
                // The log line carries at most the first five problems, while the Result keeps up
                // to fifty entry problems.
                if (log != null) log("[LangPacks] " + r + (r.Problems.Count > 0 ? ": " + string.Join("; ", r.Problems.Take(5)) : ""));
            }
            return results;
        }

        private static void ApplyOne(string culture, JToken value, string folder, IDictionary<string, string> en, Result r)
        {
            // The site's culture name is turned into the app's own code, which names the folder
            // and file. r.Code is replaced so the log shows that code.
            var code = CodeFor(culture);
            if (code == null) { r.Status = "ignored"; r.Problems.Add("not a DraleRel language"); return; }
            r.Code = code;
            var lang = Languages.Find(code);
            if (!(value is JObject pack)) { r.Status = "ignored"; r.Problems.Add("pack is not an object"); return; }
            var v = pack["version"];
            // A version given as a string or a float is refused, not converted, so "3" or 3.0 is
            // never installed.
            if (v == null || v.Type != JTokenType.Integer) { r.Status = "ignored"; r.Problems.Add("no integer version"); return; }
            r.Version = (int)v;
            // Equal or older versions stop here before any entry is read. For example, stored 4
            // and incoming 4 give "unchanged", while incoming 5 goes on.
            if (r.Version <= StoredVersion(folder, code)) { r.Status = "unchanged"; return; }
            // Ordinal sorting makes the written file list keys in the same order every time,
            // whatever order the JSON had.
            var accepted = new SortedDictionary<string, string>(StringComparer.Ordinal);
            if (pack["entries"] is JObject entries)
                foreach (var e in entries.Properties())
                {
                    // Once 20000 entries are accepted, every later entry is counted as dropped
                    // without being checked and without a reason being recorded.
                    if (accepted.Count >= MaxEntriesPerPack) { r.Dropped++; continue; }
                    var why = WhyNot(lang, e.Name, e.Value, en);
                    // Every rejection counts in Dropped, but only the first 50 reasons are kept.
                    if (why != null) { r.Dropped++; if (r.Problems.Count < 50) r.Problems.Add(e.Name + ": " + why); continue; }
                    accepted[e.Name] = (string)e.Value;
                }
            else if (pack["entries"] != null) { r.Status = "ignored"; r.Problems.Add("entries is not an object"); return; }
            r.Accepted = accepted.Count;
            // An exception from Write reaches Apply, which marks the language "ignored". Status
            // only becomes "written" when Write returns.
            Write(folder, code, r.Version, accepted);
            r.Status = "written";
        }

        /// <summary>Why one entry is not installed, or null if it is.</summary>
        public static string WhyNot(LanguageInfo lang, string key, JToken value, IDictionary<string, string> english)
        {
            // The checks run cheapest first: type, emptiness, length, the key lookup, and the
            // translation checks last.
            if (value == null || value.Type != JTokenType.String) return "not a string";
            var text = (string)value;
            if (string.IsNullOrEmpty(text)) return "empty";
            if (text.Length > MaxTextLength) return "longer than " + MaxTextLength + " characters";
            // The key found here is the English one whose text the translation is compared with
            // below.
            var source = TranslationQa.EnglishKeyFor(key, english);
            if (source == null) return "key not in English";
            // Only the first issue marked as an error decides, and issues that are not errors let
            // the entry through. The reason reads as the kind with its detail in brackets.
            var bad = TranslationQa.CheckEntry(lang, key, english[source], text).FirstOrDefault(i => i.IsError);
            return bad == null ? null : bad.Kind + " (" + bad.Detail + ")";
        }

        // ---- the files -----------------------------------------------------

        private static void Write(string folder, string code, int version, IDictionary<string, string> entries)
        {
            var dir = Path.Combine(folder, code);
            Directory.CreateDirectory(dir);
            var root = new XElement("root");
            foreach (var e in entries)
                root.Add(new XElement("data", new XAttribute("name", e.Key), new XAttribute(XNamespace.Xml + "space", "preserve"), new XElement("value", e.Value)));
            var file = Path.Combine(dir, "Strings." + PackFileArea + "." + code + ".resx");
            // A pack the site removed must not outlive it as stale strings.
            Atomic(file, new XDocument(new XDeclaration("1.0", "utf-8", null), root).Declaration + "\n" + root);
            // Other Strings.*.<code>.resx files are removed only after the new file is in place.
            // The path compare ignores case, as Windows paths do, and a file that cannot be
            // deleted is left rather than failing the install.
            foreach (var f in Directory.GetFiles(dir, "Strings.*." + code + ".resx"))
                if (!string.Equals(f, file, StringComparison.OrdinalIgnoreCase)) { try { File.Delete(f); } catch (IOException) { } }
            // The version file goes last, so a failure earlier leaves the old number and the same
            // pack is tried again. It also records the entry count and the UTC time in round-trip
            // format.
            Atomic(Path.Combine(dir, VersionFile), JsonConvert.SerializeObject(new { version, entries = entries.Count, written = DateTime.UtcNow.ToString("o") }));
        }

        private static void Atomic(string path, string content)
        {
            // The full content goes to a sibling .tmp file first, so the target is never seen
            // half-written. It is written as UTF-8 without a byte order mark, then swapped in by
            // File.Replace (no backup) or moved in when no target exists yet.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, content, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null, true); else File.Move(tmp, path);
        }

        /// <summary>
        /// One language's outcome. Status is "written", "unchanged" or "ignored". ToString gives
        /// the head of the log line, such as "de v5 written (120 ok, 3 dropped)".
        /// </summary>
        public sealed class Result
        {
            public string Code = "";
            public int Version;
            public string Status = "";
            public int Accepted;
            public int Dropped;
            public List<string> Problems = new List<string>();
            public override string ToString() => Code + " v" + Version + " " + Status + " (" + Accepted + " ok, " + Dropped + " dropped)";
        }
    }
}
