/*
 * Scans each requested application's configured folders for junk files on a background task and
 * reports the results through the AppScanProgressUpdated event. ScanApplications visits the apps
 * in order. For each app, ScanJunkFiles expands every folder template with GetFolderPaths and
 * collects matching files through GetApplicationJunkFiles. The user folder bases and the ignore
 * list are fixed in the constructor and shared by every scan. Each loop waits on ScanPauseGate and
 * checks the token between units of work, so a pause or cancel takes effect at the next folder,
 * extension or key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.Win32;
using Services.Interfaces;
using Services.Interfaces.AppScanner;
using Services.Models;
using Services.Models.AppCleaner;
using Services.Reporsitories.Interfaces;
using Services.Utils;

namespace Services.AppScanner
{
    public class AppScannerService : IAppScannerService
    {
        string REGISTRY_KEY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        string REGISTRY_KEY_1 = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// Set once in the constructor. APP_DATA_PATH is the parent of the local application data
        /// folder, and the three user paths are its Local, LocalLow and Roaming children, used to
        /// expand folder templates.
        /// </summary>
        string APP_DATA_PATH = "";
        string USR_LOCAL_PATH = "";
        string USR_LOCAL_LOW_PATH = "";
        string USR_ROAMING_PATH = "";

        /// <summary>
        /// Loaded once at construction, so edits to the ignore file or settings made later are not
        /// seen by this instance.
        /// </summary>
        List<string> _ignoredList;
        IAppCleanerRepository _appCleanerRepository;
        public AppScannerService(IAppCleanerRepository appCleanerRepository)
        {
            _appCleanerRepository = appCleanerRepository;
            APP_DATA_PATH = Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)).FullName;
            USR_LOCAL_PATH = Path.Combine(APP_DATA_PATH, "Local");
            USR_LOCAL_LOW_PATH = Path.Combine(APP_DATA_PATH, "LocalLow");
            USR_ROAMING_PATH = Path.Combine(APP_DATA_PATH, "Roaming");
            _ignoredList = LoadIgnoredItems();
        }

        /// <summary>
        /// A null list from the repository becomes an empty one. RemoveAll edits the returned list
        /// in place, and the settings key is compared case-insensitively.
        /// </summary>
        public List<AppInfo> GetApplicationsToScan()
        {
            var apps = _appCleanerRepository.GetApps();
            if (apps == null)
                return new List<AppInfo>();
            // drop "IsWinDefenderEnabled" entries
            apps.RemoveAll(a => a != null && string.Equals(a.RegsitrySettingsKey, "IsWinDefenderEnabled", StringComparison.OrdinalIgnoreCase));
            return apps;
        }

        public event EventHandler<AppScanProgressEventArgs> AppScanProgressUpdated;
        /// <summary>
        /// Runs the whole scan on a thread-pool task, and cancellation surfaces as an
        /// OperationCanceledException in the returned task. An exception from one app stops the
        /// loop for every remaining app.
        /// </summary>
        public Task ScanApplications(List<AppInfo> appsToScan, System.Threading.CancellationToken scanCancellationToken)
        {
            return Task.Run(() =>
            {
                for (int i = 0; i < appsToScan.Count; i++)
                {
                    Services.Utils.ScanPauseGate.WaitWhilePaused();   // pause: finish current app, then wait
                    scanCancellationToken.ThrowIfCancellationRequested();
                    RaiseAppScanProgressUpdated(AppScanProgressEventTpye.ProgresMessage, 0, appsToScan[i].AppName, "Junk Files");
                    // The junk scan for this app runs synchronously while the argument is built,
                    // before the event is raised.
                    RaiseAppScanProgressUpdated(AppScanProgressEventTpye.JunkFileErrors, errors: ScanJunkFiles(appsToScan[i].AppName, appsToScan[i].ScanData.Folders, scanCancellationToken));
                    RaiseAppScanProgressUpdated(AppScanProgressEventTpye.ProgresMessage, 0, appsToScan[i].AppName, "Registry Issues");
                    RaiseAppScanProgressUpdated(AppScanProgressEventTpye.ProgresMessage, 0, appsToScan[i].AppName, "Database Issues");
                    // Progress is taken after the app counts as done: with four apps it reports
                    // 25, 50, 75 and 100.
                    RaiseAppScanProgressUpdated(AppScanProgressEventTpye.ScanProgress, progress: (float)(i + 1) / appsToScan.Count() * 100);
                }
            });
        }

        /// <summary>
        /// Each folder template can expand to many folders, and each folder is searched for every
        /// listed extension. Fixes are appended in template order with no de-duplication.
        /// </summary>
        private List<Interfaces.IFix> ScanJunkFiles(string appName, List<AppJunkFilesInfo> appJunkFilesInfos, System.Threading.CancellationToken scanCancellationToken)
        {
            List<Interfaces.IFix> junkFiles = new List<Interfaces.IFix>();

            foreach (var jinfo in appJunkFilesInfos)
            {
                foreach (var folderPath in GetFolderPaths(jinfo.FolderPath, scanCancellationToken))
                {
                    Services.Utils.ScanPauseGate.WaitWhilePaused();
                    scanCancellationToken.ThrowIfCancellationRequested();
                    junkFiles.AddRange(GetApplicationJunkFiles(appName, folderPath, jinfo.FileExtenssions, scanCancellationToken));
                }
            }
            return junkFiles;
        }

        /// <summary>
        /// A leading placeholder is swapped for its user path, and other paths are used as written.
        /// A '?' marks a regular expression tested against full subfolder paths, and a '*' marks a
        /// name pattern tested against subfolder names. Otherwise the path is kept only if it
        /// exists. Every result passes through ScanExclusions.Without.
        /// </summary>
        private string[] GetFolderPaths(string path, System.Threading.CancellationToken ct)
        {
            string absPath = "";
            List<string> paths = new List<string>();
            // %USR_LOCAL% is not a prefix of %USR_LOCAL_LOW% because the character after LOCAL
            // differs, so the order of these checks does not matter.
            if (path.StartsWith(@"%USR_LOCAL%"))
            {
                absPath = path.Replace(@"%USR_LOCAL%", USR_LOCAL_PATH);
            }
            else if (path.StartsWith(@"%USR_LOCAL_LOW%"))
            {
                absPath = path.Replace(@"%USR_LOCAL_LOW%", USR_LOCAL_LOW_PATH);
            }
            else if (path.StartsWith(@"%USR_ROAMING%"))
            {
                absPath = path.Replace(@"%USR_ROAMING%", USR_ROAMING_PATH);
            }
            else
            {
                absPath = path;
            }

            // The text before the first '?' is the folder to walk and the text after it is the
            // pattern, and any further '?' piece is dropped by the split. The walk gets a deadline
            // 60 seconds ahead, and the first folder it yields is skipped.
            if (absPath.Contains("?"))
            {
                var ab = absPath.Split('?');
                string dirPath = ab[0];
                string pattern = ab[1];
                if (Directory.Exists(dirPath))
                {
                    foreach (var dir in FileWalk.Folders(dirPath, ct, DateTime.UtcNow.AddSeconds(60), 12).Skip(1).Select(d => d.FullName))
                    {
                        try
                        {
                            // The match runs on the full path, so an anchored pattern must cover
                            // the whole directory prefix.
                            if (System.Text.RegularExpressions.Regex.IsMatch(dir, pattern))
                                paths.Add(dir);
                        }
                        catch (Exception)
                        {
                            // An invalid pattern throws on the first folder, so no folders from
                            // this template are kept.
                            break;
                        }
                    }
                }

            }
            else if (absPath.Contains("*"))
            {
                var ab = absPath.Split('*');
                string dirPath = ab[0];
                string pattern = ab[1];
                if (Directory.Exists(dirPath))
                {
                    // Take "X\*\Cache": dirPath is "X\" and pattern is "\Cache". Dropping the
                    // first character gives "Cache", which becomes the case-insensitive regex
                    // ^Cache$, tested against each returned subfolder's name. Only the text around
                    // the first '*' is used.
                    string rpattern = pattern.Length > 0 ? pattern.Substring(1, pattern.Length - 1) : "*";
                    // Escape turns '?' into \?, and the replace turns it back into a
                    // single-character wildcard. A '*' appears here only when the template ends
                    // with the wildcard, and then it matches any subfolder name; only the direct
                    // subfolders are taken then, since each is walked with its own subfolders.
                    var like = new System.Text.RegularExpressions.Regex(
                        "^" + System.Text.RegularExpressions.Regex.Escape(rpattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    paths.AddRange(FileWalk.Folders(dirPath, ct, DateTime.UtcNow.AddSeconds(60), pattern.Length > 0 ? 12 : 1).Skip(1)
                        .Where(d => like.IsMatch(d.Name)).Select(d => d.FullName));
                }
            }
            else
            {
                if (Directory.Exists(absPath))
                    paths.Add(absPath);
            }

            return ScanExclusions.Without(paths).ToArray();
        }

        /// <summary>
        /// Adds one FileFix per file found under directoryPath for each extension, recording its
        /// name, folder and byte length. Each extension gets its own walk with a 120-second
        /// deadline. A file is dropped if ScanExclusions rejects its path or its lower-cased path
        /// matches the ignore list. A file matched by two extensions is listed twice.
        /// </summary>
        private List<FileFix> GetApplicationJunkFiles(string appName, string directoryPath, List<string> extensions, System.Threading.CancellationToken scanCancellationToken)
        {
            List<FileFix> junkFiles = new List<FileFix>();

            foreach (var ext in extensions)
            {
                Services.Utils.ScanPauseGate.WaitWhilePaused();
                scanCancellationToken.ThrowIfCancellationRequested();
                var files = FileWalk.Files(directoryPath, ext, true, "App junk", scanCancellationToken,
                    DateTime.UtcNow.AddSeconds(120), 32);
                var ignoreMatcher = new IgnoreMatcher(_ignoredList);   // built once per walk, not per file
                foreach (var file in files)
                {
                    var filepath = file.FullName;
                    if (Services.Utils.ScanExclusions.IsExcluded(filepath))
                        continue;

                    string fpathLower = filepath.ToLower();
                    if (ignoreMatcher.Matches(fpathLower))
                        continue;

                    junkFiles.Add(new FileFix(Definitions.ErrorTypes.FileApplication, file.Name, file.DirectoryName, appName + ": junk file", "", 1, (ulong)file.Length));
                }
            }
            return junkFiles;
        }

        /// <summary>
        /// Resolves each recent-files entry to concrete key paths. Depending on IsInSubkey, it then
        /// lists every subkey or every value under each key as a registry fix.
        /// </summary>
        private List<IFix> ScanRecentFiles(string appName, List<AppRecentFilesInfo> appRecentFilesInfos, System.Threading.CancellationToken scanCancellationToken)
        {
            List<IFix> recentFiesFixes = new List<IFix>();

            foreach (var recentFilesInfo in appRecentFilesInfos)
            {
                Services.Utils.ScanPauseGate.WaitWhilePaused();
                scanCancellationToken.ThrowIfCancellationRequested();
                foreach (var registryKey in GetRecentFilesRegistryKey(recentFilesInfo, scanCancellationToken))
                {
                    Services.Utils.ScanPauseGate.WaitWhilePaused();
                    scanCancellationToken.ThrowIfCancellationRequested();
                    if (recentFilesInfo.IsInSubkey)
                    {
                        recentFiesFixes.AddRange(GetSubkeyRegisrtyFixes(registryKey, appName, recentFilesInfo, scanCancellationToken));
                    }
                    else
                    {
                        recentFiesFixes.AddRange(GetRegValueRegisrtyFixes(registryKey, appName, recentFilesInfo, scanCancellationToken));
                    }
                }
            }

            return recentFiesFixes;
        }

        /// <summary>
        /// Lists every value of one key as a RegistryFix. Any exception ends the work and returns
        /// what was collected so far. That includes a missing key, where OpenSubKey returns null,
        /// and a cancellation raised inside the try.
        /// </summary>
        private List<IFix> GetRegValueRegisrtyFixes(string registryKey, string appName, AppRecentFilesInfo recentFilesInfo, System.Threading.CancellationToken scanCancellationToken)
        {
            Services.Utils.ScanPauseGate.WaitWhilePaused();
            scanCancellationToken.ThrowIfCancellationRequested();
            List<IFix> recentFiesFixes = new List<IFix>();

            try
            {
                string rkey = registryKey;
                if (registryKey.StartsWith(@"HKEY_CURRENT_USER") || registryKey.StartsWith(@"HKEY_LOCAL_MACHINE"))
                {
                    // The hive name is stripped because the key is opened under
                    // recentFilesInfo.RegistryHive. For "HKEY_CURRENT_USER\Software\App", the
                    // first segment is 17 characters, so Substring(18, len - 18) gives
                    // "Software\App". The prefix does not choose the hive.
                    rkey = registryKey.Substring(registryKey.Split('\\')[0].Length + 1, registryKey.Length - registryKey.Split('\\')[0].Length - 1);
                }

                // RegistryView.Default follows the process bitness.
                using (RegistryKey baseKeyRk32 = RegistryKey.OpenBaseKey(recentFilesInfo.RegistryHive, RegistryView.Default).OpenSubKey(rkey))
                {
                    foreach (var regValueName in baseKeyRk32.GetValueNames())
                    {
                        Services.Utils.ScanPauseGate.WaitWhilePaused();
                        scanCancellationToken.ThrowIfCancellationRequested();
                        recentFiesFixes.Add(new RegistryFix(Definitions.ErrorTypes.RecentFileApplication,
                            baseKeyRk32.Name, regValueName, appName + " - Recent Files Registry Key", false, true));
                    }
                }
            }
            catch (Exception)
            {
               
            }

            return recentFiesFixes;
        }


        /// <summary>
        /// Emits one RegistryFix per direct subkey, using the subkey's full name. Deeper keys are
        /// not visited, and errors are swallowed as in the value variant.
        /// </summary>
        private List<IFix> GetSubkeyRegisrtyFixes(string registryKey, string appName, AppRecentFilesInfo recentFilesInfo, System.Threading.CancellationToken scanCancellationToken)
        {
            Services.Utils.ScanPauseGate.WaitWhilePaused();
            scanCancellationToken.ThrowIfCancellationRequested();
            List<IFix> recentFiesFixes = new List<IFix>();

            try
            {
                string rkey = registryKey;
                if (registryKey.StartsWith(@"HKEY_CURRENT_USER") || registryKey.StartsWith(@"HKEY_LOCAL_MACHINE"))
                {
                    rkey = registryKey.Substring(registryKey.Split('\\')[0].Length + 1, registryKey.Length - registryKey.Split('\\')[0].Length - 1);
                }

                using (RegistryKey baseKeyRk = RegistryKey.OpenBaseKey(recentFilesInfo.RegistryHive, RegistryView.Default).OpenSubKey(rkey))
                {
                    foreach (var subKeyName in baseKeyRk.GetSubKeyNames())
                    {
                        Services.Utils.ScanPauseGate.WaitWhilePaused();
                        scanCancellationToken.ThrowIfCancellationRequested();
                        using (var key = baseKeyRk.OpenSubKey(subKeyName))
                            recentFiesFixes.Add(new RegistryFix(Definitions.ErrorTypes.RecentFileApplication,
                                key.Name, appName + " - Recent Files Registry Key", true));
                    }
                }
            }
            catch (Exception)
            {

            }

            return recentFiesFixes;
        }

        /// <summary>
        /// A key without '*' is returned as written, without checking that it exists. With '*', the
        /// part before it is opened as the parent and every branch below is searched for keys whose
        /// full name ends with the part after it. A missing parent gives an empty list.
        /// </summary>
        private List<string> GetRecentFilesRegistryKey(AppRecentFilesInfo recentFilesInfo, System.Threading.CancellationToken scanCancellationToken)
        {
            Services.Utils.ScanPauseGate.WaitWhilePaused();
            scanCancellationToken.ThrowIfCancellationRequested();
            List<string> keys = new List<string>();
            try
            {
                if (recentFilesInfo.RegistryKey.Contains("*"))
                {
                    var rr = recentFilesInfo.RegistryKey.Split('*');
                    string parentKeyName = rr[0];
                    string expectedEnding = rr[1];

                    using (RegistryKey baseKeyRk = RegistryKey.OpenBaseKey(recentFilesInfo.RegistryHive, RegistryView.Default).OpenSubKey(parentKeyName))
                    {
                        foreach (var subKeyName in baseKeyRk.GetSubKeyNames())
                        {
                            Services.Utils.ScanPauseGate.WaitWhilePaused();
                            scanCancellationToken.ThrowIfCancellationRequested();
                            GetRecentFilesRegistrySubKeysRecursice(baseKeyRk, subKeyName, expectedEnding, keys, scanCancellationToken);
                        }
                    }
                }
                else
                {
                    keys.Add(recentFilesInfo.RegistryKey);
                }
            }
            catch (Exception)
            {
                
            }

            return keys;
        }

        /// <summary>
        /// Depth-first search: a key whose full name, hive prefix included, ends with
        /// expectedEnding is added and its children are skipped. The comparison is case-sensitive.
        /// An unreadable key prunes only its own branch.
        /// </summary>
        private void GetRecentFilesRegistrySubKeysRecursice(RegistryKey parentKey, string subkeyName, string expectedEnding, List<string> keys, System.Threading.CancellationToken scanCancellationToken)
        {
            try
            {
                using (RegistryKey childKey = parentKey.OpenSubKey(subkeyName))
                {
                    Services.Utils.ScanPauseGate.WaitWhilePaused();
                    scanCancellationToken.ThrowIfCancellationRequested();
                    if (childKey.Name.EndsWith(expectedEnding))
                    {
                        keys.Add(childKey.Name);
                        return;
                    }
                    else
                    {
                        foreach (string childkeyName in childKey.GetSubKeyNames())
                        {
                            Services.Utils.ScanPauseGate.WaitWhilePaused();
                            scanCancellationToken.ThrowIfCancellationRequested();
                            GetRecentFilesRegistrySubKeysRecursice(childKey, childkeyName, expectedEnding, keys, scanCancellationToken);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Raises the event synchronously on the scanning thread, so handlers run on that thread.
        /// Arguments that are not passed keep their defaults.
        /// </summary>
        private void RaiseAppScanProgressUpdated(AppScanProgressEventTpye type,
            float progress = 0,
            string appName = "",
            string area = "",
            List<Interfaces.IFix> errors = null)
        {
            if (AppScanProgressUpdated != null)
                AppScanProgressUpdated(this, new AppScanProgressEventArgs(type,progress, appName,area,errors));

        }

        /// <summary>
        /// Gathers display names from the Uninstall keys in both registry views, for the machine
        /// hive, its Wow6432Node branch and the current user. Views often return the same entries,
        /// and Distinct removes exact repeats.
        /// </summary>
        private List<string> GetAllInstalledApps()
        {
            List<string> installedApps = new List<string>();

            installedApps.AddRange(GetInstalledProgramsFromRegistry(REGISTRY_KEY, RegistryView.Registry32, RegistryHive.LocalMachine));
            installedApps.AddRange(GetInstalledProgramsFromRegistry(REGISTRY_KEY, RegistryView.Registry64, RegistryHive.LocalMachine));
            installedApps.AddRange(GetInstalledProgramsFromRegistry(REGISTRY_KEY_1, RegistryView.Registry32, RegistryHive.LocalMachine));
            installedApps.AddRange(GetInstalledProgramsFromRegistry(REGISTRY_KEY_1, RegistryView.Registry64, RegistryHive.LocalMachine));
            installedApps.AddRange(GetInstalledProgramsFromRegistry(REGISTRY_KEY, RegistryView.Registry32, RegistryHive.CurrentUser));
            installedApps.AddRange(GetInstalledProgramsFromRegistry(REGISTRY_KEY, RegistryView.Registry64, RegistryHive.CurrentUser));

            return installedApps.Distinct().ToList();
        }

        /// <summary>
        /// Returns the DisplayName of each subkey that has a non-empty one. There is no catch, so a
        /// missing Uninstall key throws to the caller.
        /// </summary>
        private List<string> GetInstalledProgramsFromRegistry(string regKey, RegistryView registryView, RegistryHive registryHive)
        {
            List<string> apps = new List<string>();
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(registryHive, registryView).OpenSubKey(regKey))
            {
                foreach (string subkey_name in baseKey.GetSubKeyNames())
                {
                    using (RegistryKey subkey = baseKey.OpenSubKey(subkey_name))
                    {
                        if (!string.IsNullOrEmpty((string)subkey.GetValue("DisplayName")))
                            apps.Add((string)subkey.GetValue("DisplayName"));
                    }
                }
            }
            return apps;
        }



        /// <summary>
        /// Taken from IgnoreMatcher.DefaultFile, so this class and the matcher read the same file.
        /// </summary>
        private static string _ignoredItemsFilename
        {
            get { return Services.Utils.IgnoreMatcher.DefaultFile; }
        }

        /// <summary>
        /// Registry settings are appended only when the file exists. Any read failure yields an
        /// empty list and drops the file's entries as well.
        /// </summary>
        private List<string> LoadIgnoredItems()
        {

            if (File.Exists(_ignoredItemsFilename))
            {
                try
                {
                    List<string> items = File.ReadAllLines(_ignoredItemsFilename).ToList();
                    items.AddRange(RegistryUtils.GetIgnoredFilesSettings(true));
                    return items;
                }
                catch (Exception)
                {
                    return new List<string>();
                }
            }
            else
            {
                return new List<string>();
            }
        }
    }
}
