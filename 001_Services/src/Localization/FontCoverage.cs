/*
 * Checks whether installed fonts have glyphs for every character of a text, given a
 * comma-separated family list. Each family is resolved once to a GlyphTypeface through a shared,
 * lock-guarded cache, which also records null for families that are absent or unusable. Missing
 * walks the text by code point, skips characters that need no glyph and collects those no resolved
 * face maps; Covers applies this to a language's sample text and its fallback fonts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Services.Localization
{
    /// <summary>
    /// Whether the installed fonts can actually draw a language's text.
    /// </summary>
    public static class FontCoverage
    {
        /// <summary>
        /// Entries are never removed, so a family's first result holds for the life of the process.
        /// </summary>
        static readonly Dictionary<string, GlyphTypeface> Cache = new Dictionary<string, GlyphTypeface>(System.StringComparer.OrdinalIgnoreCase);

        public static bool Covers(LanguageInfo lang)
        {
            // A language counts as covered when no code point of its endonym is missing; an empty
            // endonym gives an empty list and so counts as covered.
            return Missing(lang.FontSample, lang.Fonts).Count == 0;
        }

        /// <summary>
        /// Whether this family is an installed system font with a usable face.
        /// </summary>
        public static bool Installed(string family)
        {
            return Face(family) != null;
        }

        /// <summary>
        /// The code points of the text that no installed family in the
        /// comma-separated list maps. Families that are not installed are
        /// ignored.
        /// </summary>
        public static IReadOnlyList<int> Missing(string text, string fontList)
        {
            // If the list is empty or names no installed family, there are no faces, and every
            // character that needs a glyph is reported.
            var faces = fontList.Split(',').Select(f => f.Trim()).Where(f => f.Length > 0)
                .Select(Face).Where(f => f != null).ToList();
            var missing = new List<int>();
            if (string.IsNullOrEmpty(text)) { return missing; }
            for (var i = 0; i < text.Length; i++)
            {
                // A surrogate pair is read as one code point and the extra increment skips its low
                // half; for example, U+1F600 takes two chars but yields one entry.
                var cp = char.ConvertToUtf32(text, i);
                if (char.IsHighSurrogate(text[i])) { i++; }
                if (Skip(cp)) { continue; }
                if (faces.Any(f => f.CharacterToGlyphMap.ContainsKey(cp))) { continue; }
                // Each code point is reported once, in order of first appearance.
                if (!missing.Contains(cp)) { missing.Add(cp); }
            }
            return missing;
        }

        /// <summary>
        /// Control characters, spaces and separators need no glyph.
        /// </summary>
        static bool Skip(int cp)
        {
            // Values up to 32 cover the control characters and the ordinary space, and 160 is the
            // no-break space. Code points above 0xFFFF cannot be passed as a char for
            // classification, so they always count as needing a glyph.
            if (cp <= 32 || cp == 160) { return true; }
            if (cp > 0xFFFF) { return false; }
            var category = CharUnicodeInfo.GetUnicodeCategory((char)cp);
            return category == UnicodeCategory.Format || category == UnicodeCategory.Control ||
                   category == UnicodeCategory.SpaceSeparator || category == UnicodeCategory.LineSeparator ||
                   category == UnicodeCategory.ParagraphSeparator;
        }

        static GlyphTypeface Face(string family)
        {
            lock (Cache)
            {
                GlyphTypeface face;
                if (Cache.TryGetValue(family, out face)) { return face; }
                face = null;
                try
                {
                    var fontFamily = new FontFamily(family);
                    // Only a family whose name matches a system font family, ignoring case, gets a
                    // face; any other name stays null.
                    var installed = Fonts.SystemFontFamilies.Any(s => string.Equals(s.Source, family, StringComparison.OrdinalIgnoreCase));
                    if (installed && !new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal).TryGetGlyphTypeface(out face))
                    {
                        face = null;
                    }
                }
                catch (Exception) { face = null; }
                // Null results are cached as well, so a family that is not installed is not looked
                // up again.
                Cache[family] = face;
                return face;
            }
        }
    }
}
