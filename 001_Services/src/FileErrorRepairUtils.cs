/*
 * Carries out the clean step for scanned junk items: deleting files by folder and pattern, single
 * files, invalid shortcuts and browser history files, clearing browser history tables in SQLite
 * databases, and emptying the Recycle Bin. File cleans first offer the item to the privileged
 * service through Admin.JunkViaService. They fall back to a delete under the user's rights when
 * the service does not handle the item or gives no answer. Local deletes go through FileShredUtils
 * with the configured delete option, then check on disk that the file is gone, recording any file
 * still present as locked or failed and removing a parent folder left empty. Each clean writes its
 * outcome back onto the FileErrorItem it was given (cleaned counts and bytes, locked files,
 * failure flags), so callers read results from the item as well as from the return value. Errors
 * are logged and mostly reported rather than thrown, so the public methods return a count or a
 * boolean instead of failing.
 */
using System;
using System.IO;
using System.Linq;
using SharpRaven.Data;

namespace Services
{
    /// <summary>
    /// FileErrorRepairUtils repair file errors items including deleting temp folders
    /// and files.
    /// </summary>
    public class FileErrorRepairUtils
    {
        /// <summary>
        /// Logger used for trace and info lines on every clean path, and also handed to the scan
        /// and SQLite helpers this class creates.
        /// </summary>
        private readonly Interfaces.ILog _logger;
        private readonly Interfaces.IApplicationSettings _applicationSettings;
        private readonly Reporsitories.Interfaces.ICleanHistroyRepository _cleanHistroyRepository;
        /// <summary>
        /// One shredder per instance, shared by every delete in this class; each call passes it the
        /// delete option, the history repository and the item.
        /// </summary>
        private FileShredUtils _fileShredUtils;
        /// <summary>
        /// All three dependencies are stored as given and later used without null checks, so they
        /// must be set before any clean runs.
        /// </summary>
        public FileErrorRepairUtils(Interfaces.ILog logger, Interfaces.IApplicationSettings applicationSettings, Reporsitories.Interfaces.ICleanHistroyRepository cleanHistroyRepository)
        {
            _logger = logger;
            _applicationSettings = applicationSettings;
            _cleanHistroyRepository = cleanHistroyRepository;
            _fileShredUtils = new FileShredUtils();
        }

        /// <summary>
        /// Repair invalid shortcut (.lnk) file
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>If repair is success returns true</returns>
        public bool repairInvalidShortcut(Models.FileErrorItem _item)
        {
            // Stays false unless the file existed and is gone after the delete; a shortcut that
            // was already missing counts as not repaired.
            bool fileIsRepaired = false;

            try
            {
                // Remove file canot fully repairable files
                if (File.Exists(_item.FileName))
                {
                    // Plain File.Delete, not the shredder, and no parent folder cleanup follows,
                    // unlike the other file cleans here.
                    File.Delete(_item.FileName);

                    // Checked again after the delete so the result reflects the disk, not just the
                    // absence of an exception.
                    if (!File.Exists(_item.FileName))
                    {
                        fileIsRepaired = true;
                    }
                }

                return fileIsRepaired;
            }
            catch (Exception ex)
            {
                // The item's fields are attached to the exception before it is reported, so the
                // crash report shows which entry failed.
                AddFileErrorItemDataToException(_item, ex);
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[repairInvalidShortcut]  Exception={ex.Message}");
                return fileIsRepaired;
            }
        }

        /// <summary>
        /// Run a single-value COUNT query; -1 when the engine/table is unavailable.
        /// </summary>
        static long Left(SQLiteUtils sql, string db, string countQuery)
        {
            // Every failure gives -1: a thrown error, a null result, a row count other than one,
            // or a value that does not parse. Callers compare with 0, so -1 reads as not cleaned.
            try
            {
                // The column name passed here matches the alias n that every count query sent to
                // Left gives its result.
                var r = sql.performSQLiteAction(db, countQuery, "n");
                return (r != null && r.Count == 1 && long.TryParse(r[0], out var v)) ? v : -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Empty the Windows Recycle Bin and report how much went (files, bytes), counted
        /// before and after the empty.
        /// </summary>
        public Tuple<long, long> cleanRecycleBin()
        {
            var bin = new RecycleBinUtils();
            // Both totals start at -1 so that a failed count is told apart from an empty bin.
            long files = -1;
            long bytes = -1;
            // Counted before the empty; if this throws, files stays at -1 and the method later
            // reports nothing rather than a guess.
            try { files = bin.NumberOfFilesInRecycleBin(); bytes = bin.SizeOfRecycleBin(); } catch (Exception) { }
            // A failed empty is reported and logged but not rethrown, so the after-count still
            // runs and the result shows whatever did go.
            try { bin.EmptyRecycleBin(); }
            catch (Exception ex)
            {
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[cleanRecycleBin]  Exception={ex.Message}");
            }
            long left = -1, leftBytes = -1;
            try { left = bin.NumberOfFilesInRecycleBin(); leftBytes = bin.SizeOfRecycleBin(); }
            catch (Exception) { }
            // Only the two file counts decide whether a result is reported; if either count
            // failed, (0, 0) is returned.
            if (files < 0 || left < 0)
                return Tuple.Create(0L, 0L);
            // Example: 10 files of 5000 bytes before and 2 files of 1000 bytes after give (8,
            // 4000). Math.Max keeps each figure at zero when the bin grew during the empty.
            return Tuple.Create(Math.Max(0L, files - left), Math.Max(0L, bytes - leftBytes));
        }

        /// <summary>
        /// Close the counters of a clean: whether anything was there, and how many files
        /// neither went nor were found locked.
        /// </summary>
        static void CloseCount(Models.FileErrorItem item, long seen, uint deleted)
        {
            // True only when no file passed the skip checks during this clean.
            item.CleanNothingThere = seen == 0;
            // Example: 12 files seen, 9 deleted and 2 locked leave 1 failed; Math.Max keeps the
            // figure at zero when locked entries outnumber the rest.
            item.CleanFailedFiles = Math.Max(0, seen - deleted - item.LockedFiles.Count);
        }

        /// <summary>
        /// Record what a service clean took: the service reports only a number of files, so the byte total
        /// is counted against the recorded size, pro rata to the files that went.
        /// </summary>
        static void RecordServiceClean(Models.FileErrorItem item, uint deleted)
        {
            // The service returns no sizes, so bytes are estimated as a share of TotalSize.
            item.CleanedFiles = deleted;
            // Example: TotalSize 1000, FileCount 4 and 3 deleted give 750; 6 deleted is capped at
            // the full 1000 by Math.Min; a FileCount of 0 or less gives 0.
            item.CleanedBytes = item.FileCount <= 0
                ? 0
                : (long)(item.TotalSize * Math.Min(1d, (double)deleted / item.FileCount));
        }

        /// <summary>
        /// Clean the files of an item. Through the service when it handles the item,
        /// and here otherwise, or when the service gave no answer.
        /// </summary>
        public uint genericCleanFiles(Models.FileErrorItem _item, System.Threading.CancellationToken cancellationToken)
        {
            // Any error from the service step is logged and the clean continues locally, so a
            // failing service never stops the clean.
            try
            {
                // The service cleans the item with its own kind when it handles it.
                if (Admin.JunkViaService.Handles(_item))
                {
                    // deleted is null when the service gave no answer; only a value ends the
                    // method here.
                    var deleted = Admin.JunkViaService.Clean(_item, _applicationSettings.FileDeleteOption);
                    _logger.Info($"[Clean] through the service: {_item.FolderName} {_item.FileName}: {(deleted.HasValue ? deleted.Value + " deleted" : "no answer")}");
                    if (deleted.HasValue)
                    {
                        RecordServiceClean(_item, deleted.Value);
                        // Only this path sets CleanedFiles and CleanedBytes; the local path below
                        // returns its count without touching the item.
                        return deleted.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Info("[Clean] service clean failed: " + ex.Message);
            }
            try
            {
                // Runs under the user's rights; isScanOnly false makes it a real delete, and any
                // exception is logged and turned into a count of 0.
                var genericFileScanUtils = new GenericFileScanUtils(this._logger);
                // Delete here, keeping files newer than the minimum age for this error.
                return genericFileScanUtils.DeleteAllFilesFromFolder(_item.FolderName, _item.FileName, _item.IncludeSubFolders, false, true, cancellationToken, Utils.JunkSafety.MinAgeFor(_item.ErrorId));
            }
            catch (Exception ex)
            {
                this._logger.Trace("[genericCleanFiles]  Exception=" + ex.Message);
                return 0;
            }
        }

        /// <summary>
        /// A file the delete left behind: when in use, record it for removal at restart,
        /// otherwise log that it could not be deleted.
        /// Returns false when the file is already gone.
        /// </summary>
        bool RecordIfNotDeleted(Models.FileErrorItem item, string fullPath)
        {
            // A missing file means the delete worked, so the caller goes on to count it as
            // deleted.
            if (!File.Exists(fullPath))
                return false;
            // Only a file another process holds is added to LockedFiles; any other leftover is
            // just logged and is left for CloseCount to count as failed.
            if (Utils.RebootRemovalUtils.IsFileInUse(fullPath))
            {
                item.LockedOnClean = true;
                // Paths are compared case-insensitively, as Windows paths are, so a retried clean
                // does not list the same file twice.
                if (!item.LockedFiles.Any(f => string.Equals(f.FullName, fullPath, StringComparison.OrdinalIgnoreCase)))
                    item.LockedFiles.Add(new FileInfo(fullPath));
                _logger.Trace($"[FileErrorRepairUtils] in use, will offer removal at restart: {fullPath}");
            }
            else
            {
                _logger.Trace($"[FileErrorRepairUtils] could not delete (not in use): {fullPath}");
            }
            // True tells the caller not to count this file as deleted.
            return true;
        }

        /// <summary>
        /// The same checks the scan applies, at the delete itself: LevelDB files under a log
        /// pattern, website data, and files changed too recently for the error's age rule.
        /// When a check fails, the file is skipped.
        /// </summary>
        public static bool SkipOnClean(Models.FileErrorItem item, System.IO.FileInfo file)
        {
            // Runs for every file before it is counted as seen, so skipped files never affect the
            // closing figures.
            try
            {
                // FileName is read through ?., so a null item still gets the LevelDB and
                // website-data checks; the age rule below then does not apply.
                if (Utils.JunkSafety.IsLogPattern(item?.FileName) && Utils.JunkSafety.IsLevelDbFile(file.FullName))
                    return true;
                if (Utils.JunkSafety.IsWebsiteData(file.FullName))
                    return true;
                // The recently-used rule, at the delete itself as at the scan.
                return item != null && Utils.JunkSafety.AgeRuleApplies(item.ErrorId)
                    && Utils.JunkSafety.TooNewForTemp(Utils.JunkSafety.NewestTime(file), DateTime.UtcNow);
            }
            catch (Exception)
            {
                // An error while reading paths or times keeps the file rather than deleting it.
                return true;
            }
        }

        /// <summary>
        /// Delete files from a file error item.
        /// </summary>
        /// <param name="fileErrorItem">File error item</param>
        public uint DeleteFilesFromFileErrorItem(Models.FileErrorItem fileErrorItem, System.Threading.CancellationToken cancellationToken)
        {
            // FileCount in this trace is the scan's figure, not what this clean will find.
            _logger.Trace("[FileErrorRepairUtils.cs] fileErrorItem: " + fileErrorItem.Description + "," + fileErrorItem.FileCount);

            // Through the service when it handles the item, returning the count as the service reports it.
            try
            {
                // When the service answers, its count is returned as is and the local counters
                // below are never reset or closed; RecordServiceClean sets the cleaned figures
                // instead.
                if (Admin.JunkViaService.Handles(fileErrorItem))
                {
                    var deleted = Admin.JunkViaService.Clean(fileErrorItem, _applicationSettings.FileDeleteOption);
                    _logger.Info($"[Clean] through the service: {fileErrorItem.FolderName} {fileErrorItem.FileName}: {(deleted.HasValue ? deleted.Value + " deleted" : "no answer")}");
                    if (deleted.HasValue) { RecordServiceClean(fileErrorItem, deleted.Value); return deleted.Value; }
                    // no answer: the clean falls through to the user-rights delete below
                }
                else if (Admin.JunkViaService.Active() && (fileErrorItem.FolderName ?? "")
                    .StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
                    // the service is active but does not handle this Windows folder: cleaned here, and logged
                    _logger.Info("[Clean] not a machine rule, cleaned here: " + fileErrorItem.FolderName + " " + fileErrorItem.FileName + " (" + ((Definitions.ErrorTypes)fileErrorItem.ErrorId) + ", subfolders " + fileErrorItem.IncludeSubFolders + ")");
            }
            catch (Exception ex)
            {
                // A failure anywhere in the service step falls through to the local delete.
                _logger.Info("[Clean] service clean failed: " + ex.Message);
            }

            // deletedFiles counts files confirmed gone, bytesCleared their sizes, and seen the
            // files that passed SkipOnClean; CloseCount turns seen and deletedFiles into the
            // item's closing figures.
            uint deletedFiles = 0;
            long bytesCleared = 0;
            long seen = 0;
            // Start the counters fresh: a re-scan or a retried clean reuses this object.
            fileErrorItem.CleanNothingThere = false;
            fileErrorItem.CleanFailedFiles = 0;
            fileErrorItem.CleanedFiles = 0;
            fileErrorItem.CleanedBytes = 0;

            try
            {
                // Entries are matched with exact Contains against lower-cased full paths, so an
                // entry matches only when stored as a full path in lower case.
                string[] ignoredFilesSettings = Utils.RegistryUtils.GetIgnoredFilesSettings(true);
                DirectoryInfo directoryInfo = new DirectoryInfo(fileErrorItem.FolderName);

                // An ignored or excluded top folder returns 0 before any file is seen and without
                // CloseCount, so the reset counters stand and CleanNothingThere stays false.
                if (ignoredFilesSettings.Contains(directoryInfo.FullName.ToLower()) || Utils.ScanExclusions.IsExcluded(directoryInfo.FullName))
                {
                    return deletedFiles;
                }

                // FileName is the search pattern here, such as *.tmp, and this loop covers only
                // the top folder; subfolders follow below.
                foreach (FileInfo file in directoryInfo.EnumerateFiles(fileErrorItem.FileName))
                {
                    // A cancellation surfaces as an exception caught by the outer catch, which
                    // closes the counts and returns the partial total.
                    Utils.ScanPauseGate.WaitWhilePaused();
                    cancellationToken.ThrowIfCancellationRequested();

                    // The delete honours the same checks the scan did.
                    if (SkipOnClean(fileErrorItem, file))
                        continue;
                    // Counted before the ignore check, so a file on the ignore list adds to seen
                    // without being deleted and ends up in CleanFailedFiles.
                    seen++;
                    try
                    {
                        if (file.IsReadOnly && !ignoredFilesSettings.Contains(file.FullName.ToLower()))
                        {
                            // Read-only is cleared before the delete is tried, and it is not restored
                            // if the file is then kept; a file on the ignore list keeps it.
                            file.IsReadOnly = false;
                        }
                    }
                    catch (Exception) { }

                    try
                    {
                        if (!ignoredFilesSettings.Contains(file.FullName.ToLower()))
                        {
                            // read before the delete, for the size counter
                            long sizeBeforeDelete = 0;
                            // Length is read first because the file is gone afterwards; a failed
                            // read counts the file as 0 bytes.
                            try { sizeBeforeDelete = file.Length; } catch (Exception) { }
                            // Whether the file went is judged by RecordIfNotDeleted below, not by
                            // this call returning.
                            _fileShredUtils.ShredFile(file.FullName, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, fileErrorItem);
                            // in use or not allowed: recorded as skipped, offered for
                            // removal at the next restart
                            if (RecordIfNotDeleted(fileErrorItem, file.FullName))
                                continue;
                            // Called with the file path, which is no longer a directory, so this
                            // removes the file's parent folder when no files remain under it,
                            // unless that parent is the scanned folder itself.
                            if (!string.Equals(file.DirectoryName, directoryInfo.FullName.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                                this.DeleteFolderIfEmpty(file.FullName);
                            deletedFiles++;
                            bytesCleared += sizeBeforeDelete;
                            // The item is updated after every file, so its figures stay current
                            // even when the loop is cut short.
                            fileErrorItem.CleanedFiles = deletedFiles;
                            fileErrorItem.CleanedBytes = bytesCleared;
                        }
                        else
                        {
                            _logger.Trace("[FileErrorRepairUtils.cs] Skipping excluded file: " + file.FullName.ToString());
                        }
                    }
                    catch (IOException e)
                    {
                        AddFileErrorItemDataToException(fileErrorItem, e);
                        e.Data.Add("VARS[deletedFiles]", deletedFiles);
                        _logger.Trace($"[DeleteFilesFromFileErrorItem]  Exception={e.Message}", e);
                        // The lock is recognised from the sharing and lock violation codes in the
                        // HResult; other IO errors leave the file to be counted as failed.
                        if (Utils.RebootRemovalUtils.IsLockError(e))
                        {
                            fileErrorItem.LockedOnClean = true;
                            // Added without the duplicate check that RecordIfNotDeleted makes.
                            fileErrorItem.LockedFiles.Add(file);
                        }
                    }
                }

                // AllDirectories flattens the tree, so each subfolder is checked against the
                // ignore list and exclusions on its own full path, and a folder under an ignored
                // one is skipped with it.
                if (fileErrorItem.IncludeSubFolders)
                {
                    _logger.Trace("[FileErrorRepairUtils.cs] Including subfolders...");
                    foreach (DirectoryInfo subdir in directoryInfo.EnumerateDirectories("*", SearchOption.AllDirectories))
                    {
                        Utils.ScanPauseGate.WaitWhilePaused();
                        cancellationToken.ThrowIfCancellationRequested();

                        if (!ignoredFilesSettings.Contains(subdir.FullName.ToLower()) && !ignoredFilesSettings.Any(i => !string.IsNullOrEmpty(i) && subdir.FullName.ToLower().StartsWith(i.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.Ordinal)) && !Utils.ScanExclusions.IsExcluded(subdir.FullName))
                        {
                            // Same per-file steps as the top-level loop: skip checks, seen count,
                            // read-only cleared, ignore list, shred, verify, parent cleanup.
                            foreach (FileInfo file in subdir.EnumerateFiles(fileErrorItem.FileName))
                            {
                                Utils.ScanPauseGate.WaitWhilePaused();
                                cancellationToken.ThrowIfCancellationRequested();

                                if (SkipOnClean(fileErrorItem, file))
                                    continue;
                                seen++;
                                try
                                {
                                    if (file.IsReadOnly && !ignoredFilesSettings.Contains(file.FullName.ToLower()))
                                    {
                                        file.IsReadOnly = false;
                                    }
                                }
                                catch (Exception) { }

                                try
                                {
                                    if (!ignoredFilesSettings.Contains(file.FullName.ToLower()))
                                    {
                                        // read before the delete, for the size counter
                                        long sizeBeforeDelete = 0;
                                        try { sizeBeforeDelete = file.Length; } catch (Exception) { }
                                        _fileShredUtils.ShredFile(file.FullName, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, fileErrorItem);
                                        // in use or not allowed: recorded as skipped, offered for
                                        // removal at the next restart
                                        if (RecordIfNotDeleted(fileErrorItem, file.FullName))
                                            continue;
                                        this.DeleteFolderIfEmpty(file.FullName);
                                        deletedFiles++;
                                        bytesCleared += sizeBeforeDelete;
                                        fileErrorItem.CleanedFiles = deletedFiles;
                                        fileErrorItem.CleanedBytes = bytesCleared;
                                    }
                                    else
                                    {
                                        _logger.Trace("[FileErrorRepairUtils.cs] Skipping excluded subdirFile: " + file.FullName.ToString());
                                    }
                                }
                                catch (IOException e)
                                {
                                    AddFileErrorItemDataToException(fileErrorItem, e);
                                    e.Data.Add("VARS[deletedFiles]", deletedFiles);
                                    _logger.Trace($"[DeleteFilesFromFileErrorItem - Sub]  Exception={e.Message}", e);
                                    if (Utils.RebootRemovalUtils.IsLockError(e))
                                    {
                                        fileErrorItem.LockedOnClean = true;
                                        fileErrorItem.LockedFiles.Add(file);
                                    }
                                }
                            }
                        }
                    }
                }

                // Reached only when both loops finish; the outer catch closes the counts the same
                // way for a partial run.
                CloseCount(fileErrorItem, seen, deletedFiles);
                return deletedFiles;
            }
            catch (Exception e)
            {
                // Catches cancellation and enumeration errors alike, such as an unreadable folder;
                // files already deleted stay counted.
                AddFileErrorItemDataToException(fileErrorItem, e);
                e.Data.Add("VARS[deletedFiles]", deletedFiles);
                _logger.Trace($"[DeleteFilesFromFileErrorItem - Root]  Exception={e.Message}", e);
                CloseCount(fileErrorItem, seen, deletedFiles);
                return deletedFiles;
            }
        }

        /// <summary>
        /// Delete generic file. It can be folder item or single file.
        /// </summary>
        /// <param name="combineFileAndFolder">If true, combine filename and its folder path in item. Otherwise
        /// use just file name.</param>
        /// <param name="_item">File error item.</param>
        /// <param name="shredType">Shred delete type. If given use that instead of one in application settings object.</param>
        /// <returns>Delete status. Either: 1 file deleted or 0 if not done.</returns>
        public uint genericDeleteFile(Models.FileErrorItem _item, bool combineFileAndFolder = false, ShredType? shredType = null)
        {
            try
            {
                _logger.Trace("[genericDeleteFile] Deleting file=" + _item.FileName);

                // Without combineFileAndFolder, FileName must already be a full path; with it,
                // FolderName supplies the directory.
                string filename = _item.FileName;

                if (combineFileAndFolder)
                {
                    filename = Path.Combine(_item.FolderName, _item.FileName);
                }

                // Excluded folders (such as antivirus quarantine) are kept
                if (Utils.ScanExclusions.IsExcluded(filename))
                {
                    _logger?.Trace($"[genericDeleteFile] skipped (antivirus folder): {filename}");
                    return 0;
                }

                // A file that does not exist skips the delete and still returns 1, so it counts as
                // done.
                if (File.Exists(filename))
                {
                    var fi = new FileInfo(filename);
                    // Recently changed files do not go, unless the item is an uninstall leftover
                    if (!_item.UninstallLeftover && Utils.JunkSafety.AgeRuleApplies(_item.ErrorId) && Utils.JunkSafety.TooNewForTemp(Utils.JunkSafety.NewestTime(fi), DateTime.UtcNow))
                    {
                        _logger?.Trace($"[genericDeleteFile] kept (changed in the last 24 h): {filename}");
                        return 0;
                    }
                    if (fi.IsReadOnly)
                    {
                        fi.IsReadOnly = false;
                    }

                    // An explicit shredType argument wins over the delete option from settings;
                    // Simple is only the starting value before one of them is chosen.
                    ShredType sh = ShredType.Simple;
                    if (shredType != null)
                    {
                        sh = (ShredType)shredType;
                    }
                    else
                    {
                        sh = this._applicationSettings.FileDeleteOption;
                    }
                    // RecordIfNotDeleted below decides the result: a file still present returns 0
                    // and is not counted.
                    _fileShredUtils.ShredFile(filename, sh, _cleanHistroyRepository, _item);
                    // in use or not allowed: recorded as skipped, offered for
                    // removal at the next restart
                    if (RecordIfNotDeleted(_item, filename))
                        return 0;
                    // Removes the parent folder if no files are left under it.
                    DeleteFolderIfEmpty(filename);
                }

                return 1;
            }
            catch (IOException e)
            {
                // A locked file only sets LockedOnClean here; unlike the folder clean, it is not
                // added to LockedFiles, and IO errors are not sent to the crash reporter.
                e.Data.Add("PARAMS[combineFileAndFolder]", combineFileAndFolder);
                AddFileErrorItemDataToException(_item, e);
                _logger.Trace($"[genericDeleteFile]  Exception={e.Message}", e);
                if (Utils.RebootRemovalUtils.IsLockError(e))
                {
                    _item.LockedOnClean = true;
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Every other error is also sent to the crash reporter before 0 is returned.
                ex.Data.Add("PARAMS[combineFileAndFolder]", combineFileAndFolder);
                AddFileErrorItemDataToException(_item, ex);
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[genericDeleteFile]  Exception={ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Clears Firefox download history from places.sqlite database
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>Clean status. True if file repared.</returns>
        public bool clearFirefoxDownloadHistory(Models.FileErrorItem _item)
        {
            try
            {
                // The database is taken from either field of the item; null means neither names an
                // existing file.
                SQLiteUtils sqlite = new SQLiteUtils(_logger);
                string database = FirefoxPlacesDb(_item);
                if (database == null)
                    return false; // no database in the item: nothing to clean

                // Clear the download-annotation rows first, so they are not left as orphans.
                if (sqlite.performSQLiteAction(database, "DELETE FROM moz_annos WHERE anno_attribute_id IN (SELECT id FROM moz_anno_attributes WHERE name LIKE 'downloads/%')", "") == null)
                {
                    // A null result from performSQLiteAction means the statement failed, so the
                    // visits are left untouched.
                    return false;
                }

                // visit_type 7 is a download
                if (sqlite.performSQLiteAction(database, "DELETE FROM moz_historyvisits WHERE visit_type=7", "") == null)
                {
                    return false;
                }

                // Success means no download visits remain; a failed count gives -1 and so false.
                return Left(sqlite, database, "SELECT count(*) AS n FROM moz_historyvisits WHERE visit_type=7") == 0;
            }
            catch (Exception ex)
            {
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearFirefoxDownloadHistory]  Exception={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The places.sqlite database of an item: its folder name or its file name,
        /// whichever is an existing file. Null when neither is.
        /// </summary>
        public static string FirefoxPlacesDb(Models.FileErrorItem item)
        {
            // FolderName is tried before FileName, so it takes precedence when both exist; a null
            // item and null or empty values are passed over.
            foreach (string candidate in new[] { item?.FolderName, item?.FileName })
            {
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Clean URL history from places.sqlite database
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>Clean status. True if file repaired.</returns>
        public bool clearFirefoxURLHistory(Models.FileErrorItem _item)
        {
            try
            {
                SQLiteUtils sqlite = new SQLiteUtils(_logger);
                // Removes every place that no bookmark points to: the LEFT JOIN leaves t2.fk null
                // for unbookmarked rows, so bookmarked URLs stay.
                if (sqlite.performSQLiteAction(_item.FileName, "DELETE FROM moz_places WHERE id IN (SELECT t1.id FROM moz_places t1 LEFT JOIN moz_bookmarks t2 ON t2.fk = t1.id WHERE t2.fk IS NULL);", "") == null)
                {
                    return false;
                }

                // The check repeats the same join, so success means no unbookmarked places are
                // left.
                return Left(sqlite, _item.FileName, "SELECT count(*) AS n FROM moz_places t1 LEFT JOIN moz_bookmarks t2 ON t2.fk = t1.id WHERE t2.fk IS NULL") == 0;
            }
            catch (Exception ex)
            {
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearFirefoxURLHistory]  Exception={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears Chrome download history from History sqlite database
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>Clean status. True if file repared.</returns>
        public bool clearChromeDownloadHistory(Models.FileErrorItem _item)
        {
            try
            {
                SQLiteUtils sqlite = new SQLiteUtils(_logger);
                // FileName alone names the database here, and the downloads rows go first.
                if (sqlite.performSQLiteAction(_item.FileName, "delete from downloads;", "") == null)
                {
                    return false;
                }

                // A failure on the URL chains returns false even though the downloads are already
                // cleared.
                if (sqlite.performSQLiteAction(_item.FileName, "delete from downloads_url_chains;", "") == null)
                {
                    return false;
                }

                // Only the downloads table is counted for the result.
                return Left(sqlite, _item.FileName, "select count(*) as n from downloads") == 0;
            }
            catch (Exception ex)
            {
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearChromeDownloadHistory]  Exception={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears Chrome URL history
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>Clean status. True if file repaored.</returns>
        public bool clearChromeFileURLHistory(Models.FileErrorItem _item)
        {
            // The whole history file is deleted rather than its rows; true only when the file
            // existed and is gone afterwards.
            bool fileIsRepaired = false;

            try
            {
                // Remove URL history file
                if (File.Exists(_item.FileName))
                {
                    // Shredded with the configured delete option; success is read from the disk
                    // afterwards.
                    _fileShredUtils.ShredFile(_item.FileName, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, _item);

                    if (!File.Exists(_item.FileName))
                    {
                        // Its parent folder goes too if no files remain under it.
                        this.DeleteFolderIfEmpty(_item.FileName);
                        fileIsRepaired = true;
                    }
                }

                return fileIsRepaired;
            }
            catch (IOException ex)
            {
                AddFileErrorItemDataToException(_item, ex);
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearChromeFileURLHistory]  Exception={ex.Message}");

                // A lock sets LockedOnClean, recognised by the HResult as in the folder clean.
                if (Utils.RebootRemovalUtils.IsLockError(ex))
                {
                    _item.LockedOnClean = true;
                }

                return fileIsRepaired;
            }
            catch (Exception ex)
            {
                AddFileErrorItemDataToException(_item, ex);
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearChromeFileURLHistory]  Exception={ex.Message}");
                return fileIsRepaired;
            }
        }

        /// <summary>
        /// Clears Opera URL history
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>Clean status. True if file repaired.</returns>
        public bool clearOperaFileURLHistory(Models.FileErrorItem _item)
        {
            // Same steps as the Chrome file clean, applied to the Opera history file named by
            // FileName.
            bool fileIsRepaired = false;

            try
            {
                // Remove URL history file
                if (File.Exists(_item.FileName))
                {
                    _fileShredUtils.ShredFile(_item.FileName, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, _item);

                    if (!File.Exists(_item.FileName))
                    {
                        this.DeleteFolderIfEmpty(_item.FileName);
                        fileIsRepaired = true;
                    }
                }

                return fileIsRepaired;
            }
            catch (IOException ex)
            {
                AddFileErrorItemDataToException(_item, ex);
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearOperaFileURLHistory]  Exception={ex.Message}");

                if (Utils.RebootRemovalUtils.IsLockError(ex))
                {
                    _item.LockedOnClean = true;
                }

                return fileIsRepaired;
            }
            catch (Exception ex)
            {
                AddFileErrorItemDataToException(_item, ex);
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearOperaFileURLHistory]  Exception={ex.Message}");
                return fileIsRepaired;
            }
        }

        /// <summary>
        /// Clears Chrome URL history
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>Clean status. True if file repaired.</returns>
        public bool clearChromeDBURLHistory(Models.FileErrorItem _item)
        {
            try
            {
                SQLiteUtils sqlite = new SQLiteUtils(_logger);
                // Four tables are cleared in turn, and the first failure ends the method with
                // false, leaving later tables as they were.
                if (sqlite.performSQLiteAction(_item.FileName, "delete from urls;", "") == null)
                {
                    return false;
                }

                if (sqlite.performSQLiteAction(_item.FileName, "delete from visits;", "") == null)
                {
                    return false;
                }

                if (sqlite.performSQLiteAction(_item.FileName, "delete from segments;", "") == null)
                {
                    return false;
                }

                if (sqlite.performSQLiteAction(_item.FileName, "delete from keyword_search_terms;", "") == null)
                {
                    return false;
                }

                // Success is judged on urls only.
                return Left(sqlite, _item.FileName, "select count(*) as n from urls") == 0;
            }
            catch (Exception ex)
            {
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearChromeDBURLHistory]  Exception={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears Opera URL history
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>Clean status. True if file repaired.</returns>
        public bool clearOperaDBURLHistory(Models.FileErrorItem _item)
        {
            try
            {
                SQLiteUtils sqlite = new SQLiteUtils(_logger);
                // Only urls and visits are cleared here, fewer tables than the Chrome database
                // clean.
                if (sqlite.performSQLiteAction(_item.FileName, "delete from urls;", "") == null)
                {
                    return false;
                }

                if (sqlite.performSQLiteAction(_item.FileName, "delete from visits;", "") == null)
                {
                    return false;
                }

                return Left(sqlite, _item.FileName, "select count(*) as n from urls") == 0;
            }
            catch (Exception ex)
            {
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearOperaDBURLHistory]  Exception={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Clears Opera download history
        /// </summary>
        /// <param name="_item">File error item</param>
        /// <returns>Clean status. True if file repared.</returns>
        public bool clearOperaDownloadHistory(Models.FileErrorItem _item)
        {
            try
            {
                SQLiteUtils sqlite = new SQLiteUtils(_logger);
                // Same statements and check as the Chrome download clean, on the Opera database
                // named by FileName.
                if (sqlite.performSQLiteAction(_item.FileName, "delete from downloads;", "") == null)
                {
                    return false;
                }

                if (sqlite.performSQLiteAction(_item.FileName, "delete from downloads_url_chains;", "") == null)
                {
                    return false;
                }

                return Left(sqlite, _item.FileName, "select count(*) as n from downloads") == 0;
            }
            catch (Exception ex)
            {
                Infrastructure.CrashReporter.Report(ex, ErrorLevel.Warning);
                _logger.Trace($"[clearOperaDownloadHistory]  Exception={ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Adds FileErrorItem data to given exception before logging, so those parameters are also included in exception reports.
        /// </summary>
        /// <param name="fileErrorItem">File error item</param>
        /// <param name="e">Exception to add params.</param>
        void AddFileErrorItemDataToException(Models.FileErrorItem fileErrorItem, Exception e)
        {
            // Exception.Data.Add throws on a key already present, so this must run at most once
            // for a given exception.
            e.Data.Add("PARAMS[FileName]", fileErrorItem.FileName);
            e.Data.Add("PARAMS[FolderName]", fileErrorItem.FolderName);
            e.Data.Add("PARAMS[FileCount]", fileErrorItem.FileCount);
            e.Data.Add("PARAMS[Description]", fileErrorItem.Description);
            e.Data.Add("PARAMS[Files]", fileErrorItem.Files);
            e.Data.Add("PARAMS[IncludeSubFolders]", fileErrorItem.IncludeSubFolders);
        }

        /// <summary>
        /// Delete folder if it's empty
        /// </summary>
        /// <param name="path">Path of folder to delete.</param>
        public void DeleteFolderIfEmpty(string path)
        {
            try
            {
                // This branch handles a directory path; callers here pass file paths, so the
                // parent check below does the work.
                if (Directory.Exists(path))
                {
                    // Files in nested folders count, so a folder with any file anywhere beneath it
                    // is kept.
                    var deleteFolder = !Directory.EnumerateFiles(path, "*.*", SearchOption.AllDirectories).Any();
                    if (deleteFolder)
                    {
                        Directory.Delete(path);
                    }
                }

                FileInfo file = new FileInfo(path);

                // Example: after x\a.tmp is removed, folder x is deleted if no file is left under
                // it. Directory.Delete is non-recursive, so a folder still holding empty
                // subfolders throws and is caught below.
                if (Directory.Exists(file.DirectoryName))
                {
                    var subDirs = Directory.EnumerateFiles(file.DirectoryName, "*.*", SearchOption.AllDirectories);
                    if (!subDirs.Any())
                    {
                        Directory.Delete(file.DirectoryName);
                    }
                }

            }
            catch (Exception e)
            {
                // Failures are only traced, never rethrown, so a folder that cannot go never fails
                // the delete that called this.
                e.Data.Add("DeleteFolderIfEmpty", "Error while deleting a directory");
                e.Data.Add("PARAMS[path]", path);
                _logger.Trace("[DeleteFolderIfEmpty] ", e);
            }
        }

    }
}
