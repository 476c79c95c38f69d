/*
 * Builds the place lists for the quick check and the pro scan, and the count behind the upsell
 * message. The pro list starts with option names, which are either passed in or fetched once when
 * any are missing. Fixed labels are added after them, and duplicates are then removed. The count
 * compares pro labels to the quick array by exact string, so overlapping places cancel out only if
 * both use identical wording.
 */
using System.Collections.Generic;
using System.Linq;
using Services.Models.Antispyware;
using Services.Persistence;

namespace Services.QuickCheck
{
    public static class ScanLocations
    {
        /// <summary>The places the quick check covers.</summary>
        public static readonly string[] Quick =
        {
            "Running programs",
            "Startup: Run keys",
            "Startup: Startup folders",
            "Startup: Scheduled tasks",
            "Startup: Services",
            "Browsers: Extensions",
            "Browsers: Homepage, search and new tab",
            "Browsers: Policies",
            "Browsers: Notification spam"
        };

        /// <summary>The places the pro scan reads, without duplicates.</summary>
        public static List<string> Pro(IEnumerable<string> folderOptions = null, IEnumerable<string> drives = null)
        {
            var places = new List<string>();
            // Options are fetched only when at least one list is missing, and a supplied list is
            // kept over the fetched one.
            if (folderOptions == null || drives == null)
            {
                var options = PCUtils.GetSpywareOptionViewModels();
                folderOptions = folderOptions ?? options.Where(o => !o.IsDriveOption).Select(o => o.DisplayName).ToList();
                drives = drives ?? options.Where(o => o.IsDriveOption).Select(o => o.DisplayName).ToList();
            }

            // The prefixes keep a folder and a drive with the same display name as separate
            // entries after deduplication.
            places.AddRange(folderOptions.Select(f => $"Folder: {f}"));
            places.AddRange(drives.Select(d => $"Drive: {d}"));

            // No checkbox covers these, so they are listed on every scan.
            places.AddRange(new[] { "Folder: AppData\\Local", "Folder: ProgramData" });
            places.Add("Running programs");
            places.AddRange(PersistenceScanner.Categories.Select(c => $"Startup: {c}"));
            places.AddRange(new[] { "Network: Root certificates", "Network: Proxy", "Network: DNS", "Network: Hosts file" });
            places.AddRange(new[] { "Browsers: Extensions", "Browsers: Homepage, search and new tab", "Browsers: Policies", "Browsers: Notification spam" });
            // Distinct drops any label added twice, for example a folder option named
            // AppData\Local that repeats a fixed entry.
            return places.Distinct().ToList();
        }

        /// <summary>How many more places the pro scan reads than the quick one, for the upsell.</summary>
        public static int MorePlaces(List<string> pro = null) => ((pro ?? Pro()) as IEnumerable<string>).Except(Quick).Count();

        /// <summary>
        /// The number is inserted unchanged, so a caller passing MorePlaces() gets the exact
        /// difference.
        /// </summary>
        public static string UpsellLine(int n) => $"Pro checks {n} more places, including deep in Windows, scheduled tasks and services, and blocks new spyware before it gets in.";
    }
}
