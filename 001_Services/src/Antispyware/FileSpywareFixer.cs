/*
 * Removes one detected spyware file on a background task and returns true only when the file is
 * gone. If JunkViaService is active, removal is handed to it first, and its "removed" or "inuse"
 * result ends the call; any other result falls through to local removal. Locally, the owning
 * process is killed, a quarantine copy is taken, QuarantineService.MayRemove must allow removal,
 * and the file is shredded and checked for absence. A file still present and in use is marked
 * LockedOnClean rather than counted as a plain failure.
 */
using FennoLin.Utils;
using System;
using System.Linq;
using Services.Interfaces;
using Services.Interfaces.Antispyware;
using Services.Models;
using Services.Reporsitories.Interfaces;
using System.Threading.Tasks;
using Services.Reporsitories;
using System.IO;
using Services.Definitions;
using Services.Utils;

namespace Services.Antispyware
{
    class FileSpywareFixer : IFileSpywareFixer
    {
        private readonly ILog _logger;
        private readonly IApplicationSettings _applicationSettings;
        private readonly ICleanHistroyRepository _cleanHistroyRepository;
        FileShredUtils _fileShredUtils;
        FileErrorRepairUtils _fileErrorUtil;
        /// <summary>
        /// Static, so every fixer instance shares one ProcessUtils.
        /// </summary>
        static ProcessUtils _ProcessUtils = new ProcessUtils();
        public FileSpywareFixer(ILog logger, IApplicationSettings applicationSettings, ICleanHistroyRepository cleanHistroyRepository)
        {
            _logger = logger;
            _applicationSettings = applicationSettings;
            _cleanHistroyRepository = cleanHistroyRepository;
            _fileShredUtils = new FileShredUtils();
            _fileErrorUtil = new FileErrorRepairUtils(logger, applicationSettings, cleanHistroyRepository);
        }

        public Task<bool> FixAsync(FileSpywareErrorItem spyware)
        {
            return Task.Run(() =>
            {
                try
                {
                    if (Services.Admin.JunkViaService.Active())
                    {
                        // Only the exact strings "removed" and "inuse" are treated as final
                        // results.
                        string svcResult = Services.Admin.JunkViaService.RemoveSpyware(spyware.Path, _applicationSettings.FileDeleteOption);
                        if (svcResult == "removed")
                        {
                            _fileErrorUtil.DeleteFolderIfEmpty(spyware.Path);
                            return true;
                        }
                        if (svcResult == "inuse")
                        {
                            spyware.LockedOnClean = true;
                            return false;
                        }
                        // any other result: try local removal
                    }
                    if (spyware.FileSpyware != null)
                        _ProcessUtils.KillProcessByFilePath(spyware.FileSpyware.Path, _logger);
                    try
                    {
                        // The confirmation callback is passed in, not run here; whether it runs is
                        // decided by MayRemove.
                        string qKey = QuarantineService.Default.Add(spyware.Path, spyware.FileSpyware?.Name, "scan");
                        // an on-disk source must be quarantined or explicitly approved for removal
                        if (!QuarantineService.MayRemove(qKey, QuarantineService.QuarantineOn, File.Exists(spyware.Path),
                                () => QuarantineService.ConfirmRemovalWithoutBackup(spyware.Path, spyware.FileSpyware?.Name)))
                        {
                            _logger.Warn("[FileSpywareFixer] no backup copy could be made, file left: " + spyware.Path);
                            return false;
                        }
                        // Success needs ShredFile to return true and the file to be absent
                        // afterwards. If either fails, the branch below runs.
                        if (!_fileShredUtils.ShredFile(spyware.Path, _applicationSettings.FileDeleteOption, _cleanHistroyRepository, spyware)
                            || File.Exists(spyware.Path))
                        {
                            if (File.Exists(spyware.Path) && Services.Utils.RebootRemovalUtils.IsFileInUse(spyware.Path))
                                spyware.LockedOnClean = true;
                            _logger.Warn("[FileSpywareFixer] spyware not removed" +
                                (spyware.LockedOnClean ? " (in use, removal at restart)" : "") + ": " + spyware.Path);
                            // When the file is flagged in use, its quarantine entry is kept.
                            if (!spyware.LockedOnClean && qKey != null)
                                QuarantineService.Default.Delete(qKey);   // don't keep a duplicate still-present copy
                            return false;
                        }
                        // DeleteFolderIfEmpty receives the file path, not its folder, in both
                        // success paths.
                        _fileErrorUtil.DeleteFolderIfEmpty(spyware.Path);
                        return true;
                    }
                    catch (IOException ex)
                    {
                        ex.Data.Add("VARS[spyware file]", spyware.Path);
                        _logger.Trace("[spyware clean] ", ex);
                        // In-use is recognised either from the exception message or by a fresh
                        // check on a file that still exists.
                        if (ex.Message.Contains("another process") || (File.Exists(spyware.Path) && Services.Utils.RebootRemovalUtils.IsFileInUse(spyware.Path)))
                            spyware.LockedOnClean = true;    // surface as a file in use, not a clean failure
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception, including one from the service call or the process
                    // kill, is logged and reported as false, and LockedOnClean is left unchanged.
                    _logger.Trace("[spyware clean] ", ex);
                    _logger.Warn("[FileSpywareFixer] Could not fix spyware " + spyware.Path + ", error:" + ex.ToString());
                    return false;
                }
            });
        }
    }
}
