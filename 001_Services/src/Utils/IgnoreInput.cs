/*
 * Turns the text of an ignore box into list entries, and narrows a list of names by a search box.
 * Both methods accept null input and treat it as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Utils {
    // Whats typed into an ignore box becomes the list that goes onto it. Split takes the text
    // as one entry, or with several splits it on semicolons with blanks and repeats taken off.
    // Filter narrows the given names by the box, every word must be in, order and casing dont matter.
    public static class IgnoreInput {
        public static List<string> Split(string text, bool several) {
            string t = (text ?? "").Trim();
            if (t.Length == 0)
                return new List<string>();
            if (!several)
                return new List<string> { t };
            // Example: " a; b ;A;;" gives a and b. A repeat that differs only in case is dropped,
            // and its first spelling is kept.
            return t.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0)
                .Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
        }

        public static List<string> Filter(IEnumerable<string> names, string query) {
            // Words are split on spaces only. An empty or blank query has no words, so All is true
            // and every non-null name passes.
            string[] words = (query ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return (names ?? Enumerable.Empty<string>())
                .Where(n => n != null && words.All(w => n.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .ToList();
        }
    }
}
