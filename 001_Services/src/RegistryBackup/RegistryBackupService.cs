/*
 * Finds the registry backup folders that cleanings leave under the app's local data folder,
 * makes new ones from exports of the user's and the machine's software keys, restores them, and
 * deletes them. Each folder is named Scan_ followed by a Unix-seconds number
 * and keeps its exports in a Backup subfolder. The instance side keeps a list of
 * RegistryBackupInfo whose Id is the folder's full path, rebuilds it from disk through
 * refreshBackupInformation, and reports progress to observers through Notify. The static side
 * offers the same folders as rescue entries. Their undo imports each zip and loose .reg once,
 * records finished parts in restored-parts.txt, and marks a completed folder with restored.txt,
 * while a cleaning's cleaning.lock keeps its folder out of the list. Every .reg import goes
 * through the assignable ImportRegFile delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Diagnostics;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Models.RegistryBackup;

namespace Services.RegistryBackup
{
    /// <summary>
    /// The static rescue path reaches instance code only through DefaultRestore, which builds its
    /// own instance to call performRegistryRestore.
    /// </summary>
    public class RegistryBackupService : ObservableBase<RegistryBackupProgressInfo>, IRegistryBackupService
    {
        /// <summary>
        /// The list is filled from disk at once, so a new instance already holds every Scan_ folder
        /// that exists at construction.
        /// </summary>
        public RegistryBackupService(ILog logger)
        {
            _logger = logger;
            _backups = new List<RegistryBackupInfo>();
            _backups.Clear();
            this.refreshBackupInformation();
        }

        /// <summary>
        /// Reads the time from the folder name. For C:\x\Scan_1234 the second '_' token, 1234, goes
        /// to ConvertFromUnixTimestamp, and the folder's creation time is used only when that gives
        /// DateTime.MinValue. A name without '_' returns MinValue. So does a non-numeric second
        /// token, because Int64.Parse throws into the outer catch before the creation-time fallback
        /// is reached.
        /// </summary>
        public DateTime getBackupCreationTime(string backupName)
        {
            DateTime backupCreationTime = DateTime.MinValue;
            
            try
            {
                DirectoryInfo dirInfo = new DirectoryInfo(backupName);

                GenericFileScanUtils fileScanUtils = new GenericFileScanUtils(this._logger);

                // "Scan_<UNIX timestamp>"
                string[] tokens = dirInfo.Name.Split('_');
                if (tokens.Length > 1)
                {
                    // After Token [1] is the UNIX timestamp
                    backupCreationTime = fileScanUtils.ConvertFromUnixTimestamp(Int64.Parse(tokens[1]));
                    
                    try
                    {
                        if (backupCreationTime == DateTime.MinValue)
                        {
                            backupCreationTime = dirInfo.CreationTime;
                        }
                    }
                    catch (Exception ex)
                    {
                        // not important if it cannot determine
                    }
                }
            }
            catch (Exception ex)
            {
                // not important if it cannot determine
            }

            return backupCreationTime;
        }

        // The backup folders a cleaning leaves behind, listed as rescue entries, each
        // with an undo that restores its zips and loose .reg files. The delegates
        // replace the default restore of a zip or a .reg file when given.
        public static IEnumerable<Services.Rescue.RescueEntry> AsRescueEntries(
            string root = null, Func<string, bool> restoreZip = null,
            Func<string, bool> restoreReg = null)
        {
            var found = new List<Services.Rescue.RescueEntry>();
            try
            {
                root = root ?? System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel");
                // A missing root gives an empty list, not an error.
                if (!System.IO.Directory.Exists(root)) return found;
                // Only direct children matching Scan_* are considered; deeper folders are ignored.
                foreach (string folder in System.IO.Directory.GetDirectories(root, "Scan_*"))
                {
                    try
                    {
                        string backup = System.IO.Path.Combine(folder, "Backup");
                        if (!System.IO.Directory.Exists(backup)) continue;
                        // A folder already fully undone carries restored.txt and is not offered
                        // again.
                        if (System.IO.File.Exists(System.IO.Path.Combine(folder, "restored.txt"))) continue;
                        // A folder whose cleaning still holds the lock file is left out until that
                        // cleaning ends.
                        if (CleanRunning(folder)) continue;
                        string[] zips = System.IO.Directory.GetFiles(backup, "*.zip");
                        // Only .reg files that no zip already contains count as loose, so one
                        // export is not imported twice.
                        string[] loose = LooseRegFiles(backup, zips);
                        // With neither zips nor leftover .reg files there is nothing to undo, so
                        // no entry is made.
                        if (zips.Length == 0 && loose.Length == 0) continue;
                        string id = System.IO.Path.GetFileName(folder);
                        string[] bits = id.Split('_');
                        long seconds;
                        // For Scan_1234 the time is 1234 seconds after the Unix epoch, in UTC;
                        // with no number the folder's UTC creation time is used. A number too
                        // large for FromUnixTimeSeconds throws and drops only this folder through
                        // the catch below.
                        DateTime when = bits.Length > 1 && long.TryParse(bits[1], out seconds)
                            ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
                            : System.IO.Directory.GetCreationTimeUtc(folder);
                        // The undo keeps this folder and the zips and loose arrays as they are
                        // now, so files that appear in Backup later are not part of this entry's
                        // undo.
                        string capture = folder;
                        found.Add(new Services.Rescue.RescueEntry
                        {
                            Id = "regbackup-" + id,
                            WhenUtc = when,
                            Category = "Registry fixes",
                            TitleKey = "Engine.Rescue.RegistryFixes",
                            Title = Services.Localization.Loc.T("Engine.Rescue.RegistryFixes"),
                            HowKey = "Engine.Rescue.RegistryFixesHow",
                            ExternalUndo = () => UndoFolder(
                                capture, zips, loose,
                                restoreZip ?? DefaultRestore,
                                restoreReg ?? DefaultRestoreReg),
                        });
                    }
                    catch (Exception) { /* one folder unreadable is no reason to lose the rest */ }
                }
            }
            catch (Exception) { /* the list is a bonus - if it cannot be read it is just empty */ }
            return found;
        }

        private static bool UndoFolder(
            string folder, string[] zips, string[] loose,
            Func<string, bool> restoreZip, Func<string, bool> restoreReg)
        {
            // One undo at a time.
            lock (_undoLock)
            {
                // A folder that was already restored says so, here too, not only in the
                // list - that is what the marker file is for.
                string marker = System.IO.Path.Combine(folder, "restored.txt");
                if (System.IO.File.Exists(marker)) return true;
                // How many imports have already made it in a previous pass, so a
                // restore that stopped halfway can be finished without running the
                // same import twice.
                string progress = System.IO.Path.Combine(folder, "restored-parts.txt");
                var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (System.IO.File.Exists(progress))
                        foreach (string line in System.IO.File.ReadAllLines(progress))
                            if (line.Trim().Length > 0) done.Add(line.Trim());
                }
                catch (Exception) { }
                // all starts true and turns false on any pending part that fails or throws; parts
                // skipped as already done do not count against it. Take zips a.zip and b.zip and
                // loose c.reg. If only b.zip fails in a first pass, a.zip and c.reg are recorded
                // and the pass returns false. The next pass tries only b.zip and, if that works,
                // writes the marker and returns true.
                bool all = true;
                // Zips are imported before loose .reg files, each group in the order the directory
                // listing gave.
                foreach (var item in zips.Select(z => new { Path = z, Zip = true })
                             .Concat(loose.Select(r => new { Path = r, Zip = false })))
                {
                    string part = System.IO.Path.GetFileName(item.Path);
                    if (done.Contains(part)) continue;
                    bool ok;
                    // A part that fails is not retried in this pass, but the loop goes on with the
                    // rest.
                    try { ok = item.Zip ? restoreZip(item.Path) : restoreReg(item.Path); }
                    catch (Exception) { ok = false; }
                    if (ok)
                    {
                        done.Add(part);
                        // If this write fails, the part still counts as done for this pass, but a
                        // later pass imports it again.
                        try { System.IO.File.AppendAllText(progress, part + Environment.NewLine); }
                        catch (Exception) { }
                    }
                    all = all && ok;
                }
                // The marker holds the UTC completion time in round-trip format. If writing it
                // fails, the folder stays listed, and a later undo finds every recorded part done
                // and writes the marker then.
                if (all)
                    try { System.IO.File.WriteAllText(marker, DateTime.UtcNow.ToString("o")); }
                    catch (Exception) { }
                return all;
            }
        }

        // A .reg saved next to the zips whose file name a zip already holds is left
        // out: the zip brings that one back already.
        private static string[] LooseRegFiles(string backup, string[] zips)
        {
            var loose = System.IO.Directory.GetFiles(backup, "*.reg");
            // With no zips nothing can cover a .reg, and with no .reg there is nothing to filter.
            if (loose.Length == 0 || zips.Length == 0) return loose;
            var zipped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string zip in zips)
                try
                {
                    // Only entry file names count, so a zip entry folder/HKCU.reg covers a loose
                    // HKCU.reg, ignoring case. A zip that cannot be opened covers nothing, and its
                    // .reg twins stay loose.
                    using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                        foreach (var entry in archive.Entries)
                            zipped.Add(System.IO.Path.GetFileName(entry.FullName));
                }
                catch (Exception) { }
            return loose.Where(r => !zipped.Contains(System.IO.Path.GetFileName(r))).ToArray();
        }

        // Held by a cleaning while it works on a scan folder. The file is not
        // shared while a cleaning holds it, so a restore that finds it stands
        // aside for that folder.
        public const string CleanLockName = "cleaning.lock";

        /// <summary>
        /// Opens the lock file with no sharing and DeleteOnClose, so disposing the returned stream
        /// removes the file and frees the folder for restores. Returns null when the file cannot be
        /// created, for instance while another holder has it open; a using block over null does
        /// nothing at its end.
        /// </summary>
        public static IDisposable HoldWhileCleaning(string scanFolder)
        {
            try
            {
                return new FileStream(System.IO.Path.Combine(scanFolder, CleanLockName),
                    FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1,
                    FileOptions.DeleteOnClose);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Tries to open the lock file exclusively. If that works, no cleaning holds it, and the
        /// probe closes it again at once; a sharing violation surfaces as IOException and counts as
        /// a cleaning in progress.
        /// </summary>
        private static bool CleanRunning(string scanFolder)
        {
            string path = System.IO.Path.Combine(scanFolder, CleanLockName);
            if (!System.IO.File.Exists(path)) return false;
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } return false; }
            catch (System.IO.IOException) { return true; }
            // The file vanishing between the exists-check and the open is a finished
            // cleaning, and one that cannot be checked either way is assumed not to
            // be running.
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Success is a result of 0 from the import.
        /// </summary>
        private static bool DefaultRestoreReg(string reg)
        {
            return ImportRegFile(reg) == 0;
        }

        // Only reached when no caller supplies one.
        private static bool DefaultRestore(string zip)
        {
            // A new instance with a logger that records nothing does the work; its constructor
            // also reads the backup folders, which this restore does not use.
            return new RegistryBackupService(new Services.Infrastructure.LoggerNoLog()).performRegistryRestore(zip);
        }

        /// <summary>
        /// Public and assignable, so replacing it changes every import in this class, for rescue
        /// undos and for performRegistryRestore alike. Both callers treat only a return of 0 from
        /// ExecuteRegistry as success.
        /// </summary>
        public static Func<string, int> ImportRegFile = reg =>
            new GenericFileScanUtils(new Services.Infrastructure.LoggerNoLog())
                .ExecuteRegistry("reg", RegImportArguments(reg),
                    System.Diagnostics.ProcessWindowStyle.Hidden);

        /// <summary>The keys a backup made by CreateBackupAsync exports.</summary>
        public static readonly string[] BackedUpKeys = { "HKEY_CURRENT_USER", @"HKEY_LOCAL_MACHINE\SOFTWARE" };

        /// <summary>
        /// Writes a key with all below it to a .reg file with reg export; 0 is success. Public and
        /// assignable like ImportRegFile.
        /// </summary>
        public static Func<string, string, int> ExportRegKey = (key, reg) =>
            new GenericFileScanUtils(new Services.Infrastructure.LoggerNoLog())
                .ExecuteRegistry("reg", "export \"" + key + "\" \"" + reg + "\" /y",
                    System.Diagnostics.ProcessWindowStyle.Hidden);

        /// <summary>
        /// Quotes the path so that a path with spaces reaches the import as one argument: C:\My
        /// Backups\a.reg becomes import "C:\My Backups\a.reg".
        /// </summary>
        public static string RegImportArguments(string regFile)
        {
            return "import \"" + regFile + "\"";
        }

        // Need a variant of performRegistryRestore with a safe FilePath - for a temporary one that does not
        // clash with others if executed at the same time
        public bool performRegistryRestore(string importFile)
        {
            // Uses the user's temp folder as the base for unzipping.
            return performRegistryRestore(importFile, null);
        }

        /// <summary>
        /// Unzips the archive into a new folder, imports every top-level .reg in it through
        /// ImportRegFile, then deletes the folder. A missing archive returns true, since nothing
        /// was tried. An import that returns nonzero or throws makes the result false, but the
        /// remaining files are still imported. An error while unzipping or removing the folder
        /// returns false.
        /// </summary>
        public bool performRegistryRestore(string importFile, string tempRoot)
        {
            try
            {
                bool success = true;
                if (File.Exists(importFile))
                {
                    ZipUtils zipManager = new ZipUtils(this._logger);

                    GenericFileScanUtils utils = new GenericFileScanUtils(this._logger);
                    
                    // Read Zip File containing registry export before restoring
                    string tempBase = tempRoot ?? utils.GetUserTempFolder();
                    // The folder name ends in the current millisecond, 0 to 999, as in
                    // szregimport417 under the base.
                    string tempFolderFile = Path.Combine(tempBase, "szregimport" + DateTime.Now.Millisecond);
                    Directory.CreateDirectory(tempFolderFile);
                    try { zipManager.UnZipFile(importFile, tempFolderFile); }
                    catch (Exception) { Directory.Delete(tempFolderFile, true); throw; }

                    // temporary folder with entries from file
                    DirectoryInfo RegEntriesFolder = new DirectoryInfo(tempFolderFile);
                        
                    // Only .reg files at the top of the unzipped folder are imported; any in
                    // subfolders are not.
                    FileInfo[] allFiles = RegEntriesFolder.GetFiles("*.reg", SearchOption.TopDirectoryOnly);
                    int creationFailures = 0;
                    foreach (FileInfo file in allFiles)
                    {
                        try
                        {
                            if (ImportRegFile(file.FullName) != 0) { creationFailures++; success = false; }
                        }
                        catch (Exception ex)
                        {
                            creationFailures++;
                            success = false;
                        }
                    }

                    // clean out the zip file and also removes the temporary folder
                    utils.DeleteAllFilesFromFolder(tempFolderFile, "*.*", true, false, true);
                    Directory.Delete(tempFolderFile, true);
                }

                return success;
            }
            catch (Exception ex)
            {                
                return false;
            }
        }

        /// <summary>
        /// Lists the direct subfolders of the app's local data folder whose names start with Scan_,
        /// each as an Automatic backup. Each entry's Id is the folder's full path, which
        /// DeleteBackupsAsync and RestoreBackupAsync later use as a path. When the base folder does
        /// not exist, the list is left as it was, not emptied.
        /// </summary>
        public void refreshBackupInformation()
        {
            GenericFileScanUtils fileScanUtils = new GenericFileScanUtils(this._logger);
            string documentBackupBaseFolder = System.IO.Path.Combine( fileScanUtils.GetUserLocalAppDataFolder(), "DraleRel");
            if (Directory.Exists(documentBackupBaseFolder))
            {
                // check for backups and add to the collection                    
                string[] backupFolders = System.IO.Directory.GetDirectories(documentBackupBaseFolder);
                
                this._backups.Clear();

                foreach (string backupFolder in backupFolders)
                {
                    DirectoryInfo backupDirInfo = new DirectoryInfo(backupFolder);
                    if (backupDirInfo.Name.StartsWith("Scan_"))
                    {
                        DateTime backupCreateDate = getBackupCreationTime(backupFolder);

                        RegistryBackupInfo backupInfo = new RegistryBackupInfo(backupFolder, backupCreateDate, RegistryBackupType.Automatic);
                        this._backups.Add(backupInfo);
                    }
                }
            }           
        }

        public async Task<IReadOnlyCollection<RegistryBackupInfo>> GetBackupsAsync()
        {
            await Task.Delay(10);
            // Clears first because refreshBackupInformation leaves the list untouched when the
            // base folder is missing, so this returns an empty list in that case.
            this._backups.Clear();
            refreshBackupInformation();
            // Returns the service's own list, not a copy, so later changes to it show through the
            // collection the caller holds.
            return this._backups;
        }

        public Task<RegistryBackupCreateResult> CreateBackupAsync(CancellationToken cancellationToken)
        {
            // A backup made here is a Scan_<Unix seconds> folder like the ones cleanings leave:
            // its Backup subfolder holds one zip of the exported keys, so it is listed, restored,
            // offered as a rescue entry and deleted like those. The cleaning lock keeps it out of
            // the rescue list until it is complete.
            return Task.Run<RegistryBackupCreateResult>(() =>
            {
                RegistryBackupInfo backupInfo = null;

                // indicate that backup process is starting
                this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, RegistryBackupProgressCode.InProgress));

                GenericFileScanUtils fileScanUtils = new GenericFileScanUtils(this._logger);
                string root = Path.Combine(fileScanUtils.GetUserLocalAppDataFolder(), "DraleRel");
                long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Two backups in one second take the next free number.
                while (Directory.Exists(Path.Combine(root, "Scan_" + seconds))) seconds++;
                string folder = Path.Combine(root, "Scan_" + seconds);
                string backup = Path.Combine(folder, "Backup");
                bool backupSuccess = false;
                try
                {
                    Directory.CreateDirectory(backup);
                    using (HoldWhileCleaning(folder))
                    {
                        var exports = new List<string>();
                        foreach (string key in BackedUpKeys)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            string reg = Path.Combine(backup, key.Replace('\\', '_') + ".reg");
                            if (ExportRegKey(key, reg) != 0 || !File.Exists(reg)) throw new IOException("the export of " + key + " failed");
                            exports.Add(reg);
                        }
                        using (var zip = System.IO.Compression.ZipFile.Open(Path.Combine(backup, "registry.zip"), System.IO.Compression.ZipArchiveMode.Create))
                            foreach (string reg in exports) System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(zip, reg, Path.GetFileName(reg));
                        foreach (string reg in exports) File.Delete(reg);
                    }
                    backupInfo = new RegistryBackupInfo(folder, getBackupCreationTime(folder), RegistryBackupType.Automatic);
                    this._backups.Add(backupInfo);
                    backupSuccess = true;
                }
                catch (Exception ex)
                {
                    // Nothing half-made is left behind; a cancel ends the task as cancelled.
                    _logger.Error("[CreateBackupAsync] " + ex.Message);
                    try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (Exception) { }
                    if (ex is OperationCanceledException) throw;
                }
                this.Notify(new RegistryBackupProgressInfo(backupInfo, 0, 1, backupSuccess ? RegistryBackupProgressCode.Idle : RegistryBackupProgressCode.Failed));

                // return the result
                return new RegistryBackupCreateResult(backupInfo, backupSuccess);
            }, cancellationToken);            
        }

        /// <summary>
        /// One generator, shared by all instances.
        /// </summary>
        static System.Random RandomGenerator = new System.Random();

        /// <summary>
        /// Each Id is treated as a folder path and removed with all its files; a failure records an
        /// error for that Id and leaves its entry in the list. backupsToDelete is copied first, so
        /// the service's own list from GetBackupsAsync can be passed while entries leave it. An
        /// empty sequence sends no notices and reports 0 deleted.
        /// </summary>
        public Task<RegistryBackupDeleteResult> DeleteBackupsAsync(IEnumerable<RegistryBackupInfo> backupsToDelete)
        {
            backupsToDelete = backupsToDelete.ToList();
            return Task.Run(async () =>
            {
                List<RegistryBackupDeleteError> errors = new List<RegistryBackupDeleteError>();

                for (int iCounter = 0; iCounter < backupsToDelete.Count(); iCounter++)
                {
                    // remove a single backup - first finding it
                    string backupToDeleteId = backupsToDelete.ElementAt(iCounter).Id;
                    
                    // This is null when the Id is not in the list. The notices then carry null and
                    // the Remove below finds nothing, but the folder is still deleted.
                    RegistryBackupInfo backuptoDeleteInfo = this._backups.FirstOrDefault(b => b.Id == backupToDeleteId);

                    Notify(new RegistryBackupProgressInfo(backuptoDeleteInfo, 1, 
                        backupsToDelete.Count(), RegistryBackupProgressCode.InProgress));
                    
                    GenericFileScanUtils fileScanUtils = new GenericFileScanUtils(this._logger);

                    // parameter for file scan
                    bool fileScanSuccess = true;

                    // remove files from the backup location for backupToDeleteId
                    try
                    {                       
                        fileScanUtils.DeleteAllFilesFromFolder(backupToDeleteId, "*.*", true, false, true);
                        Directory.Delete(backupToDeleteId, true);
                    }
                    catch (Exception ex)
                    {
                        fileScanSuccess = false;
                    }

                    await Task.Delay(100);

                    if (fileScanSuccess)
                    {
                        this._backups.Remove(backuptoDeleteInfo);
                    }
                    else
                    {
                        errors.Add(new RegistryBackupDeleteError(backupToDeleteId));
                    }

                    Notify(new RegistryBackupProgressInfo(backuptoDeleteInfo, iCounter,
                            backupsToDelete.Count(), fileScanSuccess ? RegistryBackupProgressCode.Idle : RegistryBackupProgressCode.Failed));
                }

                // The deleted count is the number asked for minus the failures: 3 asked with 1
                // failing gives 2.
                return new RegistryBackupDeleteResult(backupsToDelete.Count() - errors.Count(), errors);
            });
        }

        /// <summary>
        /// Imports every zip in the folder's Backup subfolder through performRegistryRestore. Loose
        /// .reg files there are not imported here, and no restored.txt marker is written. A missing
        /// Backup folder makes GetFiles throw, and the method returns a logged failure.
        /// </summary>
        public Task<RegistryBackupRestoreResult> RestoreBackupAsync(RegistryBackupInfo backupInfo)
        {
            return Task.Run<RegistryBackupRestoreResult>(
                () =>
                {
                    try
                    {
                        // assume it works until a task fails
                        bool restoreSuccess = true;

                        // indicate that backup process is starting
                        this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, RegistryBackupProgressCode.InProgress));

                        // locate all .ZIP files from the backupPath where the backup information is saved
                        DirectoryInfo backupDirInfo = new DirectoryInfo(Path.Combine(backupInfo.Id, "Backup"));
                        
                        // all zip - restore each of them
                        FileInfo[] files = backupDirInfo.GetFiles("*.zip", SearchOption.TopDirectoryOnly);

                        // take all zip files in backup folder and restore the registry keys, one by one
                        foreach (FileInfo file in files)
                        {
                            // &= evaluates the call every time, so a failed zip does not stop the
                            // later ones.
                            restoreSuccess &= performRegistryRestore(file.FullName);
                        }

                        // indicate that backup process is completed with success/failure
                        this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, restoreSuccess ? RegistryBackupProgressCode.Idle : RegistryBackupProgressCode.Failed));

                        // return the result
                        return new RegistryBackupRestoreResult(backupInfo, restoreSuccess);
                    }
                    catch (Exception ex)
                    {
                        // return the result - in ERROR State
                        _logger.Error(ex.ToString());
                        return new RegistryBackupRestoreResult(backupInfo, false);
                    }
                });
        }


        /// <summary>
        /// Entries for the Scan_ folders as last read from disk, plus any that CreateBackupAsync
        /// added since.
        /// </summary>
        private readonly List<RegistryBackupInfo> _backups;
        private readonly ILog _logger;
        // One restore at a time.
        private static readonly object _undoLock = new object();
    }
}
