/*
 * Turns feature flags into per-category detection switches. Each of the nine switchable threat
 * categories maps to a flag key, and a name or stored category is classified through
 * ThreatClassifier and checked against that category's flag. Both public checks call AnyOff first,
 * so classification only runs when at least one category is off.
 */
using System.Linq;
using Services.Utils;

namespace Services.Definitions
{
    /// <summary>
    /// "Definition categories": each threat category carries its own switch,
    /// which is simply a feature flag keyed "defcat_" plus the category's
    /// stored name. One category off means every detection of that category
    /// is switched off with it.
    /// </summary>
    public static class DefinitionCategories
    {
        /// <summary>
        /// These are the categories that have a switch. Unknown is absent because FlagKey gives it
        /// no key, and AnyOff scans exactly this list.
        /// </summary>
        public static readonly ThreatCategory[] Nine =
        {
            ThreatCategory.Spyware, ThreatCategory.Adware, ThreatCategory.Pup,
            ThreatCategory.Hijacker, ThreatCategory.Stealer,
            ThreatCategory.Monitoring, ThreatCategory.Trojan,
            ThreatCategory.Ransomware, ThreatCategory.Other
        };

        /// <summary>Flag key behind a category, null when it has no switch.</summary>
        public static string FlagKey(ThreatCategory c)
        {
            // Unknown yields null, so IsOff can never report it off; every other category yields
            // the prefix plus its stored name.
            return c == ThreatCategory.Unknown
                ? null : "defcat_" + ThreatClassifier.ToStored(c);
        }

        public static bool IsOff(ThreatCategory c)
        {
            var key = FlagKey(c);
            // A category is off only when it has a key and the flag for that key is not on.
            return key != null && !FeatureFlags.IsOn(key);
        }

        /// <summary>True when any category is switched off, a cheap gate
        /// so the common case (all on) costs no per-threat classification.</summary>
        public static bool AnyOff()
        {
            return Nine.Any(IsOff);
        }

        /// <summary>
        /// The single switch point for content-named detections. With a
        /// category at hand the name and category are classified together;
        /// without one the name alone is classified.
        /// </summary>
        public static bool IsSwitchedOff(string name, string category)
        {
            if (!AnyOff()) return false;
            var c = category != null ? ThreatClassifier.Classify(name, category)
                                     : ThreatClassifier.ClassifyName(name);
            return IsOff(c);
        }

        /// <summary>IsSwitchedOff by stored category name, no name at hand.</summary>
        public static bool IsSwitchedOffCategory(string category)
        {
            return AnyOff() && IsOff(ThreatClassifier.Parse(category));
        }
    }
}
