/*
 * Builds the display rows for one section from two sources: plain program names that have junk,
 * and clean entry names written as program, colon, label. Merge splits each clean name with Split
 * and keys every program through KeyOf. It then picks a display name for each group, sorts the
 * groups and their entries, and marks the first row of each group. The Entry objects are returned
 * with Program rewritten to their group's display name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Services.Utils {
    // One lists app section, its junk entries and clean entries grouped under their programs.
    // Clean entries come as "Program: label" names, the program part is matched loosely across
    // both lists, so a name like "Adobe Acrobat Reader" joins "Adobe Reader" instead of standing
    // alone, and what is left of a name shows as its label with the first letter up.
    public static class AppSection {
        public sealed class Entry {
            public string Program;
            public string Label;
            public bool IsJunk;
            public int Index;      // position in the list the entry came from
            public bool First;     // first of its program group, draws the program name
        }

        // the loose-matching key of a program name, lowercased, a leading vendor word taken off
        // and known aliases mapped onto one name
        public static string KeyOf(string program) {
            // Example: "Microsoft Office" and "office" both key as office. The two prefixes are
            // tried in turn, so a name that starts with both loses both.
            string k = (program ?? "").Trim().ToLowerInvariant();
            foreach (string p in new[] { "microsoft ", "oracle " }) {
                if (k.StartsWith(p, StringComparison.Ordinal))
                    k = k.Substring(p.Length);
            }
            string alias;
            // The alias lookup runs after the vendor word is removed, so alias keys have to be
            // written without it.
            if (Aliases.TryGetValue(k, out alias))
                k = alias;
            return k;
        }

        private static readonly Dictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                { "adobe acrobat reader", "adobe reader" },
            };

        public static void Split(string name, CultureInfo culture, out string program, out string label) {
            string s = name ?? "";
            int i = s.IndexOf(": ", StringComparison.Ordinal);
            // With no separator, or one at the very start, the whole name is both program and
            // label.
            if (i <= 0) {
                program = label = s;
                return;
            }
            program = s.Substring(0, i).Trim();
            string rest = s.Substring(i + 2).Trim();
            // Example: "Chrome: cache files" gives the program Chrome and the label "Cache files".
            // An empty rest keeps the full name as the label.
            label = rest.Length == 0 ? s
                : char.ToUpper(rest[0], culture ?? CultureInfo.CurrentCulture) + rest.Substring(1);
        }

        // Both lists into one list, junk before clean within a group, groups ordered by their
        // display name, loosely matched. A junk program name is the display name of its group,
        // otherwise the first clean programs name is. junkLabel is what every junk line reads as.
        public static List<Entry> Merge(IList<string> junkPrograms, IList<string> cleanNames,
            string junkLabel, CultureInfo culture = null) {
            var all = new List<Entry>();
            var display = new Dictionary<string, string>();
            for (int i = 0; i < (junkPrograms != null ? junkPrograms.Count : 0); i++) {
                string n = junkPrograms[i] ?? "";
                // A later junk name with the same key overwrites an earlier one, so the last junk
                // spelling names the group.
                display[KeyOf(n)] = n;
                all.Add(new Entry { Program = n, Label = junkLabel, IsJunk = true, Index = i });
            }
            for (int i = 0; i < (cleanNames != null ? cleanNames.Count : 0); i++) {
                string program, label;
                Split(cleanNames[i], culture, out program, out label);
                // A clean program names a group only when no junk name has claimed it, and only
                // the first such program does.
                if (!display.ContainsKey(KeyOf(program)))
                    display[KeyOf(program)] = program;
                all.Add(new Entry { Program = program, Label = label, IsJunk = false, Index = i });
            }
            StringComparer cmp = StringComparer.Create(culture ?? CultureInfo.CurrentCulture, true);
            // Groups are formed by key but ordered by display name, using the culture's
            // case-insensitive comparer. Within a group, junk rows come first and then rows by
            // label. The Select runs while the list is built, so the Entry objects are changed in
            // place.
            return all.GroupBy(e => KeyOf(e.Program)).OrderBy(g => display[g.Key], cmp)
                .SelectMany(g => g.OrderBy(e => e.IsJunk ? 0 : 1).ThenBy(e => e.Label, cmp)
                    .Select((e, n) => { e.Program = display[g.Key]; e.First = n == 0; return e; }))
                .ToList();
        }
    }
}
