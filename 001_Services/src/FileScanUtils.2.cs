/*
 * Turns FileScanRule entries into FileFix findings for a disk-cleanup scan. Most checks map the
 * rule's Path through CustomPathMappingTable, split its Extensions on '|', and for each part ask
 * GenericFileScanUtils either for a file count, followed by a read of its folderSize field, or for
 * a list of files. The CheckFor methods gate on IsEnabled and category, and several delegate to
 * the rule-path GenericCheckForFiles. Shortcut checks resolve each .lnk through the Shell COM
 * object and test its target with RegistryFileUtils. Helpers are built per call, and the only
 * instance state is the logger, but the recycle-bin check sets a static path on RecycleBinUtils.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using System.Drawing;

using System.Linq;
using System.Management;
using static System.String;

namespace Services
{
    using System.IO;
    using System.Security.Principal;
    using System.Threading;

    using Services.Definitions;
    using Services.Models;
    using Services.Properties;
    using Services.Utils;

    public class FileScanUtils
    {
        /// <summary>
        /// Logger handed to every CustomPathMappingTable, GenericFileScanUtils and
        /// RegistryFileUtils the methods create; it is the only instance field, so no scan result
        /// carries from one call to the next.
        /// </summary>
        private Interfaces.ILog _logger;

        /// <summary>
        /// The logger is stored as given. The methods log on success and inside their catch blocks,
        /// so a non-null logger is needed for the catch-and-return behaviour to hold.
        /// </summary>
        public FileScanUtils(Interfaces.ILog logger)
        {
            this._logger = logger;
        }

        /// <summary>
        /// Returns one summary FileFix for the rule's folder, or null when the rule is off, its
        /// category isn't WindowsTemporaryFiles, nothing was counted, or anything throws.
        /// </summary>
        public FileFix CheckForTemporaryFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
           
            try
            {
                if(rule.IsEnabled &&rule.Category == ErrorTypes.WindowsTemporaryFiles)  
                {
                    CustomPathMappingTable path = new CustomPathMappingTable(this._logger);

                    GenericFileScanUtils genSU = new GenericFileScanUtils(this._logger);
                    // Unlike the list-returning checks, the whole Extensions string goes in as one
                    // argument without splitting on '|', and subfolder scanning follows the rule.
                    // The count is the return value while the byte total is read afterwards from
                    // genSU.folderSize, so these two reads must stay in this order.
                    uint fileCount = genSU.DeleteAllFilesFromFolder(path.getCustomPath(rule.Path), rule.Extensions, rule.AllowSubFoldersScan, true, rule.DoLockedFilesCheck, cancellationToken);
                    UInt64 folderSize = (UInt64)(genSU.folderSize);

                    // Both must be non-zero: three zero-byte files give Count=3, Size=0 and no
                    // finding.
                    if (fileCount > 0 && folderSize > 0)
                    {
                        _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path.getCustomPath(rule.Path) + " Count=" + fileCount.ToString() + " Size=" + folderSize.ToString());
                        // The finding carries the mapped path, a fixed description and the rule's
                        // subfolder flag.
                        return new FileFix(ErrorTypes.WindowsTemporaryFiles, rule.Extensions, path.getCustomPath(rule.Path), "Temporary Files", "", fileCount, folderSize, rule.AllowSubFoldersScan);
                    }
                    return null;
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForTemporaryFiles] Error exception=" + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Returns the list, possibly empty, when the category matches. It returns null when the
        /// rule is off or of another category, and also when any step throws, in which case the
        /// entries already gathered are dropped.
        /// </summary>
        public List<FileFix> CheckForClipboardFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if(rule.IsEnabled &&  rule.Category == ErrorTypes.ClipboardFiles)
                {
                    CustomPathMappingTable path = new CustomPathMappingTable(this._logger);

                    GenericFileScanUtils genSU = new GenericFileScanUtils(this._logger);

                    // Splitting "a||b" gives "a", "", "b"; the empty part is skipped below, so
                    // only two scans run.
                    string[] extensions = rule.Extensions.Split(new[] { '|' });
                    List<FileFix> fileFixList = new List<FileFix>();

                    foreach (string extension in extensions)
                    {
                        if (extension.Length > 0)
                        {
                            // Subfolder scanning is forced off here, whatever the rule says.
                            // genSU.folderSize is not reset between extensions, so the size read
                            // next is whatever the scanner left in that field after this call.
                            uint fileCount = genSU.DeleteAllFilesFromFolder(path.getCustomPath(rule.Path), extension, false, true, rule.DoLockedFilesCheck, cancellationToken);
                            ulong folderSize = (UInt64)(genSU.folderSize);

                            // Only the count gates an entry here, so a zero size still produces
                            // one.
                            if (fileCount > 0)
                            {
                                _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path.getCustomPath(rule.Path) + " Count=" + fileCount.ToString() + " Size=" + folderSize.ToString());

                                fileFixList.Add(new FileFix(ErrorTypes.ClipboardFiles, "", path.getCustomPath(rule.Path), rule.Category.ToString(), "", fileCount, folderSize, rule.AllowSubFoldersScan));
                            }
                        }
                    }

                    // Clipboard text becomes an extra entry: the text itself goes in the second
                    // FileFix argument, the count is 1 and the size is the text length in
                    // characters, so "hello" gives size 5. A null from GetText throws on Length
                    // and sends the method to its catch.
                    string clipboardText = ClipboardHelper.GetText();

                    if (clipboardText.Length > 0)
                    {
                        _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path.getCustomPath(rule.Path) + " Count=" + 0.ToString() + " Size=" + clipboardText.Length.ToString());
                        fileFixList.Add(new FileFix(ErrorTypes.ClipboardFiles, clipboardText, "", rule.Category.ToString(), "", 1, (UInt64)(clipboardText.Length), rule.AllowSubFoldersScan));
                    }

                    return fileFixList;
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForClipboardFiles] Error exception=" + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Runs the per-extension count on the rule's mapped Path, with subfolder scanning taken
        /// from rule.AllowSubFoldersScan. It checks neither IsEnabled nor Category; the CheckFor
        /// wrappers do that. A missing folder or denied access is logged and gives an empty list,
        /// while an exception gives null.
        /// </summary>
        public List<FileFix> GenericCheckForFiles(FileScanRule rule, bool includeSubDirs, CancellationToken cancellationToken)
        {
            try
            {
                CustomPathMappingTable path = new CustomPathMappingTable(this._logger);

                GenericFileScanUtils genSU = new GenericFileScanUtils(this._logger);

                string[] extensions = rule.Extensions.Split(new[] { '|' });
                List<FileFix> fileFixList = new List<FileFix>();

                // Validate access permission
                WindowsIdentity winUserIdentity = WindowsIdentity.GetCurrent();
                // Only the account name is needed for the access test, so the identity is disposed
                // as soon as the name is read.
                string winUserName = winUserIdentity.Name;
                winUserIdentity.Dispose();

                if (Directory.Exists(path.getCustomPath(rule.Path)))
                {
                    // HasAccess receives the mapped folder and the current user's name; the scan
                    // runs only when both this test and the existence test pass.
                    if (genSU.HasAccess(path.getCustomPath(rule.Path), winUserName))
                    {
                        foreach (string extension in extensions )
                        {
                            // Reset before each extension so a size left from the previous
                            // extension isn't reported again if the scan leaves the field
                            // unchanged; each finding's size then covers one extension.
                            genSU.folderSize = 0;

                            if (extension.Length > 0)
                            {
                                uint fileCount = genSU.DeleteAllFilesFromFolder(path.getCustomPath(rule.Path), extension, rule.AllowSubFoldersScan, true, rule.DoLockedFilesCheck, cancellationToken);
                                ulong folderSize = (UInt64)(genSU.folderSize);

                                // Same gate as the temporary-file check: both count and size must
                                // be above zero.
                                if(fileCount > 0 && folderSize > 0)
                                {
                                    _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path.getCustomPath(rule.Path) + " Count=" + fileCount.ToString() + " Size=" + folderSize.ToString());

                                    // One finding per extension, each carrying that single
                                    // extension rather than the whole rule string.
                                    fileFixList.Add(new FileFix(rule.Category, extension, path.getCustomPath(rule.Path), rule.Category.ToString(), "", fileCount, folderSize, rule.AllowSubFoldersScan));
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.Error("[GenericCheckForFiles] Access denied=" + path.getCustomPath(rule.Path));
                    }
                }
                else
                {
                    _logger.Error("[GenericCheckForFiles] Invalid path=" + path.getCustomPath(rule.Path));
                }


                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericCheckForFiles] Error exception=" + ex.Message);

                // The catch builds a fresh path table because the one from the try block is out of
                // scope here; it serves only the extra trace line.
                CustomPathMappingTable path2 = new CustomPathMappingTable(this._logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path2.getCustomPath(rule.Path));

                return null;
            }
        }

        /// <summary>
        /// Lists files without counting: the GetAllFilesFromFolder results for each non-empty
        /// extension are appended in order, and subfolder depth follows the includeSubDirs
        /// argument. No existence check comes first, and any exception returns null.
        /// </summary>
        public List<FileFix> GenericGetFiles(FileScanRule rule, bool includeSubDirs, CancellationToken cancellationToken)
        {
            try
            {
                CustomPathMappingTable path = new CustomPathMappingTable(this._logger);

                GenericFileScanUtils genSU = new GenericFileScanUtils(this._logger);

                string[] extensions = rule.Extensions.Split(new[] { '|' });
                List<FileFix> fileFixList = new List<FileFix>();

                foreach (string extension in extensions)
                {
                    if (extension.Length > 0)
                    {
                        fileFixList.AddRange(genSU.GetAllFilesFromFolder(rule, path.getCustomPath(rule.Path), extension, includeSubDirs, rule.DoLockedFilesCheck, cancellationToken));
                        // The logged Count is the running total of the list, not the number just
                        // added: with 2 .log files and then 3 .tmp files it logs 2, then 5.
                        _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path.getCustomPath(rule.Path) + " Count=" + fileFixList.Count.ToString());
                    }
                }

                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericGetFiles] Error exception=" + ex.Message);

                CustomPathMappingTable path2 = new CustomPathMappingTable(this._logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path2.getCustomPath(rule.Path));

                return null;
            }
        }

        /// <summary>
        /// Same as the other GenericGetFiles, but on an explicit path mapped through the table, and
        /// it first checks that the directory exists. A missing folder is logged at Trace level and
        /// gives an empty list, not null.
        /// </summary>
        public List<FileFix> GenericGetFiles(FileScanRule rule, string path, bool includeSubDirs , CancellationToken cancellationToken)
        {
            try
            {
                CustomPathMappingTable path2 = new CustomPathMappingTable(this._logger);

                GenericFileScanUtils genSU = new GenericFileScanUtils(this._logger);

                List<FileFix> fileFixList = new List<FileFix>();

                if (Directory.Exists(path2.getCustomPath(path)))
                {
                    string[] extensions = rule.Extensions.Split(new[] { '|' });


                    foreach (string extension in extensions)
                    {
                        if (extension.Length > 0)
                        {
                            fileFixList.AddRange(genSU.GetAllFilesFromFolder(rule, path2.getCustomPath(path), extension, includeSubDirs, rule.DoLockedFilesCheck, cancellationToken));
                            _logger.Trace("[GenericGetFiles] Found " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path2.getCustomPath(path) + " Count=" + fileFixList.Count.ToString());
                        }
                    }
                }
                else
                {
                    _logger.Trace("[GenericGetFiles] Path Not Found " + path2.getCustomPath(path));
                }
                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericGetFiles] Error exception=" + ex.Message);

                CustomPathMappingTable path2 = new CustomPathMappingTable(this._logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path2.getCustomPath(path));

                return null;
            }
        }

        /// <summary>
        /// Counting variant for an explicit, mapped path. It checks neither existence nor access
        /// first and, unlike the rule-path overload, doesn't reset genSU.folderSize between
        /// extensions; each finding carries the mapped explicit path.
        /// </summary>
        public List<FileFix> GenericCheckForFiles(FileScanRule rule, string path, bool includeSubDirs, CancellationToken cancellationToken)
        {
            try
            {
                CustomPathMappingTable path2 = new CustomPathMappingTable(this._logger);

                GenericFileScanUtils genSU = new GenericFileScanUtils(this._logger);

                string[] extensions = rule.Extensions.Split(new[] { '|' });
                List<FileFix> fileFixList = new List<FileFix>();

                foreach (string extension in extensions)
                {
                    if (extension.Length > 0)
                    {
                        uint fileCount = genSU.DeleteAllFilesFromFolder(path2.getCustomPath(path), extension, rule.AllowSubFoldersScan, true, rule.DoLockedFilesCheck,  cancellationToken);
                        UInt64 folderSize = (UInt64)(genSU.folderSize);

                        if (fileCount > 0 && folderSize > 0)
                        {
                            _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path2.getCustomPath(rule.Path) + " Count=" + fileCount.ToString() + " Size=" + folderSize.ToString());

                            fileFixList.Add(new FileFix(rule.Category, extension, path2.getCustomPath(path), rule.Category.ToString(), "", fileCount, folderSize, rule.AllowSubFoldersScan));
                        }
                    }
                }

                return fileFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericCheckForFiles - 4] Error exception=" + ex.Message);

                CustomPathMappingTable path2 = new CustomPathMappingTable(this._logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path2.getCustomPath(rule.Path));

                return null;
            }
        }

        /// <summary>
        /// Reports each subfolder of path as a finding, with the folder path in the second argument
        /// and a count and size of 0. The path is used as given, not mapped, and the rule is not
        /// checked for IsEnabled or category. A missing or unreadable folder throws in
        /// GetDirectories, and the method then returns null.
        /// </summary>
        public List<FileFix> GenericCheckForFolders(FileScanRule rule, string path, CancellationToken cancellationToken)
        {
            try
            {
                CustomPathMappingTable path2 = new CustomPathMappingTable(this._logger);

                GenericFileScanUtils genSU = new GenericFileScanUtils(this._logger);


                // GetDirectories without a search option lists only the top level, so nested
                // folders aren't reported.
                string[] foldersOnDesktop = Directory.GetDirectories(path);

                List<FileFix> folderFixList = new List<FileFix>();

                foreach (string folder in foldersOnDesktop)
                {
                       _logger.Trace("Found folder" + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path2.getCustomPath(rule.Path));

                        folderFixList.Add(new FileFix(rule.Category, folder, "", rule.Category.ToString(), "", 0, 0, rule.AllowSubFoldersScan));
                }

                return folderFixList;
            }
            catch (Exception ex)
            {
                _logger.Error("[GenericCheckForFolders - 5] Error exception=" + ex.Message);

                CustomPathMappingTable path2 = new CustomPathMappingTable(this._logger);
                _logger.Trace("Extended info: " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + path2.getCustomPath(rule.Path));

                return null;
            }
        }

        /// <summary>
        /// Gate on IsEnabled and this wrapper's own category, then delegate to the rule-path
        /// GenericCheckForFiles; a mismatch returns null.
        /// </summary>
        public List<FileFix> CheckForWindowsMemoryDumpFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if(rule.IsEnabled && rule.Category == ErrorTypes.WindowsMemoryDumpFiles)
                {
                    return GenericCheckForFiles(rule, rule.AllowSubFoldersScan, cancellationToken);
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForWindowsMemoryDumpFiles] Error exception=" + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Same gate-and-delegate shape for CheckDiskFiles. GenericCheckForFiles catches its own
        /// exceptions, so this catch only sees failures in the gate itself, such as a null rule.
        /// </summary>
        public List<FileFix> CheckForCheckDiskFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if(rule.IsEnabled && rule.Category == ErrorTypes.CheckDiskFiles)
                {
                    return GenericCheckForFiles(rule, rule.AllowSubFoldersScan, cancellationToken);
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForCheckDiskFiles] Error exception=" + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Gate-and-delegate for WindowsLogFiles; a mismatch gives null, while the recent-documents
        /// and thumbnail wrappers below give an empty list.
        /// </summary>
        public List<FileFix> CheckForWindowsLogFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if(rule.IsEnabled && rule.Category == ErrorTypes.WindowsLogFiles)
                {
                    return GenericCheckForFiles(rule, rule.AllowSubFoldersScan, cancellationToken);
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForWindowsLogFiles] Error exception=" + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Returns one summary finding for the recycle bin, with empty path fields. It returns null
        /// when the rule is off, the category doesn't match, the bin is empty or a step fails. The
        /// rule's Path is only logged, never scanned.
        /// </summary>
        public FileFix CheckForRecycleBinFiles(FileScanRule rule, CancellationToken cancellationToken)
        {
            try
            {
                if(rule.IsEnabled && rule.Category == ErrorTypes.RecycleBinFiles)
                {
                    RecycleBinUtils recycleBinUtils = new RecycleBinUtils();
                    // The folder is set on a static field before the counts are read, so it
                    // applies to every RecycleBinUtils in the process. It is built from the root
                    // of the system directory: C:\Windows\system32 gives C:\ and so
                    // C:\$Recycle.Bin.
                    RecycleBinUtils.CURRENT_USER_RECYCLEBIN_PATH = System.IO.Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), "$Recycle.Bin");
                    // Count and size come from two separate calls, and both must be above zero for
                    // a finding.
                    uint fileCount = (uint) recycleBinUtils.NumberOfFilesInRecycleBin();
                    ulong folderSize = (ulong) recycleBinUtils.SizeOfRecycleBin();

                    if (fileCount > 0 && folderSize > 0)
                    {
                        _logger.Trace("Found " + rule.Category.ToString() + " " + rule.Extensions.ToString() + " Path=" + rule.Path + " Count=" + fileCount.ToString() + " Size=" + folderSize.ToString());
                        return new FileFix(ErrorTypes.RecycleBinFiles, "", "", "Recycle Bin Files", "",
                            fileCount, folderSize, rule.AllowSubFoldersScan);
                    }
                    return null;
                }
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error("[CheckForRecycleBinFiles] Error exception=" + ex.Message);

                return null;
            }
        }

        /// <summary>
        /// Only InvalidShortcut, DesktopShortcuts or StartMenuShortcuts rules are scanned, but each
        /// finding is stamped with the category argument, not rule.Category. The list is created
        /// before the try, so an exception while walking subfolders still returns the findings
        /// gathered so far; this method never returns null.
        /// </summary>
        public List<FileFix> CheckForInvalidShortcuts(FileScanRule rule, ErrorTypes category, CancellationToken cancellationToken)
        {
            List<FileFix> fileFixList = new List<FileFix>();
            try
            {
                if (rule.IsEnabled)
                {
                    if (rule.Category == ErrorTypes.InvalidShortcut
                        || rule.Category == ErrorTypes.DesktopShortcuts
                        || rule.Category == ErrorTypes.StartMenuShortcuts)
                    {
                        CustomPathMappingTable path = new CustomPathMappingTable(this._logger);

                        // The top folder is scanned first. ScanForInvalidShortcutFiles appends
                        // directly into fileFixList and returns how many entries it added.
                        int fileCount = ScanForInvalidShortcutFiles(path.getCustomPath(rule.Path), fileFixList,
                            category, cancellationToken);

                        if (rule.AllowSubFoldersScan)
                        {
                            DirectoryInfo dirinf = new DirectoryInfo(path.getCustomPath(rule.Path));

                            // AllDirectories walks the whole tree, and ToArray collects it before
                            // any subfolder is scanned. An error anywhere in the walk, such as an
                            // unreadable subfolder, therefore ends in the catch with only the top
                            // folder's findings.
                            DirectoryInfo[] directories = dirinf.EnumerateDirectories("*", SearchOption.AllDirectories)
                                                                .ToArray();

                            foreach (var subdir in directories)
                            {
                                fileCount += ScanForInvalidShortcutFiles(subdir.FullName, fileFixList, category, cancellationToken);
                            }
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
        /// Scans one folder's .lnk files, not its subfolders, and appends a finding for each one
        /// whose target FileExistsInPATH doesn't find. Returns the number added, or 0 when the
        /// folder is ignored or anything throws; entries appended before a throw stay in the
        /// caller's list.
        /// </summary>
        private int ScanForInvalidShortcutFiles(string sPath, List<FileFix> fileFixList, ErrorTypes category, CancellationToken cancellationToken)
        {
            try
            {
                // The ignore list is read again for every folder scanned. Matching is exact
                // against the lower-cased path, so only list entries already in lower case can
                // match: "c:\folder\app.lnk" skips C:\Folder\App.lnk.
                string[] ignoreFileList = RegistryUtils.GetIgnoredFilesSettings(true);
                // The folder itself can be on the list, in which case none of its shortcuts are
                // read.
                if (ignoreFileList.Contains(sPath.ToLower()))
                {
                    return 0;
                }

                string[] files = Directory.GetFiles(sPath, "*.lnk");
                int fileCount = 0;

                RegistryFileUtils registryHelper = new RegistryFileUtils(this._logger);

                foreach (string fileName in files)
                {
                    if (!ignoreFileList.Contains(fileName.ToLower()))
                    {
                        // Cancellation is checked once per non-ignored shortcut. The
                        // OperationCanceledException it throws is caught below, so this folder
                        // returns 0 and the caller moves on to its next folder, which stops at its
                        // first shortcut in the same way.
                        cancellationToken.ThrowIfCancellationRequested();

                        // An empty string comes back when the shortcut can't be resolved, and
                        // FileExistsInPATH then decides for that empty target.
                        string targetFile = GetShortcutTargetFile(fileName);
                        if (!registryHelper.FileExistsInPATH(targetFile, true))
                        {
                            _logger.Trace("[ScanForInvalidShortcutFiles] File Not found : " + targetFile + " Referred by " + fileName);
                            // Each invalid shortcut is its own entry: the full .lnk path, a count
                            // of 1, a size of 0 and no subfolder flag.
                            fileFixList.Add(new FileFix(category, fileName, "", "This shortcut is invalid", "", 1, 0, false));
                            fileCount++;
                        }
                    }
                }

                return fileCount;
            }
            catch (Exception ex)
            {
                _logger.Error("[ScanForInvalidShortcutFiles] Path=" + sPath + " Exception=" + ex.Message);
            }

            return 0;
        }

        /// <summary>
        /// Returns the delegated list when the rule is enabled with category RecentDocuments;
        /// otherwise it returns the empty list made above, not null.
        /// </summary>
        public List<FileFix> CheckForUsedRecentDocuments(FileScanRule rule, CancellationToken cancellationToken)
        {
            List<FileFix> fileFixList = new List<FileFix>();
            try
            {
                if(rule.IsEnabled && rule.Category == ErrorTypes.RecentDocuments)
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
        /// Same pattern for ThumbnailCache: an empty list, not null, on a mismatch or if the gate
        /// itself throws.
        /// </summary>
        public List<FileFix> CheckForThumbnailCache(FileScanRule rule, CancellationToken cancellationToken)
        {
            List<FileFix> fileFixList = new List<FileFix>();
            try
            {
                if(rule.IsEnabled && rule.Category == ErrorTypes.ThumbnailCache)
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
        /// Writes a shortcut at lnkname pointing to filenane through the Windows Script Host COM
        /// object, with a blank description and hotkey. Returns true once Save completes and false
        /// on any exception, with nothing logged.
        /// </summary>
        public bool CreateShortcutTargetFile(string lnkname, string filenane)
        {
            bool result = false;
            try
            {
                var shell = new IWshRuntimeLibrary.WshShell();
                // CreateShortcut only builds the shortcut object in memory; the .lnk file is
                // written by Save below.
                var link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(lnkname);

                link.Description = "";
                link.Hotkey = "";
                link.TargetPath = filenane;
                link.Save();
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Resolves a .lnk to its target through the Shell's folder view: the path is split into
        /// folder and file name, the folder is opened as a Shell namespace and the item's link data
        /// is read. C:\Folder\App.lnk gives folder C:\Folder and item App.lnk. Returns an empty
        /// string if the item isn't found or any step throws.
        /// </summary>
        public string GetShortcutTargetFile(string shortcutFilename)
        {
            try
            {
                string pathOnly = Path.GetDirectoryName(shortcutFilename);
                string filenameOnly = Path.GetFileName(shortcutFilename);

                Shell32.Folder folder = GetShell32Folder(pathOnly);
                Shell32.FolderItem folderItem = folder.ParseName(filenameOnly);
                if (folderItem != null)
                {
                    // Any failure while reading the link lands in the catch below, which logs it
                    // and falls through to the empty string.
                    Shell32.ShellLinkObject link = (Shell32.ShellLinkObject)folderItem.GetLink;

                    return link.Path;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("[GetShortcutTargetFile] Filename=" + shortcutFilename + " Exception=" + ex.Message);
            }


            return String.Empty;
        }

        /// <summary>
        /// Uses the interop classes to get at the Shell32 object that will let us 
        /// query a folder object for the meta-data saved for the "Link" object type.
        /// </summary>
        /// <param name="folderPath">Path to folder containing .lnk file</param>
        /// <returns></returns>
        private Shell32.Folder GetShell32Folder(string folderPath)
        {
            // The Shell object is created late-bound from its ProgID and called through dynamic,
            // so only the Folder type it returns needs the interop definition.
            Type shell32ObjectType = Type.GetTypeFromProgID("Shell.Application");
            dynamic shell = Activator.CreateInstance(shell32ObjectType);
            // The folder path is passed as given. A null result makes ParseName in
            // GetShortcutTargetFile throw, and that method turns the failure into an empty string.
            return shell.NameSpace((folderPath));
        }
    }
}
