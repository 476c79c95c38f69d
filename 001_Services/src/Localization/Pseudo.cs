/*
 * Turns English text into a bracketed, accented and lengthened pseudo-locale string. Placeholders
 * in braces are copied untouched so later formatting still works. A separate check tells whether
 * text still carries the brackets.
 */
using System;
using System.Text;

namespace Services.Localization
{
    /// <summary>Transform an English string into a pseudo-locale one: accented
    /// characters, a visible length increase and brackets at both ends. After
    /// turning on pseudo-locale, any text still in English is obviously wrong
    /// and cut-off texts stand out: you can test the whole app without knowing
    /// a word of any language.</summary>
    public static class Pseudo
    {
        public const char Open = '[', Close = ']';
        const string From = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        const string To   = "àƀçðéƒĝĥîĵķļɱñöþǫŕšţûṽŵẋýžÀßÇÐÉƑĜĤÎĴĶĻṀÑÖÞǪŔŠŢÛṼŴẊÝŽ";

        public static string Transform(string english)
        {
            // Null or empty input is returned as it is, with no brackets added, so Looks will not
            // flag it.
            if (string.IsNullOrEmpty(english)) return english;
            var sb = new StringBuilder(english.Length * 2);
            sb.Append(Open);
            int letters = 0;
            for (int i = 0; i < english.Length; i++)
            {
                char c = english[i];
                if (c == '{')
                {
                    int close = english.IndexOf('}', i);
                    // An unmatched '{' falls through and is copied like any other character. A
                    // matched pair such as "{0}" is copied whole, and i jumps to its closing
                    // brace.
                    if (close > i) { sb.Append(english, i, close - i + 1); i = close; continue; }
                }
                // Each ASCII letter is replaced by the character at the same index in To, and only
                // those replacements are counted for the padding.
                int idx = From.IndexOf(c);
                if (idx >= 0) { sb.Append(To[idx]); letters++; }
                else sb.Append(c);
            }
            // ~ characters stretch the text to mimic a translated string
            int extra = Math.Max(2, (int)Math.Round(letters * 0.4));
            // The padding is 40% of the replaced letters, rounded, with a minimum of 2. For
            // "Save", 4 letters give round(1.6) = 2, so the result ends " ~~]". Ten letters give 4
            // tildes.
            sb.Append(' ').Append('~', extra).Append(Close);
            return sb.ToString();
        }

        /// <summary>Does a value still look like a pseudo-locale one?</summary>
        public static bool Looks(string text) => text.IndexOf(Open) >= 0 && text.IndexOf(Close) > text.IndexOf(Open);
    }
}
