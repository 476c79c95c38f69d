/*
 * Decides whether a path or cleanup category may be cleaned, mostly from the shape of the path
 * plus two small disk probes. Callers use IsDraleRelFolder and IsBrowserUserData to keep the
 * tool's own folders and browser profile roots out of reach, IsWebsiteData and IsLevelDbFile to
 * spot site storage and database logs, and the age helpers to hold back young files in the
 * categories of AgeRuleTypes. The LevelDB verdict is cached per directory until Reset clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Services.Definitions;

namespace Services.Utils
{
    public static class JunkSafety
    {
        /// <summary>
        /// Case-insensitive like Windows paths; an entry is never refreshed before Reset, so a
        /// folder keeps its first verdict even if its files change.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> _levelDbDirs = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static Func<string, bool> FileExists = File.Exists;

        public static Func<string, string, bool> AnyFile = (dir, pattern) =>
        {
            try
            {
                // EnumerateFiles is lazy, so MoveNext stops at the first match instead of listing
                // the folder; a missing folder, denied access or bad pattern gives false.
                using (IEnumerator<string> e = Directory.EnumerateFiles(dir, pattern).GetEnumerator())
                {
                    return e.MoveNext();
                }
            }
            catch (Exception)
            {
                return false;
            }
        };

        /// <summary>
        /// Built once on first use. Each entry ends in exactly one backslash, so the prefix test in
        /// IsDraleRelFolder matches the folder and its contents but not a sibling whose name only
        /// begins the same way.
        /// </summary>
        private static readonly Lazy<string[]> OwnFolders = new Lazy<string[]>(() =>
        {
            List<string> list = new List<string>();

            void AddFolder(string folder)
            {
                if (!string.IsNullOrWhiteSpace(folder))
                {
                    list.Add(folder.TrimEnd('\\') + "\\");
                }
            }

            try
            {
                AddFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel"));
            }
            catch (Exception)
            {
            }
            try
            {
                AddFolder(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel"));
            }
            catch (Exception)
            {
            }
            try
            {
                // The base folder counts only when it holds the tool's executable and its path
                // contains the tool's folder name.
                if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DraleRel.exe"))
                    && AppDomain.CurrentDomain.BaseDirectory.IndexOf("DraleRel", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    AddFolder(AppDomain.CurrentDomain.BaseDirectory);
                }
            }
            catch (Exception)
            {
            }
            return list.ToArray();
        });

        public static readonly string[] WebsiteDataFolders = new string[]
        {
            "Local Storage", "Session Storage", "IndexedDB", "Service Worker", "File System",
            "Application Cache", "blob_storage", "WebStorage", "Shared Storage"
        };

        /// <summary>
        /// Read at call time by MinAgeFor and TooNewForTemp, so changing it affects every age-ruled
        /// category at once.
        /// </summary>
        public static TimeSpan TempMinAge = TimeSpan.FromHours(24);

        public static readonly HashSet<ErrorTypes> AgeRuleTypes = new HashSet<ErrorTypes>
        {
            ErrorTypes.WindowsTemporaryFiles,
            ErrorTypes.WindowsLogFiles,
            ErrorTypes.WindowsMemoryDumpFiles,
            ErrorTypes.ThumbnailCache,
            ErrorTypes.CheckDiskFiles,
            ErrorTypes.IETemporaryFiles,
            ErrorTypes.FirefoxInternetCache,
            ErrorTypes.ChromeInternetCache,
            ErrorTypes.OperaInternetCache,
            ErrorTypes.EdgeInternetCache,
            ErrorTypes.BraveInternetCache,
            ErrorTypes.VivaldiInternetCache,
            ErrorTypes.ApplicationCache,
            ErrorTypes.EdgeServiceWorkerStorage,
            ErrorTypes.CustomFile,
            ErrorTypes.FileApplication,
            ErrorTypes.RecentFileApplication
        };

        public static bool IsBrowserUserData(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // True only for the profile root: "...\Chrome\User Data\" gives true, "...\User
            // Data\Default" gives false.
            return path.TrimEnd('\\').EndsWith("\\User Data", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDraleRelFolder(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                // The forced trailing backslash lets a path naming the folder itself match, not
                // only paths beneath it.
                string normalized = path.Replace('/', '\\').TrimEnd('\\') + "\\";
                // Matches the tool's local data folder under any user profile, not just the
                // current one.
                if (normalized.IndexOf("\\AppData\\Local\\DraleRel\\", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                foreach (string folder in OwnFolders.Value)
                {
                    if (normalized.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        public static bool IsLevelDbFile(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            if (!Path.GetExtension(fullPath).Equals(".log", StringComparison.OrdinalIgnoreCase)) return false;
            string dir = Path.GetDirectoryName(fullPath);
            if (string.IsNullOrEmpty(dir)) return false;
            // Needs a ".log" file whose folder also holds CURRENT and at least one MANIFEST-*
            // file; a lone "app.log" fails the probe.
            return _levelDbDirs.GetOrAdd(dir, d => FileExists(Path.Combine(d, "CURRENT")) && AnyFile(d, "MANIFEST-*"));
        }

        public static bool IsWebsiteData(string fullPath)
        {
            if (string.IsNullOrEmpty(fullPath)) return false;
            string[] parts = fullPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            // These substring tests use backslashes only; a "databases" segment counts just when
            // one of them is found.
            bool chromiumLike = fullPath.IndexOf("\\User Data\\", StringComparison.OrdinalIgnoreCase) >= 0
                || fullPath.IndexOf("\\Opera Software\\", StringComparison.OrdinalIgnoreCase) >= 0;
            for (int i = 0; i < parts.Length; i++)
            {
                foreach (string folder in WebsiteDataFolders)
                {
                    if (parts[i].Equals(folder, StringComparison.OrdinalIgnoreCase)) return true;
                }
                if (chromiumLike && parts[i].Equals("databases", StringComparison.OrdinalIgnoreCase)) return true;
                // "storage" counts only two levels below "Profiles", as in
                // "Profiles\abc.default\storage\...".
                if (i >= 2 && parts[i].Equals("storage", StringComparison.OrdinalIgnoreCase)
                    && parts[i - 2].Equals("Profiles", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static bool IsLogPattern(string pattern)
        {
            // Trims first: "*.log " is true, "*.log.1" and null are false.
            return !string.IsNullOrEmpty(pattern) && pattern.Trim().EndsWith(".log", StringComparison.OrdinalIgnoreCase);
        }

        public static void Reset()
        {
            _levelDbDirs.Clear();
        }

        public static bool AgeRuleApplies(ErrorTypes t)
        {
            return AgeRuleTypes.Contains(t);
        }

        public static bool AgeRuleApplies(int errorId)
        {
            // IsDefined stops an arbitrary number from being cast into the enum; an undefined id
            // gives false.
            return Enum.IsDefined(typeof(ErrorTypes), errorId) && AgeRuleApplies((ErrorTypes)errorId);
        }

        /// <summary>
        /// Null means no age rule applies, as distinct from a zero minimum age.
        /// </summary>
        public static TimeSpan? MinAgeFor(ErrorTypes t)
        {
            if (!AgeRuleApplies(t)) return null;
            return TempMinAge;
        }

        public static TimeSpan? MinAgeFor(int errorId)
        {
            if (!AgeRuleApplies(errorId)) return null;
            return TempMinAge;
        }

        public static bool TooNewForTemp(DateTime lastWriteUtc, DateTime nowUtc)
        {
            // With now 12:00 and 24 hours, the cutoff is 12:00 the day before; a file written at
            // 13:00 that day is too new, one at exactly 12:00 is not.
            return lastWriteUtc > nowUtc - TempMinAge;
        }

        /// <summary>
        /// The later stamp wins, so a file is new if either is recent. On failure the current time
        /// is returned, which TooNewForTemp always treats as too new, so the file is kept.
        /// </summary>
        public static DateTime NewestTime(FileInfo f)
        {
            try
            {
                DateTime written = f.LastWriteTimeUtc;
                DateTime created = f.CreationTimeUtc;
                return written > created ? written : created;
            }
            catch (Exception)
            {
                return DateTime.UtcNow;
            }
        }
    }
}
