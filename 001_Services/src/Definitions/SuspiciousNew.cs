/*
 * Reads and writes the date a definition was first listed as suspicious. Packages ship it as text
 * in the "sus" field and the database keeps it in the SuspiciousSince column; Parse accepts the
 * usual ISO forms and gives the instant in UTC, ToStored gives the one canonical text the database
 * holds. Text that is not a plausible date parses to null, so a bad value never fails a package.
 */
using System;
using System.Globalization;

namespace Services.Definitions
{
    /// <summary>
    /// The date a detection became a "suspicious (new detection)": such a match is asked about
    /// rather than acted on.
    /// </summary>
    public static class SuspiciousNew
    {
        /// <summary>The stored form: UTC, to the second, for example 2024-05-01T12:00:00Z.</summary>
        private const string StoredFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        /// <summary>Dates before this are taken for a broken value, not a real listing.</summary>
        private static readonly DateTime Earliest = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The instant in UTC, or null for null, blank or unreadable text. A date without a time
        /// means midnight UTC, and a time without a zone is taken as UTC.
        /// </summary>
        public static DateTime? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime d;
            if (!DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out d))
                return null;
            d = DateTime.SpecifyKind(d, DateTimeKind.Utc);
            return d < Earliest ? (DateTime?)null : d;
        }

        /// <summary>The canonical stored text of a date; a local time is turned into UTC first.</summary>
        public static string ToStored(DateTime since)
        {
            var utc = since.Kind == DateTimeKind.Local ? since.ToUniversalTime() : since;
            return utc.ToString(StoredFormat, CultureInfo.InvariantCulture);
        }
    }
}
