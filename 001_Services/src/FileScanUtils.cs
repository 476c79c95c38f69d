/*
 * Turns scan rules into FileFix findings for each kind of clutter. Each Check method first
 * confirms the rule is enabled and of its own category, then resolves the rule path through
 * CustomPathMappingTable. It counts matching files for each '|'-separated extension pattern with
 * GenericFileScanUtils, whose folderSize field holds the byte total of the count just made.
 * Machine-wide temp and generic rules are first measured through JunkViaService and fall back to
 * the local scan only when the service gives no answer. Shortcut checks gather .lnk files with
 * FileWalk, resolve each target through Shell32 under a time bound, and report shortcuts whose
 * target cannot be found. Every public method catches its own exceptions, logs them and returns
 * null or the list built so far rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using Services.Admin;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;
using Services.Utils;



namespace Services
{
    /// <summary>
    /// Holds no scan state between calls beyond the logger: every method builds its own path mapper
    /// and scanner, so counts and sizes never leak from one call into another. The one exception is
    /// the static recycle-bin path set in CheckForRecycleBinFiles.
    /// </summary>
    public class FileScanUtils
    {
        readonly ILog _logger;

        public FileScanUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Returns a single FileFix covering the whole temp folder. It returns null when the rule
        /// is disabled, of another category, has nothing to report, or throws. A finding needs both
        /// a positive count and a positive byte size, so a folder holding only zero-byte files
        /// yields null.
        /// </summary>
        public FileFix CheckForTemporaryFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if (rule.IsEnabled &&
                    rule.Category == ErrorTypes.WindowsTemporaryFiles)
                {
                    var customPath = new CustomPathMappingTable(_logger);
                    var fileScanUtils = new GenericFileScanUtils(_logger);
                    // The resolved path is used for the service check and for the finding built
                    // from the service result. The local scan below resolves rule.Path again
                    // through the same mapper.
                    var resolvedPath = customPath.getCustomPath(rule.Path);

                    // Machine-wide temp cleanup: when the rule belongs to the service, count the
                    // files there; otherwise fall through to the local scan.
                    bool viaService = false;
                    // If IsMachineRule throws, viaService stays false and the method goes straight
                    // to the local scan instead of failing the whole check.
                    try { viaService = JunkViaService.IsMachineRule(rule, resolvedPath, rule.Extensions); }
                    catch (Exception) { /* best-effort */ }

                    if (viaService)
                    {
                        // Measure yields a pair of file count and byte size, and null means the
                        // service could not answer. With (12, 4096) the result is a FileFix with
                        // count 12 and size 4096. With (3, 0) the method returns null at once and
                        // does not rescan locally.
                        var measured = JunkViaService.Measure(rule, resolvedPath, rule.Extensions);
                        if (measured != null)
                        {
                            return (measured.Item1 > 0 && measured.Item2 > 0)
                                ? new FileFix(ErrorTypes.WindowsTemporaryFiles, rule.Extensions, resolvedPath, "Temporary Files", "",
                                    measured.Item1, (ulong)measured.Item2, rule.AllowSubFoldersScan)
                                : null;
                        }
                        // Service reported an error / unavailable: fall back to the local scan.
                    }

                    // The return value is the number of matching files. The byte total is left in
                    // the scanner's folderSize, so folderSize has to be read right after this call
                    // and before any other scan on the same instance.
                    var count = fileScanUtils.DeleteAllFilesFromFolder(customPath.getCustomPath(rule.Path), rule.Extensions, rule.AllowSubFoldersScan, true, rule.DoLockedFilesCheck, cancellationToken, JunkSafety.TempMinAge);
                    ulong size = (ulong) fileScanUtils.folderSize;

                    // Both numbers must be positive. For example, 5 files totalling 0 bytes give
                    // null, not an empty finding.
                    if (count > 0 && size > 0)
                    {
                        _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path) + " Count=" + count + " Size=" + size);
                        return new FileFix(ErrorTypes.WindowsTemporaryFiles, rule.Extensions, customPath.getCustomPath(rule.Path), "Temporary Files", "", count, size, rule.AllowSubFoldersScan);
                    }
                    else
                    {
                        return null;
                    }

                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForTemporaryFiles] Error exception=" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns one FileFix for each extension pattern that matched files in the rule folder,
        /// plus one extra entry carrying the clipboard text when there is any. Subfolder scanning
        /// is passed as false here, so only the top level of the folder is searched. It returns
        /// null when the rule is disabled, of another category, or an exception escapes.
        /// </summary>
        public List<FileFix> CheckForClipboardFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if (rule.IsEnabled &&
                    rule.Category == ErrorTypes.ClipboardFiles)
                {
                    var customPath = new CustomPathMappingTable(_logger);
                    var fileScanUtils = new GenericFileScanUtils(_logger);
                    // Extensions holds patterns separated by '|', and empty pieces are skipped.
                    // For example, '*.tmp||*.dat|' splits into four pieces, of which only '*.tmp'
                    // and '*.dat' are scanned.
                    var rows = rule.Extensions.Split('|');
                    var fileFixList = new List<FileFix>();
                    foreach (var row in rows)
                    {
                        if (row.Length > 0)
                        {
                            var count = fileScanUtils.DeleteAllFilesFromFolder(customPath.getCustomPath(rule.Path), row, false, true, rule.DoLockedFilesCheck, cancellationToken, JunkSafety.MinAgeFor(rule.Category));
                            ulong size = (ulong)fileScanUtils.folderSize;

                            // Here a positive count alone makes a finding, unlike the other checks
                            // in this class, which also require a positive size.
                            if (count > 0)
                            {
                                _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path) + " Count=" + count + " Size=" + size);
                                fileFixList.Add(new FileFix(ErrorTypes.ClipboardFiles, "", customPath.getCustomPath(rule.Path), rule.Category.ToString(), "", count, size, rule.AllowSubFoldersScan));
                            }
                        }
                    }

                    // Read the text clipboard inside a time bound so a clipboard owner that never
                    // responds cannot hang the scan.
                    string text = Bounded.Run(
                        () => ClipboardHelper.GetText(),
                        ScanWatchdog.Limits.Item("clipboard"), cancellationToken, null, "clipboard") ?? "";

                    // Whatever Bounded.Run returns, null has already been turned into an empty
                    // string, so only real text becomes a finding.
                    if (text.Length > 0)
                    {
                        _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path) + " Count=" + 0 + " Size=" + text.Length);
                        // The clipboard text itself travels in the FileFix's second argument with
                        // a count of 1. Its size is the character count of the string, not a byte
                        // count. For example, "hello" is reported as 1 item of size 5.
                        fileFixList.Add(new FileFix(ErrorTypes.ClipboardFiles, text, "", rule.Category.ToString(), "", 1, (ulong)text.Length, rule.AllowSubFoldersScan));
                    }

                    return fileFixList;
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForClipboardFiles] Error exception=" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Shared worker for the memory-dump, check-disk, log, recent-document and thumbnail rules;
        /// it does not check IsEnabled or Category itself, because its callers do. It produces one
        /// FileFix per extension pattern that has both files and bytes, scanning subfolders as
        /// rule.AllowSubFoldersScan says. A missing or inaccessible folder is logged and gives an
        /// empty list. Null is returned only when an exception escapes.
        /// </summary>
        public List<FileFix> GenericCheckForFiles(FileScanRule rule, bool includeSubDirs, CancellationToken cancellationToken)
        {
            try
            {
                var customPath = new CustomPathMappingTable(_logger);
                var fileScanUtils = new GenericFileScanUtils(_logger);
                var rows = rule.Extensions.Split('|');
                var fileFixList = new List<FileFix>();
                // The current Windows account name is used below to ask whether that account may
                // read the folder before anything is counted.
                string identityName;
                using (var identity = WindowsIdentity.GetCurrent())
                    identityName = identity.Name;

                // Machine-wide rules are measured over the service, row by row; all rows or none,
                // otherwise fall back to the local scan.
                var resolvedPath = customPath.getCustomPath(rule.Path);
                bool viaService = false;
                try
                {
                    // Only the first non-empty pattern decides whether the rule is machine-wide.
                    // If every piece is empty, Any is false, the service is not tried, and the
                    // local loop finds nothing to scan.
                    viaService = rows.Any(e => e.Length > 0) && JunkViaService.IsMachineRule(rule, resolvedPath, rows.First(e => e.Length > 0));
                }
                catch (Exception) { /* best-effort */ }

                if (viaService)
                {
                    // The service pass is all-or-nothing: a single row that cannot be measured
                    // aborts the loop. In that case the rows already collected are discarded
                    // before the local scan, so no pattern is reported twice.
                    bool allMeasured = true;
                    foreach (var row in rows.Where(e => e.Length > 0))
                    {
                        var measured = JunkViaService.Measure(rule, resolvedPath, row);
                        if (measured == null)
                        {
                            allMeasured = false;
                            break;
                        }
                        // A row measured as zero files or zero bytes adds no entry but still
                        // counts as measured, so an all-empty result returns an empty list without
                        // a local scan.
                        if (measured.Item1 > 0 && measured.Item2 > 0)
                            fileFixList.Add(new FileFix(rule.Category, row, resolvedPath, rule.Category.ToString(), "",
                                measured.Item1, (ulong)measured.Item2, rule.AllowSubFoldersScan));
                    }
                    if (allMeasured)
                        return fileFixList;
                    fileFixList.Clear(); // partial / failed over the service -> local scan
                }

                if (Directory.Exists(customPath.getCustomPath(rule.Path)) == true)
                {
                    // An account without access produces only an error log and an empty list, so a
                    // protected folder never raises an exception here.
                    if (fileScanUtils.HasAccess(customPath.getCustomPath(rule.Path), identityName) == true)
                    {
                        foreach (var row in rows)
                        {
                            // folderSize is set to zero before each pattern, so the value read
                            // after the scan starts from zero for this row alone.
                            fileScanUtils.folderSize = 0;
                            if (row.Length > 0)
                            {
                                var count = fileScanUtils.DeleteAllFilesFromFolder(customPath.getCustomPath(rule.Path), row, rule.AllowSubFoldersScan, true, rule.DoLockedFilesCheck, cancellationToken, JunkSafety.MinAgeFor(rule.Category));
                                ulong size = (ulong)fileScanUtils.folderSize;

                                if (count > 0 && size > 0)
                                {
                                    _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path) + " Count=" + count + " Size=" + size);
                                    fileFixList.Add(new FileFix(rule.Category, row, customPath.getCustomPath(rule.Path), rule.Category.ToString(), "", count, size, rule.AllowSubFoldersScan));
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.Error("[GenericCheckForFiles] Access denied=" + customPath.getCustomPath(rule.Path));
                    }
                }
                else
                {
                    _logger.Error("[GenericCheckForFiles] Invalid path=" + customPath.getCustomPath(rule.Path));
                }
                // Reaching this line means either the local scan ran or the folder was missing or
                // denied. In every case the caller gets a list, possibly empty, never null.
                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericCheckForFiles] Error exception=" + ex.Message);
                var customPath = new CustomPathMappingTable(_logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path) ?? "");
            }
            return null;
        }

        /// <summary>
        /// Unlike the Check methods, this collects the FileFix entries that GetAllFilesFromFolder
        /// builds for each pattern and appends them in pattern order instead of producing counts.
        /// Here includeSubDirs does decide recursion. There is no folder-existence check, so a
        /// missing folder shows up as whatever the scanner does, and any exception gives null.
        /// </summary>
        public List<FileFix> GenericGetFiles(FileScanRule rule, bool includeSubDirs, CancellationToken cancellationToken)
        {
            try
            {
                var customPath = new CustomPathMappingTable(_logger);
                var fileScanUtils = new GenericFileScanUtils(_logger);
                var rows = rule.Extensions.Split('|');
                var fileFixList = new List<FileFix>();
                foreach (var row in rows)
                {
                    if (row.Length > 0)
                    {
                        fileFixList.AddRange(fileScanUtils.GetAllFilesFromFolder(rule, customPath.getCustomPath(rule.Path), row, includeSubDirs, rule.DoLockedFilesCheck, cancellationToken));
                        // Count in this trace is the running total of the whole list so far, not
                        // the number added by this pattern.
                        _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path) + " Count=" + fileFixList.Count);
                    }

                }
                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericGetFiles] Error exception=" + ex.Message);
                var customPath = new CustomPathMappingTable(_logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path));
            }
            return null;
        }

        /// <summary>
        /// Same collection as the overload above, but on an explicit folder passed through the
        /// mapping table. A missing folder is logged at trace level and returns an empty list
        /// rather than null.
        /// </summary>
        public List<FileFix> GenericGetFiles(FileScanRule rule, string path, bool includeSubDirs, CancellationToken cancellationToken)
        {
            try
            {
                var customPath = new CustomPathMappingTable(_logger);
                var fileScanUtils = new GenericFileScanUtils(_logger);
                var fileFixList = new List<FileFix>();
                if (Directory.Exists(customPath.getCustomPath(path)) == false)
                {
                    _logger.Trace("[GenericGetFiles] Path Not Found " + customPath.getCustomPath(path));
                    return fileFixList;
                }

                var rows = rule.Extensions.Split('|');

                foreach (var row in rows)
                {
                    if (row.Length > 0)
                    {
                        fileFixList.AddRange(fileScanUtils.GetAllFilesFromFolder(rule, customPath.getCustomPath(path), row, includeSubDirs, rule.DoLockedFilesCheck, cancellationToken));
                        _logger.Trace("[GenericGetFiles] Found " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(path) + " Count=" + fileFixList.Count);
                    }
                }
                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericGetFiles] Error exception=" + ex.Message);
                var customPath = new CustomPathMappingTable(_logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(path));
            }
            return null;
        }

        /// <summary>
        /// Counts an explicit folder the same way the rule-path worker does, but with no service
        /// measurement and no existence or access check. Any exception from the scanner therefore
        /// makes the method return null.
        /// </summary>
        public List<FileFix> GenericCheckForFiles(FileScanRule rule, string path, bool includeSubDirs, CancellationToken cancellationToken)
        {
            try
            {
                var customPath = new CustomPathMappingTable(_logger);
                var fileScanUtils = new GenericFileScanUtils(_logger);
                var rows = rule.Extensions.Split('|');
                var fileFixList = new List<FileFix>();
                foreach (var row in rows)
                {
                    if (row.Length > 0)
                    {
                        var count = fileScanUtils.DeleteAllFilesFromFolder(customPath.getCustomPath(path), row, rule.AllowSubFoldersScan, true, rule.DoLockedFilesCheck, cancellationToken, JunkSafety.MinAgeFor(rule.Category));
                        ulong size = (ulong)fileScanUtils.folderSize;

                        if (count > 0 && size > 0)
                        {
                            _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path) + " Count=" + count + " Size=" + size);
                            fileFixList.Add(new FileFix(rule.Category, row, customPath.getCustomPath(path), rule.Category.ToString(), "", count, size, rule.AllowSubFoldersScan));
                        }
                    }
                }
                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericCheckForFiles - 4] Error exception=" + ex.Message);
                var customPath = new CustomPathMappingTable(_logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path) ?? "");
            }
            return null;
        }

        /// <summary>
        /// Lists every immediate subfolder of path as a FileFix with zero count and size, putting
        /// the folder path in the second argument. Path is used exactly as given, without the
        /// mapping table, so a missing folder makes GetDirectories throw and the method returns
        /// null.
        /// </summary>
        public List<FileFix> GenericCheckForFolders(FileScanRule rule, string path, CancellationToken cancellationToken)
        {
            try
            {
                var customPath = new CustomPathMappingTable(_logger);
                var fileScanUtils = new GenericFileScanUtils(_logger);
                var folders = Directory.GetDirectories(path);
                var fileFixList = new List<FileFix>();
                foreach (var folder in folders)
                {
                    _logger.Trace("Found folder" + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path));
                    fileFixList.Add(new FileFix(rule.Category, folder, "", rule.Category.ToString(), "", 0, 0, rule.AllowSubFoldersScan));
                }
                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericCheckForFolders - 5] Error exception=" + ex.Message);
                var customPath = new CustomPathMappingTable(_logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + customPath.getCustomPath(rule.Path));
            }
            return null;
        }

        /// <summary>
        /// Category guard in front of GenericCheckForFiles. It returns null when the rule is
        /// disabled or of another category, and otherwise the worker's list, which is itself null
        /// only after an exception.
        /// </summary>
        public List<FileFix> CheckForWindowsMemoryDumpFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if (rule.IsEnabled &&
                    rule.Category == ErrorTypes.WindowsMemoryDumpFiles)
                {
                    return GenericCheckForFiles(rule, rule.AllowSubFoldersScan, cancellationToken);
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForWindowsMemoryDumpFiles] Error exception=" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same guard pattern as the memory-dump check, for CheckDiskFiles rules.
        /// </summary>
        public List<FileFix> CheckForCheckDiskFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if (rule.IsEnabled &&
                    rule.Category == ErrorTypes.CheckDiskFiles)
                {
                    return GenericCheckForFiles(rule, rule.AllowSubFoldersScan, cancellationToken);
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForCheckDiskFiles] Error exception=" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Same guard pattern as the memory-dump check, for WindowsLogFiles rules.
        /// </summary>
        public List<FileFix> CheckForWindowsLogFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if (rule.IsEnabled &&
                    rule.Category == ErrorTypes.WindowsLogFiles)
                {
                    return GenericCheckForFiles(rule, rule.AllowSubFoldersScan, cancellationToken);
                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForWindowsLogFiles] Error exception=" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Reports the whole recycle bin as a single FileFix with no path or pattern. It returns
        /// null when the bin is empty, the rule is disabled or of another category, or counting
        /// throws.
        /// </summary>
        public FileFix CheckForRecycleBinFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if (rule.IsEnabled &&
                    rule.Category == ErrorTypes.RecycleBinFiles)
                {
                    RecycleBinUtils r = new RecycleBinUtils();
                    // The static bin path is set to the $Recycle.Bin folder at the root of the
                    // system drive before counting, and it stays set for every later
                    // RecycleBinUtils user. For example, with a system directory of
                    // C:\Windows\system32 the path becomes C:\$Recycle.Bin.
                    RecycleBinUtils.CURRENT_USER_RECYCLEBIN_PATH = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "$Recycle.Bin");
                    uint count = (uint)r.NumberOfFilesInRecycleBin();
                    ulong size = (ulong)r.SizeOfRecycleBin();
                    if (count > 0 && size > 0)
                    {
                        _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions + " Path=" + rule.Path + " Count=" + count + " Size=" + size);
                        return new FileFix(ErrorTypes.RecycleBinFiles, "", "", "Recycle Bin Files", "", count, size, rule.AllowSubFoldersScan);
                    }
                    else
                    {
                        return null;
                    }

                }
                else
                    return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForRecycleBinFiles] Error exception=" + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// The reported category is passed in separately from the rule's category, so any of the
        /// three shortcut rule kinds is reported under the caller's choice of ErrorTypes. The
        /// method never returns null. After an exception or a cancellation it returns whatever
        /// invalid shortcuts were found before that point.
        /// </summary>
        public List<FileFix> CheckForInvalidShortcuts(FileScanRule rule, ErrorTypes category, CancellationToken cancellationToken)
        {
            List<FileFix> fileFixList = new List<FileFix>();
            try
            {
                if (rule.IsEnabled)
                {
                    if (rule.Category == ErrorTypes.InvalidShortcut ||
                        rule.Category == ErrorTypes.DesktopShortcuts ||
                        rule.Category == ErrorTypes.StartMenuShortcuts)
                    {
                        var customPath = new CustomPathMappingTable(_logger);
                        // The walk is given a deadline sixty seconds from now, so a huge or slow
                        // tree ends the listing instead of blocking the scan indefinitely.
                        var allFilesInDirectory = FileWalk.Files(customPath.getCustomPath(rule.Path), "*.lnk", rule.AllowSubFoldersScan, "Shortcuts", cancellationToken, DateTime.UtcNow.AddSeconds(60), 16);
                        // Grouping case-insensitively by folder lets each folder's ignore-list
                        // check run once and its shortcuts be handled in one call. A null
                        // DirectoryName is grouped under the empty string.
                        var directoriesToSearch = allFilesInDirectory.GroupBy(f => f.DirectoryName ?? "", StringComparer.OrdinalIgnoreCase);

                        foreach (var directory in directoriesToSearch)
                        {
                            // Cancellation is checked between folders here and between shortcuts
                            // inside the per-folder scan, so a cancelled run stops quickly and
                            // keeps its partial results.
                            if (cancellationToken.IsCancellationRequested) break;
                            ScanForInvalidShortcutFiles(directory.Key, directory.Select(f => f.FullName).ToList(), fileFixList, category, cancellationToken);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForInvalidShortcuts] Error exception=" + ex.Message);
            }
            return fileFixList;
        }

        /// <summary>
        /// Appends one FileFix to fileFixList for each shortcut whose target cannot be found, and
        /// returns how many it added. CheckForInvalidShortcuts ignores this number and reads the
        /// shared list instead. An exception stops the folder but keeps the entries already
        /// appended.
        /// </summary>
        private int ScanForInvalidShortcutFiles(string sPath, List<string> lnk_files, List<FileFix> fileFixList, ErrorTypes category, CancellationToken cancellationToken)
        {
            int count = 0;
            try
            {
                string[] ignoredFiles = RegistryUtils.GetIgnoredFilesSettings(true);
                // The ignore list is compared by exact match against the lowercased path, so its
                // entries only match when stored in lowercase. A folder on the list skips all of
                // its shortcuts.
                if (ignoredFiles.Contains(sPath.ToLower()))
                    return 0;

                RegistryFileUtils registryUtils = new RegistryFileUtils(_logger);
                // Each shortcut target is resolved under a time bound so a shortcut on an
                // unreachable drive cannot stall the scan.
                var shellLinkLimit = ScanWatchdog.Limits.Item("shellLink");
                foreach (string subFileName in lnk_files)
                {
                    if (ignoredFiles.Contains(subFileName.ToLower())) continue;
                    // The pause gate comes before the cancellation check, so a paused scan blocks
                    // here between shortcuts and sees any cancellation as soon as it resumes.
                    ScanPauseGate.WaitWhilePaused();
                    if (cancellationToken.IsCancellationRequested) break;

                    // When Bounded.Run reports false, the shortcut is skipped rather than reported
                    // as invalid. Unless the scan was cancelled, it is also recorded with the
                    // watchdog as not responding.
                    if (!Bounded.Run(() => GetShortcutTargetFile(subFileName), shellLinkLimit, cancellationToken, out var targetFile, "shell:" + subFileName))
                    {
                        if (!cancellationToken.IsCancellationRequested)
                            ScanWatchdog.Current?.Skipped(Path.GetFileNameWithoutExtension(subFileName), "didn't respond");
                        continue;
                    }
                    if (PathProbe.IsDeadRoot(targetFile)) continue; // known-dead root: no re-probe

                    // A target on an unreachable network root is skipped (the shortcut is kept).
                    var netRoot = PathProbe.NetworkRootOf(targetFile);
                    // Only when a network root is found and that root is unreachable is the
                    // shortcut skipped. Local targets and reachable shares go on to the existence
                    // check.
                    if (netRoot != null && !PathProbe.DirectoryExists(netRoot)) continue;

                    // A shortcut is reported only when FileExistsInPATH cannot locate its target.
                    // The entry names the .lnk file itself as the item, with count 1 and size 0.
                    if (registryUtils.FileExistsInPATH(targetFile, true) == false)
                    {
                        _logger.Trace("[ScanForInvalidShortcutFiles] File Not found : " + targetFile + " Referred by " + subFileName);
                        fileFixList.Add(new FileFix(category, subFileName, "", "This shortcut is invalid", "", 1, 0, false));
                        count++;
                    }
                }
                return count;
            }
            catch (Exception ex)
            {
                _logger.Error("[ScanForInvalidShortcutFiles] Path=" + sPath + " Exception=" + ex.Message);
            }
            return count;
        }

        /// <summary>
        /// Unlike the memory-dump wrapper, this returns an empty list rather than null when the
        /// rule is disabled or of another category. The worker's result, null after an exception,
        /// is passed through unchanged.
        /// </summary>
        public List<FileFix> CheckForUsedRecentDocuments(FileScanRule rule, CancellationToken cancellationToken)
        {
            List<FileFix> fileFixList = new List<FileFix>();
            try
            {
                if (rule.IsEnabled &&
                    rule.Category == ErrorTypes.RecentDocuments)
                {
                    return GenericCheckForFiles(rule, rule.AllowSubFoldersScan, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForUsedRecentDocuments] Path=" + rule.Path + " Exception=" + ex.Message);
            }
            return fileFixList;
        }

        /// <summary>
        /// Same shape as the recent-documents check: an empty list when skipped, and otherwise the
        /// worker's list as it stands.
        /// </summary>
        public List<FileFix> CheckForThumbnailCache(FileScanRule rule, CancellationToken cancellationToken)
        {
            List<FileFix> fileFixList = new List<FileFix>();
            try
            {
                if (rule.IsEnabled &&
                   rule.Category == ErrorTypes.ThumbnailCache)
                {
                    return GenericCheckForFiles(rule, rule.AllowSubFoldersScan, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForThumbnailCache] Path=" + rule.Path + " Exception=" + ex.Message);
            }
            return fileFixList;
        }

        /// <summary>
        /// Writes a shortcut file at lnkname that points at filenane, with empty description and
        /// hotkey, using a WSH shell COM object created from its class id. It returns true only
        /// when Save completes. Any exception yields false and is not logged.
        /// </summary>
        public bool CreateShortcutTargetFile(string lnkname, string filenane)
        {
            bool isCreated = false;
            try
            {
                Type wshShellType = Marshal.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                IWshRuntimeLibrary.WshShell shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(wshShellType);

                IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(lnkname);

                shortcut.Description = "";
                shortcut.Hotkey = "";
                shortcut.TargetPath = filenane;
                shortcut.Save();
                isCreated = true;
            }
            catch (Exception)
            {
                isCreated = false;
            }
            return isCreated;
        }

        /// <summary>
        /// Resolves a .lnk through the Shell.Application namespace: it opens the containing folder,
        /// parses the file by name and reads its link object's Path. For example, D:\Links\Tool.lnk
        /// is split into folder D:\Links and name Tool.lnk. It returns an empty string when
        /// ParseName finds nothing or any step throws, and only the throw is logged.
        /// </summary>
        public string GetShortcutTargetFile(string shortcutFilename)
        {
            try
            {               
                string folderPath = Path.GetDirectoryName(shortcutFilename);
                string filename = Path.GetFileName(shortcutFilename);
                Shell32.FolderItem folderItem = GetShell32Folder(folderPath).ParseName(filename);

                if (folderItem != null)
                {
                    // GetLink is cast to ShellLinkObject, so an item that is not a shell link
                    // throws here and ends in the empty-string return below.
                    return ((Shell32.ShellLinkObject)folderItem.GetLink).Path;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("[GetShortcutTargetFile] Filename=" + shortcutFilename + " Exception=" + ex.Message);

            }
            return string.Empty;
        }

        /// <summary>
        /// Creates a fresh Shell.Application instance on every call and invokes its NameSpace
        /// method late-bound with the folder path. If NameSpace yields null, the caller's ParseName
        /// call throws and is caught in GetShortcutTargetFile.
        /// </summary>
        private Shell32.Folder GetShell32Folder(string folderPath)
        {
            Type folderType = Type.GetTypeFromProgID("Shell.Application");
            object folderShell = Activator.CreateInstance(folderType);
            return (Shell32.Folder)folderType.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, folderShell, new object[] { folderPath });
        }


    }
}
