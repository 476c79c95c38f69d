/*
 * Answers whether a text contains any ignore entry, ignoring case. The constructor normalizes the
 * entries into a short list and a table keyed by their first three characters. Matches walks each
 * position of the text and compares only the entries whose prefix appears there. The static
 * members cache the default file's lines, and one matcher built from them, behind one lock until
 * Reset clears both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.Utils {
    // Decides whether an entry is on the ignore list, built once per batch instead of checking
    // each line with Contains one at a time. Matching is by substring, its entries bucketed by
    // their first three characters so only the few whose first three match get compared.
    public sealed class IgnoreMatcher {
        // the saved defaults, what every lists Defaults button and a listless batch reads
        public static string DefaultFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DefaultIgnored.txt");

        private static List<string> _default;
        private static IgnoreMatcher _defaultMatcher;
        private static readonly object _gate = new object();

        // the cached file lines, each caller gets its own copy to fill the dialog with
        public static List<string> DefaultEntries() {
            // One lock covers both caches, so Default and Reset never see one cache set without
            // the other. Default re-enters it through DefaultEntries, which works because C# locks
            // are reentrant.
            lock (_gate) {
                if (_default == null) {
                    try {
                        // A missing or unreadable file is cached as an empty list and is not read
                        // again until Reset.
                        _default = File.Exists(DefaultFile) ? File.ReadAllLines(DefaultFile).ToList() : new List<string>();
                    } catch (Exception) {
                        _default = new List<string>();
                    }
                }
                // Returning a copy keeps callers from changing the cached list that the default
                // matcher was built from.
                return new List<string>(_default);
            }
        }

        // the default list's matcher, cached too, a listless batch asks per entry or file
        public static IgnoreMatcher Default {
            get {
                lock (_gate) {
                    if (_defaultMatcher == null)
                        _defaultMatcher = new IgnoreMatcher(DefaultEntries());
                    return _defaultMatcher;
                }
            }
        }

        // once the saved defaults change, the next reads load them fresh
        public static void Reset() {
            lock (_gate) {
                _default = null;
                _defaultMatcher = null;
            }
        }

        /// <summary>
        /// Count is the number of distinct non-blank entries after trimming and lowercasing. When
        /// it is zero, Matches returns false at once.
        /// </summary>
        public int Count { get; }

        private readonly Dictionary<string, List<string>> _byPrefix =
            new Dictionary<string, List<string>>(StringComparer.Ordinal);
        private readonly List<string> _short = new List<string>();

        public IgnoreMatcher(IEnumerable<string> entries) {
            foreach (string e in (entries ?? Enumerable.Empty<string>())
                     .Select(x => (x ?? "").Trim().ToLowerInvariant()).Where(x => x.Length > 0).Distinct()) {
                Count++;
                // An entry under three characters has no full prefix to bucket by, so it is
                // checked against the whole text on every call.
                if (e.Length < 3) {
                    _short.Add(e);
                    continue;
                }
                string p = e.Substring(0, 3);
                List<string> list;
                if (!_byPrefix.TryGetValue(p, out list))
                    _byPrefix[p] = list = new List<string>();
                list.Add(e);
            }
        }

        public bool Matches(string text) {
            if (string.IsNullOrEmpty(text) || Count == 0)
                return false;
            string low = text.ToLowerInvariant(); // ordinal to ordinal, same as the old Contains
            foreach (string s in _short) {
                if (low.IndexOf(s, StringComparison.Ordinal) >= 0)
                    return true;
            }
            // Example: for the text c:\temp\x and the entry temp, position 3 yields the prefix
            // tem, which finds the bucket and compares four characters from there.
            for (int i = 0; i + 3 <= low.Length; i++) {
                List<string> list;
                if (_byPrefix.TryGetValue(low.Substring(i, 3), out list)) {
                    foreach (string e in list) {
                        // Together the two conditions mean the whole entry occurs at position i.
                        if (string.CompareOrdinal(low, i, e, 0, e.Length) == 0 && i + e.Length <= low.Length)
                            return true;
                    }
                }
            }
            return false;
        }
    }
}
