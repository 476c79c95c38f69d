/*
 * Finds junk files and either removes or lists them, and resolves the user folders that scans
 * start from. DeleteAllFilesFromFolder and GetAllFilesFromFolder check the folder's ACL with
 * HasAccess, map the path through CustomPathMappingTable, enumerate with CustomGetFiles (a bounded
 * FileWalk with JunkSafety exclusions) and filter by extension, then delete, count in a dry run,
 * or build FileFix items. folderSize is per-instance state that each DeleteAllFilesFromFolder call
 * resets, so one instance should not serve concurrent scans. The static CURRENT_USER redirects the
 * folder getters to another profile.
 */
#region usings

using Services.Infrastructure;
using Services.Interfaces;
using Services.Models;
using Services.Utils;
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Threading;

#endregion

namespace Services
{
    public class GenericFileScanUtils
    {
        #region File Analyzer

        private readonly ILog _logger;

        /// <summary>
        /// Holds the bytes of the files deleted, or counted in a dry run, by the most recent
        /// DeleteAllFilesFromFolder call on this instance. GetAllFilesFromFolder never changes it.
        /// </summary>
        public long folderSize;

        public GenericFileScanUtils(ILog logger)
        {
            _logger = logger;
            folderSize = 0;
        }

        /// <summary>
        /// Returns the CompanyName from the file's version resource. It returns N/A for a null,
        /// empty or missing path, a blank company name, or any read failure.
        /// </summary>
        public String getFilePublisher(String path)
        {
            String publisher = "";
            try
            {
                if (path != "" && File.Exists(path))
                {
                    publisher = FileVersionInfo.GetVersionInfo(path).CompanyName;
                    if (publisher == null || publisher.Length == 0)
                    {
                        publisher = "N/A";
                    }
                }
                else
                {
                    publisher = "N/A";
                }
            }
            catch (Exception)
            {
                publisher = "N/A";
            }
            return publisher;
        }

        /// <summary>
        /// Follows the same rules as getFilePublisher but reads FileVersion. It returns N/A when
        /// the path is null, empty or missing, the version is blank, or reading fails.
        /// </summary>
        public String getFileVersion(String path)
        {
            String version = "N/A";
            try
            {
                if (path != "" && File.Exists(path))
                {
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                    version = (((info.FileVersion != null) && (info.FileVersion.ToString().Length > 0)) ? info.FileVersion : "N/A");
                }
                return version;
            }
            catch (Exception)
            {
                return "N/A";
            }
        }

        /// <summary>
        /// Counts whole seconds from 1970-01-01 to the local clock time, floored. Because
        /// DateTime.Now is local, the count includes the local UTC offset.
        /// </summary>
        public double UnixTimeNow()
        {
            var epoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Math.Floor((DateTime.Now - epoch).TotalSeconds);
        }

        /// <summary>
        /// Adds the seconds to 1970-01-01; for example, 86400 gives 1970-01-02 00:00. A value that
        /// would leave the DateTime range makes AddSeconds throw, and the epoch itself is returned
        /// instead.
        /// </summary>
        public DateTime ConvertFromUnixTimestamp(double timestamp)
        {
            var origin = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            try
            {
                origin = origin.AddSeconds(timestamp);
            }
            catch (Exception)
            {
            }

            return origin;
        }

        #endregion

        #region Default Directories

        /// <summary>
        /// Returns the parent of the System folder, so C:\Windows\System32 gives C:\Windows. A
        /// failure is sent to the crash reporter as a warning, logged, and yields an empty string.
        /// </summary>
        public string GetWindowsFolder()
        {
            try
            {

                return Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.System)).ToString();
            }
            catch (Exception e)
            {
                CrashReporter.Report(e, ErrorLevel.Warning);
                _logger.Error("[GetWindowsFolder] Error exception=" + e.Message);
                return "";
            }
        }


        /// <summary>
        /// With no CURRENT_USER, uses the process's own temp path. When CURRENT_USER names an
        /// existing profile, builds its AppData\Local\Temp. A profile that is set but missing gives
        /// an empty string, which callers must treat as no folder.
        /// </summary>
        public string GetUserTempFolder()
        {
            try
            {
                if (String.IsNullOrEmpty(CURRENT_USER))
                {
                    var temp = System.IO.Path.GetTempPath();
                    // GetTempPath ends with a separator, so dropping the last character turns
                    // C:\Temp\ into C:\Temp.
                    return temp.Substring(0, temp.Length - 1);
                }
                else if (Directory.Exists(CURRENT_USER))
                {
                    return Path.Combine(CURRENT_USER, "AppData\\Local\\Temp");
                }
                else
                {
                    return "";
                }
            }
            catch (Exception e)
            {
                _logger.Error("[GetUserTempFolder] Error exception=" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Holds the profile directory whose folders the getters return; empty means the user
        /// running the process. Being static, it changes the result of every instance at once.
        /// </summary>
        public static string CURRENT_USER = "";

        /// <summary>
        /// Follows the GetUserTempFolder pattern: the current user's Local AppData, or
        /// CURRENT_USER\AppData\Local, or empty when that profile does not exist.
        /// </summary>
        public string GetUserLocalAppDataFolder()
        {
            try
            {
                if (String.IsNullOrEmpty(CURRENT_USER))
                {
                    return Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData);
                }
                else if (Directory.Exists(CURRENT_USER))
                {
                    return Path.Combine(CURRENT_USER, "AppData\\Local");
                }
                else
                {
                    return "";
                }

            }
            catch (Exception e)
            {
                _logger.Error("[GetUserLocalAppDataFolder] Error exception=" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// Returns the Roaming AppData of the current user or of CURRENT_USER, or empty when the
        /// given profile does not exist.
        /// </summary>
        public string GetUserAppDataFolder()
        {
            try
            {
                if (String.IsNullOrEmpty(CURRENT_USER))
                {
                    return Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData);
                }
                else if (Directory.Exists(CURRENT_USER))
                {
                    return Path.Combine(CURRENT_USER, "AppData\\Roaming");
                }
                else
                {
                    return "";
                }
            }
            catch (Exception e)
            {
                _logger.Error("[GetUserAppDataFolder] Error exception=" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// ProgramData is machine-wide, so CURRENT_USER does not apply here.
        /// </summary>
        public string GetProgramDataFolder()
        {
            try
            {
                return Environment.GetFolderPath(
                    Environment.SpecialFolder.CommonApplicationData);
            }
            catch (Exception e)
            {
                _logger.Error("[GetProgramDataFolder] Error exception=" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// CURRENT_USER is already a profile directory, so it is returned as it is.
        /// </summary>
        public string GetUserProfileFolder()
        {
            try
            {
                if (String.IsNullOrEmpty(CURRENT_USER))
                {
                    return Environment.GetFolderPath(
                        Environment.SpecialFolder.UserProfile);
                }
                else if (Directory.Exists(CURRENT_USER))
                {
                    return CURRENT_USER;
                }
                else
                {
                    return "";
                }
            }
            catch (Exception e)
            {
                _logger.Error("[GetUserProfileFolder] Error exception=" + e.Message);
                return "";
            }
        }
        #endregion

        #region File Utils

        /// <summary>
        /// The world SID is translated to its account name once, on first use. Translating it,
        /// instead of writing a fixed name, keeps the Everyone comparison in HasAccess right on
        /// systems in other languages.
        /// </summary>
        private static readonly Lazy<NTAccount> _everyone = new Lazy<NTAccount>(() =>
            new SecurityIdentifier(WellKnownSidType.WorldSid, null).Translate(typeof(NTAccount)) as NTAccount);

        /// <summary>
        /// Only directories are checked; a path that is not an existing directory returns false.
        /// Explicit and inherited rules are read in order as account names, and the first decisive
        /// rule wins: a Deny for Everyone, or any rule naming user exactly. If no rule decides,
        /// access is assumed. Allow rules for Everyone and rules for the user's groups do not end
        /// the loop.
        /// </summary>
        public bool HasAccess(string path, string user)
        {
            var everyone = _everyone.Value;
            var hasAccess = false;
            if (Directory.Exists(path))
            {
                hasAccess = true; //By default true will be set
                foreach (
                    FileSystemAccessRule ar in
                    Directory.GetAccessControl(path).GetAccessRules(true, true, typeof(NTAccount)))
                {
                    // For user DOMAIN\name with the rules Everyone Allow followed by DOMAIN\name
                    // Deny, the first rule is passed over and the second returns false.
                    if (ar.IdentityReference.Value == everyone.ToString()
                        && (ar.AccessControlType == AccessControlType.Deny))
                    {
                        hasAccess = false; //Deny has higher preference, break from here
                        break;
                    }
                    if (ar.IdentityReference.Value == user)
                    {
                        if (ar.AccessControlType != AccessControlType.Deny)
                        {
                            hasAccess = true;
                            break;
                        }
                        else
                        {
                            hasAccess = false; //Deny has higher preference, break from here
                            break;
                        }
                    }
                }
            }
            return hasAccess;
        }


        /// <summary>
        ///     Files last written longer ago than this are not probed for locks.
        /// </summary>
        public static TimeSpan LockedCheckMaxAge = TimeSpan.FromDays(1);

        /// <summary>
        ///     Max. number of lock probes in one folder. Beyond it files pass
        ///     without the probe, so a single cache scan stays bounded.
        /// </summary>
        public static int MaxLockedChecksPerFolder = 2000;

        /// <summary>
        ///     True if the file may be listed: old files and files past the probe
        ///     limit pass without a probe, all others only when they are not locked.
        /// </summary>
        private bool PassesLockedCheck(FileInfo file, ref int checks)
        {
            DateTime newest;
            try
            {
                newest = file.LastWriteTimeUtc;
            }
            catch (Exception)
            {
                // A write time that cannot be read counts as just written, so the file is probed
                // instead of passing unchecked.
                newest = DateTime.UtcNow;
            }
            // Only recently written files can be "in use"; older ones pass without the probe.
            if (newest < DateTime.UtcNow - LockedCheckMaxAge || checks >= MaxLockedChecksPerFolder)
                return true;
            // checks is shared by reference across one folder's loop. A file written an hour ago
            // uses one of the 2000 probes, while a file written three days ago uses none. A file
            // reported locked is left out.
            checks += 1;
            return !FileWalk.WithTimeout(() => IsFileLockedEx(file.FullName), true, file.FullName);
        }

        /// <summary>
        ///     True once the current category's time budget is spent; the folder is
        ///     then marked as timed out and skipped.
        /// </summary>
        private bool BudgetSpent(string where)
        {
            // Without a current rule category, the Junk Files budget applies.
            var category = FileWalk.RuleCategory ?? "Junk Files";
            if (!FileWalk.CategoryExpired(category)) return false;
            // Marks the category as timed out at this folder and tells the watchdog to skip the
            // folder's short name, giving "too many files" as the reason.
            FileWalk.MarkTimedOut(category, where);
            ScanWatchdog.Skip(CategoryScope.ShortName(where), "too many files");
            return true;
        }

        /// <summary>
        /// Deletes, or in a dry run only counts, the files under Path that match Ext and returns
        /// how many; folderSize gets their bytes. Ignored paths, files newer than minAge and, when
        /// lockedFilesCheck is set, locked files are skipped. The count is partial when cancelled
        /// or when a dry run's budget runs out, and any unexpected failure returns 0.
        /// </summary>
        public uint DeleteAllFilesFromFolder(string Path, string Ext, bool includeSubDirs, bool dryRun,
            bool lockedFilesCheck, CancellationToken cancellationToken, TimeSpan? minAge = null)
        {
            try
            {
                uint deleted = 0;
                var liveChecks = 0;
                var liveFolder = 0;
                folderSize = 0;
                string currentUserName;
                using (var identity = WindowsIdentity.GetCurrent())
                    currentUserName = identity.Name;
                var mappingTable = new CustomPathMappingTable(_logger);
                var startTicks = Environment.TickCount;

                var ignorelist = RegistryUtils.GetIgnoredFilesSettings(true);

                if (Directory.Exists(Path))
                {
                    // Access is checked on the mapped path, while Directory.Exists and the ignore
                    // list use Path as given.
                    var access = HasAccess(mappingTable.getCustomPath(Path), currentUserName);
                    if (!access)
                    {
                        _logger.Error("[DeleteAllFilesFromFolder] Access denied to path=" + Path);
                        return deleted;
                    }

                    // A folder whose own lower-cased path is in the ignore list is skipped as a
                    // whole.
                    if (ignorelist.Contains(Path.ToLower()))
                        //Ignore the file as the path is set to ignore a file
                        return 0;

                    var directories = new DirectoryInfo(Path);
                    var files = new FileInfo[] { };
                    //get all the files in current directory and all subdirectories
                    try
                    {
                        // Enumeration also runs on the mapped path. Any failure while listing ends
                        // the call and returns the count so far, which is 0 at this point.
                        files =
                            CustomGetFiles(mappingTable.getCustomPath(Path), includeSubDirs, Ext, cancellationToken)
                                .ToArray();
                    }
                    catch (Exception exc)
                    {
                        _logger.Error("[DeleteAllFilesFromFolder] Get Files exception=" + exc.Message);
                        return deleted;
                    }



                    if (files == null)
                        return deleted;

                    List<FileInfo> filesToBeRemoved = new List<FileInfo>();

                    // For any pattern other than *.*, the listed files are narrowed to an exact,
                    // case-insensitive extension match.
                    if (Ext != "*.*")
                    {
                        string rawExt = Ext.Replace("*", "");
                        
                        // *.tmp becomes .tmp, splits into an empty part and tmp, and stays .tmp.
                        // *. becomes ., splits into two empty parts and turns into an empty
                        // string, which matches files without an extension, because their
                        // FileInfo.Extension is empty.
                        var extensionParts = rawExt.Split('.');

                        if (extensionParts.Length == 2) {
                            if (extensionParts[1] == "") {
                                rawExt = "";
                            } else {
                                rawExt = '.' + extensionParts[1];
                            }
                        }


                        var filtered = files.Where(f => f.Extension.ToLower() == rawExt.ToLower());
                        foreach (FileInfo filteredFile in filtered)
                        {
                            filesToBeRemoved.Add(filteredFile);
                        }
                    }
                    else
                    {
                        filesToBeRemoved = files.ToList();
                    }

                    // The minAge and ignore-list checks come first, so skipped files never reach
                    // the lock probe, the delete or the counters. Their continue also bypasses the
                    // pause, cancel and budget checks at the end of the loop. With a minAge of two
                    // days, for example, a file touched yesterday is kept.
                    foreach (var file in filesToBeRemoved)
                    {
                        // Recent files are kept.
                        if (minAge.HasValue && Utils.JunkSafety.NewestTime(file) > DateTime.UtcNow - minAge.Value)
                            continue;

                        //What if this is a file yet to be ignored?
                        if (ignorelist.Contains(file.FullName.ToLower()))
                            //Ignore the file as the path is set to ignore a file
                            continue;

                        try
                        {
                            // A real delete probes every file for a lock, with no age or count
                            // limit. The dry run below uses PassesLockedCheck, which lets old
                            // files and files past the probe limit through.
                            if (!dryRun)
                            {
                                if (lockedFilesCheck)
                                {
                                    var locked = FileWalk.WithTimeout(() => IsFileLockedEx(file.FullName), true, file.FullName); // bounded at a stat-class probe
                                    if (!locked)
                                    {
                                        try
                                        {
                                            var length = file.Length;
                                            File.Delete(file.FullName);
                                            folderSize += length;
                                            deleted++;
                                        }
                                        catch (Exception exc)
                                        {
                                            _logger.Error("[DeleteAllFilesFromFolder] Delete exception=" + exc.Message);
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        var length = file.Length;
                                        File.Delete(file.FullName);
                                        folderSize += length;
                                        deleted++;
                                    }
                                    catch (Exception exc)
                                    {
                                        _logger.Error("[DeleteAllFilesFromFolder] Delete exception=" + exc.Message);
                                    }
                                }
                            }
                            else
                            {
                                if (lockedFilesCheck)
                                {
                                    // The dry run shares liveChecks across the whole folder, so at
                                    // most MaxLockedChecksPerFolder files are probed.
                                    if (PassesLockedCheck(file, ref liveChecks))
                                    {
                                        folderSize += file.Length;
                                        deleted++;
                                    }
                                }
                                else
                                {
                                    folderSize += file.Length;
                                    deleted++;
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            _logger.Error("[DeleteAllFilesFromFolder] Error exception=" + exc.Message);
                        }

                        // Pause gate.
                        ScanPauseGate.WaitWhilePaused();

                        // Cooperative cancellation — the toolbar Stop flag is honoured
                        // here instead of waiting until the next top-level scan starts.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            // Returns the partial count; files already deleted stay deleted.
                            return deleted;
                        }

                        // Soft budget: a dry run stops between files once its
                        // category's time share is gone.
                        if (dryRun && ++liveFolder % 256 == 0 && BudgetSpent(Path))
                            return deleted;
                    }
                }
                else
                {
                    // A folder that does not exist is only logged, and the count stays 0.
                    _logger.Error("[DeleteAllFilesFromFolder] Invalid path=" + Path);
                }

                _ = Environment.TickCount;

                return deleted;
            }
            catch (Exception exc)
            {
                _logger.Error("[DeleteAllFilesFromFolder] Error exception=" + exc.Message);
                return 0;
            }
        }

        /// <summary>
        /// Variant without a token: it uses no ignore list and no minAge, has no pause or cancel
        /// checks, and lock-probes every file in both modes. For a real delete, it first adds an
        /// Allow rule for the current user to the folder's ACL, before the access check runs.
        /// </summary>
        public uint DeleteAllFilesFromFolder(string Path, string Ext, bool includeSubDirs, bool dryRun, bool lockedFilesCheck)
        {
            try
            {
                string currentUserName;
                using (var identity = WindowsIdentity.GetCurrent())
                    currentUserName = identity.Name;
                var mappingTable = new CustomPathMappingTable(_logger);
                uint deleted = 0;
                folderSize = 0;
                var startTicks = Environment.TickCount;

                if (Directory.Exists(Path))
                {
                    if (!dryRun)
                    {
                        // If changing the ACL throws, the outer catch returns 0 and no file is
                        // touched.
                        AddDirectorySecurity(Path, FileSystemRights.Write, AccessControlType.Allow);
                    }

                    var access = HasAccess(mappingTable.getCustomPath(Path), currentUserName);
                    if (!access)
                    {
                        _logger.Error("[DeleteAllFilesFromFolder] Access denied to path=" + Path);
                        return deleted;
                    }

                    var directories = new DirectoryInfo(Path);
                    var files = new FileInfo[] { };
                    //get all the files in current directory and all subdirectories
                    try
                    {
                        files =
                            CustomGetFiles(mappingTable.getCustomPath(Path), includeSubDirs, Ext)
                                .ToArray();
                    }
                    catch (Exception exc)
                    {
                        _logger.Error("[DeleteAllFilesFromFolder] Get Files exception=" + exc.Message);
                        return deleted;
                    }

                    if (files == null)
                        return deleted;

                    List<FileInfo> filesToBeRemoved = new List<FileInfo>();

                    if (Ext != "*.*")
                    {
                        // Here the pattern only loses its asterisks, so *.tmp matches .tmp. Unlike
                        // the overload above, *. is not turned into an empty extension.
                        string rawExt = Ext.Replace("*", "");
                        
                        var filtered = files.Where(f => f.Extension.ToLower() == rawExt.ToLower());
                        foreach (FileInfo filteredFile in filtered)
                        {
                            filesToBeRemoved.Add(filteredFile);
                        }
                    }
                    else
                    {
                        filesToBeRemoved = files.ToList();
                    }

                    foreach (var file in filesToBeRemoved)
                    {
                        try
                        {
                            if (!dryRun)
                            {
                                var locked = FileWalk.WithTimeout(() => IsFileLockedEx(file.FullName), true, file.FullName); // bounded at a stat-class probe
                                // Locked files are skipped without any log entry.
                                if (!locked)
                                {
                                    //reset Attributes to Normal, so that file gets deleted
                                    file.Attributes = FileAttributes.Normal;

                                    var fp = new PermissionSet(PermissionState.None);
                                    //Reset Path and Permission
                                    try
                                    {
                                        var fReadPerm =
                                            new FileIOPermission(FileIOPermissionAccess.Write, file.FullName);
                                        fp.AddPermission(fReadPerm);
                                    }
                                    catch (Exception exc)
                                    {
                                        _logger.Error("[DeleteAllFilesFromFolder] Reset permissions exception=" + exc.Message);
                                    }

                                    //Try file delete
                                    try
                                    {
                                        var length = file.Length;
                                        File.Delete(file.FullName);
                                        folderSize += length;
                                        deleted++;
                                    }
                                    catch (Exception exc)
                                    {
                                        _logger.Error("[DeleteAllFilesFromFolder] Delete exception=" + exc.Message);
                                    }
                                }
                            }
                            else
                            {
                                // In this overload the dry run probes every file too, so its count
                                // matches what a real run would try to delete.
                                var locked = FileWalk.WithTimeout(() => IsFileLockedEx(file.FullName), true, file.FullName); // bounded at a stat-class probe
                                if (!locked)
                                {
                                    folderSize += file.Length;
                                    deleted++;
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            _logger.Error("[DeleteAllFilesFromFolder] Error exception=" + exc.Message);
                            continue;
                        }
                    }
                }
                else
                {
                    _logger.Error("[DeleteAllFilesFromFolder] Invalid path=" + Path);
                }

                _ = Environment.TickCount;

                return deleted;
            }
            catch (Exception exc)
            {
                _logger.Error("[DeleteAllFilesFromFolder] Error exception=" + exc.Message);
                return 0;
            }
        }

        public List<FileInfo> CustomGetFiles(string root, bool allowsubdirs, string extension)
        {
            return CustomGetFiles(root, allowsubdirs, extension, CancellationToken.None);
        }

        /// <summary>
        /// FileWalk.Logger is static and is set only while still empty, so the first instance to
        /// scan supplies the logger for later walks. The last argument is a folder test built from
        /// IsDraleRelFolder, which also tests IsBrowserUserData when the pattern is a log pattern.
        /// </summary>
        public List<FileInfo> CustomGetFiles(string root, bool allowsubdirs, string extension, CancellationToken ct)
        {
            // Bounded walk (Utils/FileWalk).
            if (FileWalk.Logger == null) FileWalk.Logger = _logger;
            var logMatch = JunkSafety.IsLogPattern(extension);
            var files = FileWalk.Files(
                root,
                extension,
                allowsubdirs,
                FileWalk.RuleCategory ?? "Junk Files",
                ct,
                null,
                int.MaxValue,
                logMatch
                    ? (d => JunkSafety.IsDraleRelFolder(d) || JunkSafety.IsBrowserUserData(d))
                    : new Func<string, bool>(JunkSafety.IsDraleRelFolder));

            // Log patterns must not pick up LevelDB files.
            if (JunkSafety.IsLogPattern(extension))
            {
                // LevelDB files are removed after the walk, from the full list.
                files.RemoveAll(f => JunkSafety.IsLevelDbFile(f.FullName));
            }

            // Website data is never cleanable junk.
            files.RemoveAll(f => JunkSafety.IsWebsiteData(f.FullName));

            // The list is already free of website data, and callers narrow it by extension again.
            return files;
        }

        /// <summary>
        /// Lists matching files as FileFix items for the rule without deleting anything. It does
        /// not touch folderSize and applies neither the ignore list nor a minimum age. The list is
        /// returned as far as it got when access is denied, listing fails, the budget runs out,
        /// cancellation is requested or an error occurs.
        /// </summary>
        public List<FileFix> GetAllFilesFromFolder(FileScanRule rule, string Path, string Ext, bool includeSubDirs,
            bool lockedFilesCheck, CancellationToken cancellationToken)
        {
            var files2remove = new List<FileFix>();
            var mappingTable = new CustomPathMappingTable(_logger);
            string currentUserName;
            using (var identity = WindowsIdentity.GetCurrent())
                currentUserName = identity.Name;
            try
            {
                if (Directory.Exists(Path))
                {
                    var access = HasAccess(mappingTable.getCustomPath(Path), currentUserName);
                    if (!access)
                    {
                        _logger.Error("[GetAllFilesFromFolder] Access denied to=" + Path + " for " + currentUserName);
                        return files2remove;
                    }

                    var directories = new DirectoryInfo(Path);
                    var files = new FileInfo[] { };
                    //get all the files in current directory and all subdirectories
                    try
                    {
                        files =
                            CustomGetFiles(mappingTable.getCustomPath(Path), includeSubDirs, Ext,
                                cancellationToken).ToArray();
                    }
                    catch (Exception exc)
                    {
                        _logger.Error("[GetAllFilesFromFolder] Get Files exception=" + exc.Message);
                        return files2remove;
                    }

                    if (files == null)
                        return files2remove;

                    List<FileInfo> filesToBeRemoved = new List<FileInfo>();

                    if (Ext != "*.*")
                    {
                        string rawExt = Ext.Replace("*", "");
                        var filtered = files.Where(f => f.Extension.ToLower() == rawExt.ToLower());
                        foreach (FileInfo filteredFile in filtered)
                        {
                            filesToBeRemoved.Add(filteredFile);
                        }
                    }
                    else
                    {
                        filesToBeRemoved = files.ToList();
                    }

                    // Despite its name, locked counts the lock probes made so far in this folder,
                    // which feeds PassesLockedCheck's per-folder limit.
                    var locked = 0;
                    var liveFolder = 0;
                    foreach (var file in filesToBeRemoved)
                    {
                        // The budget is checked before every 256th file (files 256, 512 and so
                        // on), and the items already listed are returned.
                        if (++liveFolder % 256 == 0 && BudgetSpent(Path))
                            return files2remove;
                        try
                        {
                            // Each item carries the rule's category, the full path, the size in
                            // bytes and the rule's AllowSubFoldersScan flag.
                            if (PassesLockedCheck(file, ref locked))
                            {
                                files2remove.Add(new FileFix(rule.Category, file.FullName, "",
                                    rule.Category.ToString(),
                                    "",
                                    1,
                                    (ulong) file.Length, rule.AllowSubFoldersScan));
                            }
                        }
                        catch (Exception exc)
                        {
                            _logger.Error("[GetAllFilesFromFolder] Error exception=" + exc.Message);
                        }

                        // Pause gate.
                        ScanPauseGate.WaitWhilePaused();

                        // Cooperative cancellation — toolbar Stop must interrupt this loop.
                        if (cancellationToken.IsCancellationRequested)
                        {
                            return files2remove;
                        }
                    }
                }

                return files2remove;
            }
            catch (Exception e)
            {
                _logger.Error("[GetAllFilesFromFolder] Error exception=" + e.Message);
                return files2remove;
            }
        }

        /// <summary>
        ///     This method checks if a file is Locked
        /// </summary>
        /// <param name="filePath">The file path</param>
        /// <returns>True if it is locked, otherwise false.</returns>
        protected virtual bool IsFileLockedEx(string filePath)
        {
            try
            {
                // Cheap synchronous probes: missing and read-only files count as locked,
                // otherwise the file must open for reading.
                if (!File.Exists(filePath))
                    return true;
                if ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) != 0)
                    return true;
                // The open offers only delete sharing, so it fails whenever another handle has the
                // file open for reading or writing. The stream is closed at once, so the probe
                // holds nothing. Any exception, including access denied, counts as locked.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Delete))
                    return false;
            }
            catch (Exception)
            {
                //No way to tell with these usual exceptions…
                return true;
            }
        }

        /// <summary>
        /// Adds, without replacing existing rules, an entry that grants or denies Rights to the
        /// current Windows account. The three-argument rule has no inheritance flags, so it covers
        /// only the directory itself, not its files or subfolders. Failures propagate to the
        /// caller.
        /// </summary>
        public void AddDirectorySecurity(string FileName, FileSystemRights Rights, AccessControlType ControlType)
        {
            // Create a new DirectoryInfo object.
            var dInfo = new DirectoryInfo(FileName);

            // Get a DirectorySecurity object that represents the 
            // current security settings.
            var dSecurity = dInfo.GetAccessControl();

            // Add the FileSystemAccessRule to the security settings.
            using (var identity = WindowsIdentity.GetCurrent())
                dSecurity.AddAccessRule(new FileSystemAccessRule(identity.Name,
                    Rights, ControlType));

            // Set the new access settings.
            dInfo.SetAccessControl(dSecurity);
        }

        /// <summary>
        /// True only when every bit of right is present in the rule. For example, a FullControl
        /// rule contains Write, but a Read rule does not contain ReadAndExecute.
        /// </summary>
        protected bool contains(FileSystemRights right, FileSystemAccessRule rule)
        {
            return ((rule.FileSystemRights & right) == right);
        }

        /// <summary>
        /// Runs an executable hidden with its output captured and returns its exit code. It returns
        /// 1 when the process cannot be started or anything throws, and an exit code of 1 also logs
        /// the command and both outputs.
        /// </summary>
        public int ExecuteRegistry(string path, string arguments, ProcessWindowStyle style)
        {
            var retVal = 1;
            var stdout = "";
            var stderr = "";

            try
            {
                var myProcess = new Process();

                try
                {
                    myProcess.StartInfo.FileName = path;
                    myProcess.StartInfo.RedirectStandardOutput = true;
                    myProcess.StartInfo.RedirectStandardError = true;
                    myProcess.StartInfo.UseShellExecute = false;
                    myProcess.StartInfo.WindowStyle = style;
                    myProcess.StartInfo.CreateNoWindow = true;

                    myProcess.StartInfo.Arguments = arguments;

                    myProcess.Start();
                    myProcess.CloseMainWindow();

                    //wait for the process to exit for 2 seconds
                    do
                    {
                        if (!myProcess.HasExited)
                        {
                            if (!myProcess.Responding)
                                _logger.Error("[ExecuteRegistry] Status = Not Responding");
                            // ReadToEnd blocks until the process closes each stream, so standard
                            // error is read in the background while standard output is read. The
                            // loop then waits in 2-second steps until the process exits.
                            var stderrTask = myProcess.StandardError.ReadToEndAsync();
                            stdout = myProcess.StandardOutput.ReadToEnd();
                            stderr = stderrTask.Result;
                        }
                    } while (!myProcess.WaitForExit(2000));
                    retVal = myProcess.ExitCode;
                    if (retVal == 1)
                    {
                        _logger.Error("[ExecuteRegistry] path=" + path);
                        _logger.Error("[ExecuteRegistry] arguments=" + arguments);
                        _logger.Error("[ExecuteRegistry] stdoutx=" + stdout);
                        _logger.Error("[ExecuteRegistry] stderrx=" + stderr);
                    }
                }
                finally
                {
                    if (myProcess != null)
                    {
                        myProcess.Dispose();
                        myProcess.Close();
                    }
                }
            }
            catch (Exception exc)
            {
                // Failures here are logged at trace level, not as errors, and leave the result at
                // 1.
                _logger.Trace("[ExecuteRegistry] Error exception=" + exc.Message, exc);
            }
            return retVal;
        }
        #endregion
    }
}
