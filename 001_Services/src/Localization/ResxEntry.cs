/*
 * Builds lookup tables of translated strings from .resx XML: the English table from resources
 * embedded in the assembly, and other languages from files in a per-language folder. Both loaders
 * pass every document through Read and merge the entries into one ordinal dictionary, in sorted
 * name order, so a key in a later file overrides the same key in an earlier one. A document that
 * fails to load is reported through the optional log callback and skipped, and the other files
 * still count. Culture tables drop empty values, so a missing key there means untranslated.
 */
using System.Xml.Linq;

namespace Services.Localization
{
    /// <summary>Reading of .resx translation files. Deliberately the same
    /// format as .NET's own resources: you can edit a translation in
    /// Visual Studio.</summary>
    public sealed class ResxEntry
    {
        public string Key { get; }
        public string Value { get; }
        public string Comment { get; }
        public ResxEntry(string key, string value, string comment) { Key = key; Value = value; Comment = comment; }
    }

    /// <summary>The translated strings: the English table embedded in the
    /// application, or one folder per language.</summary>
    public sealed class StringTable
    {
        /// <summary>
        /// Only manifest resources whose names start with this exact, case-sensitive prefix are
        /// read as English tables.
        /// </summary>
        public const string EmbeddedPrefix = "DraleRel.Strings.";

        public string Code { get; }
        public int Count => _map.Count;

        /// <summary>
        /// Keys are compared ordinally, so lookups must match the .resx name exactly, including
        /// case.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _map;

        private StringTable(string code, System.Collections.Generic.Dictionary<string, string> map)
        { Code = code; _map = map; }

        public bool TryGet(string key, out string value) => _map.TryGetValue(key, out value);
        public System.Collections.Generic.IEnumerable<string> Keys => _map.Keys;

        /// <summary>The English table, always available.</summary>
        public static StringTable LoadEnglish(System.Action<string> log = null)
        {
            var map = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            var asm = typeof(StringTable).Assembly;
            // Sorting the names fixes the merge order, so a duplicate key always ends with the
            // value from the last resource name.
            var names = System.Linq.Enumerable.OrderBy(
                System.Linq.Enumerable.Where(asm.GetManifestResourceNames(), n => n.StartsWith(EmbeddedPrefix, System.StringComparison.Ordinal)),
                n => n, System.StringComparer.Ordinal);
            foreach (var name in names)
                try
                {
                    using (var s = asm.GetManifestResourceStream(name))
                        if (s != null)
                            foreach (var e in Read(System.Xml.Linq.XDocument.Load(s))) map[e.Key] = e.Value;
                }
                catch (System.Exception ex) { log?.Invoke("[Loc] can't read " + name + ": " + ex.Message); }
            // The code is "en" even when every resource failed to read; the table is then simply
            // empty.
            return new StringTable("en", map);
        }

        /// <summary>The folder lang\<code>.</summary>
        public static StringTable LoadCulture(string code, string langFolder = null, System.Action<string> log = null)
        {
            var map = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
            try
            {
                // With no folder given, DefaultLangFolder is used. For code "fr", files matching
                // "Strings.*.fr.resx" are read from lang\fr.
                var dir = System.IO.Path.Combine(langFolder ?? DefaultLangFolder, code);
                if (System.IO.Directory.Exists(dir))
                {
                    // Paths are sorted case-insensitively so the overriding order between files is
                    // stable.
                    foreach (var path in System.Linq.Enumerable.OrderBy(System.IO.Directory.GetFiles(dir, "Strings.*." + code + ".resx"), f => f, System.StringComparer.OrdinalIgnoreCase))
                        try
                        {
                            foreach (var e in Read(System.Xml.Linq.XDocument.Load(path)))
                                if (e.Value.Length > 0) map[e.Key] = e.Value; // empty = untranslated
                        }
                        catch (System.Exception ex) { log?.Invoke("[Loc] can't read " + path + ": " + ex.Message); }
                }
            }
            catch (System.Exception ex) { log?.Invoke("[Loc] lang folder: " + ex.Message); }
            // A missing folder or unreadable files still produce a table with the requested code,
            // holding whatever was read.
            return new StringTable(code, map);
        }

        public static string DefaultLangFolder
        {
            get
            {
                // Falls back to the AppDomain base directory when the assembly location gives no
                // directory or reading it throws.
                try { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(StringTable).Assembly.Location) ?? System.AppDomain.CurrentDomain.BaseDirectory, "lang"); }
                catch (System.Exception) { return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "lang"); }
            }
        }

        /// <summary>
        /// Holds no strings and has an empty code, so every TryGet on it misses.
        /// </summary>
        public static readonly StringTable Empty = new StringTable("", new System.Collections.Generic.Dictionary<string, string>());

        /// <summary>All entries of a .resx. Binary entries and metadata are
        /// ignored.</summary>
        public static System.Collections.Generic.IEnumerable<ResxEntry> Read(System.Xml.Linq.XDocument doc)
        {
            if (doc.Root == null) yield break;
            foreach (var node in doc.Root.Elements("data"))
            {
                var name = (string)node.Attribute("name");
                // Entries without a name attribute are skipped.
                if (string.IsNullOrEmpty(name)) continue;
                // Typed and mimetype entries are skipped, which leaves only plain string values.
                if (node.Attribute("type") != null || node.Attribute("mimetype") != null) continue;
                // A missing value element becomes "". LoadCulture then treats the entry as
                // untranslated, while LoadEnglish keeps the empty string.
                yield return new ResxEntry(name, (string)node.Element("value") ?? "",
                    (string)node.Element("comment"));
            }
        }

        /// <summary>
        /// The file is loaded when this is called, and the list is filled before returning, so the
        /// result can be enumerated more than once.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<ResxEntry> ReadFile(string path) => System.Linq.Enumerable.ToList(Read(System.Xml.Linq.XDocument.Load(path)));
    }
}
