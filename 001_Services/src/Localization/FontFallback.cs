/*
 * Builds one font family chain by splitting a primary list and a language's fallback list on
 * commas, trimming the names and keeping only the first occurrence of each family, ignoring case.
 * WindowsPart gives the chain of the language's own fonts alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Services.Localization
{
    /// <summary>
    /// Joins a primary family list and a language's fallback families into
    /// one comma-separated chain without duplicates.
    /// </summary>
    public static class FontFallback
    {
        public static string Chain(string primary, LanguageInfo lang)
        {
            // A null language contributes no fallbacks, so the result is just the cleaned primary
            // list.
            return Chain(primary, lang?.Fonts);
        }

        public static string Chain(string primary, string fallbacks)
        {
            var families = new List<string>();
            foreach (var part in (primary ?? "").Split(',').Concat((fallbacks ?? "").Split(',')))
            {
                var family = part.Trim();
                // Empty pieces are skipped, and the first spelling of a name wins. Example:
                // primary "A, B" and fallbacks "b, C" give "A, B, C".
                if (family.Length > 0 && !families.Contains(family, StringComparer.OrdinalIgnoreCase))
                {
                    families.Add(family);
                }
            }
            return string.Join(", ", families);
        }

        public static string WindowsPart(LanguageInfo lang)
        {
            return Chain("", lang);
        }
    }
}
