/*
 * The user's list of cookie names to keep when tracking cookies are cleaned, saved to disk on
 * every change.
 */
using System.Collections.Generic;

namespace Services.Reporsitories.Interfaces
{
    public interface ICookieExclusionListService
    {
        /// <summary>Excluded cookie names; adding, removing or clearing saves the list.</summary>
        ICollection<string> ExcludedCookies { get; }

        /// <summary>Writes the list out, trimmed, lower-cased and without duplicates.</summary>
        void SaveChanges();
    }
}
