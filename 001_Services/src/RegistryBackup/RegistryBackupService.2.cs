/*
 * Finds registry backups on disk, restores or deletes them, and reports progress to observers
 * through Notify. Backups are subfolders whose names start with "Scan_" inside a fixed folder
 * under the user's local application data; each folder's full path serves as the backup Id, and
 * the second underscore-separated part of its name is read as a Unix timestamp. Restoring unzips
 * each .zip in the backup's Backup subfolder into a temporary folder and runs reg import on every
 * .reg file found there. The _backups list is rebuilt from disk at construction and on each
 * GetBackupsAsync, while create and delete also edit it from thread pool tasks.
 */
namespace Services.RegistryBackup
{
    using Services.Infrastructure;
    using Services.Interfaces;
    using Services.Models.RegistryBackup;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class RegistryBackupService : ObservableBase<RegistryBackupProgressInfo>, IRegistryBackupService
    {
        private static Random RandomGenerator = new Random();

        private readonly List<RegistryBackupInfo> _backups;

        private readonly ILog _logger;

        public RegistryBackupService(ILog logger)
        {
            _logger = logger;
            _backups = new List<RegistryBackupInfo>();
            _backups.Clear();
            // Fills the list from disk right away; when the backup folder does not exist the list
            // stays empty.
            refreshBackupInformation();
        }

        public DateTime getBackupCreationTime(String backupName)
        {
            // DateTime.MinValue stands for an unknown time and is what the caller gets whenever no
            // time can be found.
            DateTime backupTime = DateTime.MinValue;
            try
            {
                DirectoryInfo backupFolder = new DirectoryInfo(backupName);
                GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
                // Example: "Scan_1500000000" splits into "Scan" and "1500000000", and the second
                // part goes to ConvertFromUnixTimestamp. A name without an underscore returns
                // MinValue. A part that is not a number makes Int64.Parse throw, the outer catch
                // swallows it, and MinValue is returned without trying the creation time.
                String[] folderNameParts = backupFolder.Name.Split(new char[] { '_' });
                if (folderNameParts.Length > 1)
                {
                    backupTime = genericFileScanUtils.ConvertFromUnixTimestamp(Int64.Parse(folderNameParts[1]));
                    if (backupTime == DateTime.MinValue)
                    {
                        // Try another way to obtain creation time
                        try
                        {
                            // Used only when the timestamp conversion itself yields MinValue.
                            backupTime = backupFolder.CreationTime;
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception) { }
            return backupTime;
        }

        //This method restores backup registry information
        public bool performRegistryRestore(String importFile)
        {
            // Returns true when the zip file does not exist, because nothing is imported and
            // result starts true. Any failed .reg import sets result to false, and any other
            // exception, including one from unzipping or cleanup, returns false.
            try
            {
                bool result = true;

                if (File.Exists(importFile))
                {
                    ZipUtils zipUtility = new ZipUtils(_logger);
                    GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);

                    //copy the backup file to temporary location
                    String baseDirectory = genericFileScanUtils.GetUserTempFolder();

                    //Create a directory name
                    String strTempFolderName = @"\szregimport"+DateTime.Now.Millisecond;

                    //Make the full backup path
                    String backupTempDirectory = baseDirectory + strTempFolderName;

                    // Create a new folder
                    Directory.CreateDirectory(backupTempDirectory);
                    // The finally removes the temporary folder whether unzipping and importing
                    // succeed or throw; an exception raised during that cleanup is caught below
                    // and turns the result into false.
                    try
                    {

                    // Unzip the backup file
                    zipUtility.UnZipFile(importFile, backupTempDirectory);

                    //Now prepare the unzipped file
                    DirectoryInfo di = new DirectoryInfo(backupTempDirectory);
                    // Only .reg files at the top of the unzipped folder are imported; files in
                    // subfolders are skipped.
                    FileInfo[] importFileInformation = di.GetFiles("*.reg", SearchOption.TopDirectoryOnly);

                    //Now process each file
                    int failedimports = 0;
                    foreach (FileInfo fileInfo in importFileInformation)
                    {

                        try
                        {
                            // Runs reg import on a quoted path built from the temporary folder and
                            // the file's string form. A nonzero exit code or an exception marks a
                            // failure, but the loop goes on with the remaining files.
                            if (genericFileScanUtils.ExecuteRegistry("reg",
                                                                     "import \"" + backupTempDirectory + @"\" +
                                                                     fileInfo + "\"", ProcessWindowStyle.Hidden) != 0)
                            {
                                failedimports++;
                                result = false;
                            }
                        }
                        catch (Exception)
                        {
                            failedimports++;
                            result = false;
                        }
                    }
                    }
                    finally
                    {
                        //Done now delete the directory
                        genericFileScanUtils.DeleteAllFilesFromFolder(backupTempDirectory, "*.*", true, false, true);
                        Directory.Delete(backupTempDirectory, true);
                    }
                }
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the list from the "Scan_" subfolders and types every entry as Automatic. The
        /// list is cleared only when the backup folder exists, so with no folder it keeps whatever
        /// it already held.
        /// </summary>
        public void refreshBackupInformation()
        {
            GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
            String backupFolderPath = Path.Combine(genericFileScanUtils.GetUserLocalAppDataFolder(), "SpyZooka");
            if (Directory.Exists(backupFolderPath))
            {
                String[] scanBackupDirectories = Directory.GetDirectories(backupFolderPath);
                _backups.Clear();
                foreach (String backupName in scanBackupDirectories)
                {
                    DirectoryInfo backupFolder = new DirectoryInfo(backupName);
                    // Case-sensitive prefix test on the folder's own name, not on its full path.
                    if (backupFolder.Name.StartsWith("Scan_"))
                    {
                        RegistryBackupInfo backupInformation = new RegistryBackupInfo(backupName,
                                                                                      getBackupCreationTime(backupName),
                                                                                      RegistryBackupType.Automatic);
                        _backups.Add(backupInformation);
                    }
                }
            }
        }

        public async Task<IReadOnlyCollection<RegistryBackupInfo>> GetBackupsAsync()
        {
            await Task.Delay(10);

            // Cleared here because refreshBackupInformation leaves the list untouched when the
            // backup folder is missing.
            _backups.Clear();
            refreshBackupInformation();

            // Returns the live list rather than a copy, so a reference kept by the caller reflects
            // later refreshes, creates and deletes.
            return _backups;
        }

        public Task<RegistryBackupCreateResult> CreateBackupAsync(CancellationToken cancellationToken)
        {
            // Writes nothing to disk: after the delay a coin flip decides success, and on success
            // an entry is added whose Id is a GUID rather than a folder path. The next
            // GetBackupsAsync drops that entry, because it rebuilds the list from disk.
            return Task.Run(async () =>
            {
                RegistryBackupInfo backupInfo = null;
                this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, RegistryBackupProgressCode.InProgress));

                await Task.Delay(1000, cancellationToken);

                var result = RandomGenerator.Next(2) > 0;
                if (result)
                {
                    backupInfo = new RegistryBackupInfo(Guid.NewGuid().ToString(), DateTime.Now, RegistryBackupType.Automatic);
                    _backups.Add(backupInfo);
                }

                this.Notify(new RegistryBackupProgressInfo(backupInfo, 0, 1, result ? RegistryBackupProgressCode.Success : RegistryBackupProgressCode.Fail));
                return new RegistryBackupCreateResult(backupInfo, result);

            }, cancellationToken);
        }

        public Task<RegistryBackupDeleteResult> DeleteBackupsAsync(IEnumerable<RegistryBackupInfo> backupsToDelete)
        {
            backupsToDelete = backupsToDelete.ToList();
            return Task.Run(async () =>
            {
                var errors = new List<RegistryBackupDeleteError>();
                for (var i = 0; i < backupsToDelete.Count(); i++)
                {
                    var backupToDeleteId = backupsToDelete.ElementAt(i).Id;
                    // Falls back to the caller's own object when the Id is not in the list, so an
                    // unknown Id does not throw here.
                    var backuptoDeleteInfo = _backups.FirstOrDefault(b => b.Id == backupToDeleteId) ?? backupsToDelete.ElementAt(i);
                    this.Notify(new RegistryBackupProgressInfo(
                        backuptoDeleteInfo,
                        1,
                        backupsToDelete.Count(),
                        RegistryBackupProgressCode.InProgress));


                    //Now remove the folder
                    GenericFileScanUtils genericFileScanUtils = new GenericFileScanUtils(_logger);
                    bool result = true;
                    try
                    {
                        // The Id is used as a folder path: files are cleared first and the folder
                        // is then deleted recursively. Any exception records this Id as an error
                        // without stopping the loop.
                        genericFileScanUtils.DeleteAllFilesFromFolder(backupToDeleteId, "*.*", true, false, true);
                        Directory.Delete(backupToDeleteId, true);
                    }
                    catch (Exception)
                    {
                        result = false;
                    }

                    await Task.Delay(100);


                    if (result)
                    {
                        _backups.Remove(backuptoDeleteInfo);
                    }
                    else
                    {
                        errors.Add(new RegistryBackupDeleteError(backupToDeleteId));
                    }

                    // Zero-based index, so three items report 0, 1 and 2 of 3.
                    this.Notify(new RegistryBackupProgressInfo(
                        backuptoDeleteInfo,
                        i,
                        backupsToDelete.Count(),
                        result ? RegistryBackupProgressCode.Success : RegistryBackupProgressCode.Fail
                    ));
                }

                return new RegistryBackupDeleteResult(
                    backupsToDelete.Count() - errors.Count(),
                    errors
                );
            });
        }

        public Task<RegistryBackupRestoreResult> RestoreBackupAsync(RegistryBackupInfo backupInfo)
        {
            // Runs on a thread pool task, searches Id + "\Backup" for .zip files and passes each
            // one to performRegistryRestore.
            return Task.Run(() =>
            {
                try
                {
                    bool result = true;
                    this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, RegistryBackupProgressCode.InProgress));

                    //Now get the registry file names
                    DirectoryInfo backupInformationDirectory = new DirectoryInfo(backupInfo.Id + "\\Backup");
                    FileInfo[] backupFiles = backupInformationDirectory.GetFiles("*.zip", SearchOption.TopDirectoryOnly);
                    foreach (FileInfo individualBackup in backupFiles)
                    {
                        // &= always evaluates the call, so every zip is attempted and a single
                        // failure makes the whole result false; with no zips the result stays
                        // true.
                        result &= performRegistryRestore(individualBackup.FullName);
                    }

                    this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, result ? RegistryBackupProgressCode.Success : RegistryBackupProgressCode.Fail));
                    return new RegistryBackupRestoreResult(backupInfo, result);
                }
                catch (Exception e)
                {
                    // An exception here, such as a missing Backup folder, is logged and gives a
                    // false result, and observers get no Success or Fail notice after the
                    // InProgress one.
                    _logger.Error(e.ToString());
                }
                return new RegistryBackupRestoreResult(backupInfo, false);
            });
        }
    }
}
