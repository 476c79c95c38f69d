/*
 * Holds the safe-mode decisions in one place. ForcedOff picks which feature keys stay off
 * depending on whether the damaged data files have been rebuilt, and FilesRebuilt derives that
 * from an empty re-check. ScanOffText and ReportMessage produce the matching user-facing wording,
 * while the banner and button texts come from localisation.
 */
using System.Collections.Generic;
using System.Linq;
using Services.Localization;

namespace Services.Startup
{
    /// <summary>
    /// Decisions behind DraleRel's safe-mode start (which background features stay off, and what diagnostics say), kept in
    /// one place so every piece agrees and so they're easy to test.
    /// </summary>
    public static class SafeModeRules
    {
        /// <summary>
        /// These are looked up through Loc.T on every access, so they follow the current language.
        /// </summary>
        public static string BannerText { get { return Loc.T("Engine.SafeMode.Banner"); } }
        public static string SendReportButton { get { return Loc.T("Engine.SafeMode.SendReport"); } }
        public static string RestartButton { get { return Loc.T("Engine.SafeMode.Restart"); } }

        /// <summary>Things that must not start work while DraleRel is in safe mode.</summary>
        public static readonly string[] ScanFeatures = { "scan", "spywarescan", "quickcheck" };

        /// <summary>Features that only work in the background.</summary>
        public static readonly string[] BackgroundFeatures = { "deltaupdates", "usagelog", "extwatch", "reputation", "defender2nd", "newbadges", "reviewask", "prosummary" };

        /// <summary>Which features a safe-mode start keeps off. Until the data files are rebuilt that's the scan and background features; once they're good again, only the background ones.</summary>
        public static string[] ForcedOff(bool safeMode, bool filesRebuilt)
        {
            // Outside safe mode nothing is forced off.
            if (!safeMode) return new string[0];
            // Each call returns a new array. Before a rebuild, this is the three scan keys
            // followed by the eight background keys (11 in all); after it, only the eight
            // background keys.
            return filesRebuilt ? BackgroundFeatures.ToArray() : ScanFeatures.Concat(BackgroundFeatures).ToArray();
        }

        /// <summary>True when the re-check after the file rebuild found none of the damaged ones still broken.</summary>
        public static bool FilesRebuilt(ICollection<DataFileCheck.Finding> recheck) => recheck != null && recheck.Count == 0;

        /// <summary>A diagnostic's "didn't run because of safe mode" text (null when the scan can run, i.e. the files are good again).</summary>
        public static string ScanOffText(bool filesRebuilt)
        {
            // Returns null once files are rebuilt, matching ForcedOff no longer listing the scan
            // features.
            return filesRebuilt ? null : "Scanning is off in safe mode until DraleRel has rebuilt its damaged files. Click Restart normally at the top to try again.";
        }

        /// <summary>The wording of the safe-mode report.</summary>
        public static string ReportMessage(int crashedStarts, IEnumerable<string> stages, bool filesRebuilt)
        {
            // Null stages are treated as none, and null or empty stage names are dropped.
            var names = new List<string>(stages ?? Enumerable.Empty<string>()).Where(s => !string.IsNullOrEmpty(s)).ToList();
            // For example, 3 crashed starts, stages ["db", "", "ui"] and no rebuild give "...after
            // a problem. It didn't start properly 3 times in a row (stopped at: db, ui). Damaged
            // files rebuilt: no."
            return "DraleRel started in safe mode after a problem." +
                   (crashedStarts > 0 ? " It didn't start properly " + crashedStarts + " times in a row" : "") +
                   (names.Count > 0 ? " (stopped at: " + string.Join(", ", names) + ")" : "") + "." +
                   " Damaged files rebuilt: " + (filesRebuilt ? "yes" : "no") + ".";
        }
    }
}
