/*
 * One entry of the self-updating programs list: a key, a display name, the winget ids and the
 * installed-name and publisher patterns that identify the program, and the triggers that start
 * its own update. SelfUpdatingList.Entry builds and validates entries; Find matches them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Services.SoftwareUpdater
{
    /// <summary>
    /// A program that keeps itself up to date. The patterns carry SelfUpdatingList's match
    /// timeout; a match that times out counts as no match.
    /// </summary>
    public class SelfUpdatingProgram
    {
        /// <summary>Lower-case key, unique in the merged list.</summary>
        public string Key { get; set; }
        public string Name { get; set; }
        /// <summary>winget package ids; '*' is a wildcard.</summary>
        public List<string> WingetIds { get; set; } = new List<string>();
        /// <summary>Pattern for the installed DisplayName, or null for none.</summary>
        public Regex DisplayName { get; set; }
        /// <summary>Pattern the installed Publisher must match, or null for no constraint.</summary>
        public Regex Publisher { get; set; }
        /// <summary>Tried in order.</summary>
        public List<SelfUpdateTriggerSpec> Triggers { get; set; } = new List<SelfUpdateTriggerSpec>();

        /// <summary>Whether the winget id matches one of WingetIds. A blank id never matches.</summary>
        public bool MatchesWingetId(string wingetId)
        {
            if (string.IsNullOrWhiteSpace(wingetId)) return false;
            var id = wingetId.Trim();
            return WingetIds.Any(p => Safe(() => SelfUpdatingList.Wildcard(p).IsMatch(id)));
        }

        /// <summary>
        /// Whether an installed program's name matches DisplayName and, when Publisher is set, its
        /// publisher matches too. A missing name, or a missing publisher when one is required,
        /// never matches.
        /// </summary>
        public bool MatchesInstalled(string displayName, string publisher)
        {
            if (DisplayName == null || string.IsNullOrWhiteSpace(displayName)) return false;
            if (!Safe(() => DisplayName.IsMatch(displayName.Trim()))) return false;
            if (Publisher == null) return true;
            return !string.IsNullOrWhiteSpace(publisher) && Safe(() => Publisher.IsMatch(publisher.Trim()));
        }

        static bool Safe(Func<bool> match)
        {
            try { return match(); }
            catch (RegexMatchTimeoutException) { return false; }
        }
    }
}
