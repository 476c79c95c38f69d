/*
 * Immutable description of one supported language, filled in entirely by its constructor. Fonts is
 * the comma-separated fallback family list that FontFallback and FontCoverage read, and the
 * endonym doubles as the sample text that FontCoverage checks.
 */
using System;

namespace Services.Localization
{
    /// <summary>
    /// One supported language: its code, names, script, direction, installer
    /// language, fonts, plural rule and formatting cultures.
    /// </summary>
    public sealed class LanguageInfo
    {
        public string Code { get; }
        public string EnglishName { get; }
        public string Endonym { get; }
        public string Script { get; }
        public bool Rtl { get; }
        public string Nsis { get; }
        public string Fonts { get; }
        public string Plural { get; }
        public string[] FormatCultures { get; }
        /// <summary>
        /// False unless the constructor is given true.
        /// </summary>
        public bool Pseudo { get; }

        public LanguageInfo(string code, string english, string endonym, string script, bool rtl, string nsis, string fonts, string plural, string formatCultures, bool pseudo = false)
        {
            Code = code;
            EnglishName = english;
            Endonym = endonym;
            Script = script;
            Rtl = rtl;
            Nsis = nsis;
            Fonts = fonts;
            Plural = plural;
            // Split on semicolons with empty entries dropped, so "en-US;;de-DE;" becomes two
            // cultures.
            FormatCultures = formatCultures.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            Pseudo = pseudo;
        }

        /// <summary> The text used to check that the fonts can draw this language. </summary>
        public string FontSample { get { return Endonym; } }

        public override string ToString()
        {
            // For example, code "de" with English name "German" gives "de (German)".
            return Code + " (" + EnglishName + ")";
        }
    }
}
