/*
 * Finds spyware by hashing files against the definition repository. It walks the configured
 * folders, plus two application-data roots in a deep scan, and then, when the settings ask for it,
 * the files that startup entries point at. Scan builds a path list without duplicates and opens
 * one lookup session for the whole run, closing it in a finally. ScanPath enumerates each folder
 * in parallel and hands every file to HandleFileInfo, which applies the size, cloud-only and
 * ignore filters, runs the lookup under a time limit and records any finding. Findings collect in
 * a locked list and reach spyware observers as they appear; progress observers get each path with
 * the share of targets already finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Infrastructure;
using Services.Interfaces.Antispyware;
using Services.Models;
using Services.Models.Antispyware;
using Services.Reporsitories.Interfaces;
using System.Threading.Tasks;
using Services.Utils;
using System.Collections;
using Services.Reputation;
using Services.Definitions;

namespace Services.Antispyware
{
    /// <summary>
    /// Scanning files for spyware
    /// </summary>
    /// <seealso cref="Services.Interfaces.Antispyware.IFileSpywareScanner" />
    class FileSpywareScanner : IFileSpywareScanner
    {
        /// <summary>
        /// A deep scan matches these four patterns instead of the single quick-scan pattern. A
        /// context-menu scan never uses them.
        /// </summary>
        static readonly string[] DeepPatterns = new[] { "*.exe", "*.dll", "*.scr", "*.com" };
        /// <summary>
        /// These roots are added only in a deep scan. Scan drops one that comes back empty and
        /// merges it with an equal entry in TargetPaths.
        /// </summary>
        static System.Collections.Generic.IEnumerable<string> DeepExtraFolders()
        {
            yield return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        }
        readonly IFileSpywareDefinitionRepository _spywareDefRepository;

        /// <summary>
        /// It is volatile because Scan sets and clears it while the parallel workers read it
        /// through GetSpywareFromFile. When it is null, every lookup goes straight to the
        /// repository.
        /// </summary>
        private volatile IFileHashLookupSession _lookupSession;

        readonly FileSpywareScanSettings _settings;
        readonly ObservableSource<FileSpyware> _observableSourceSpyware;
        readonly ObservableSource<FileSpywareScanProgressStatus> _observableSourceProgress;
        /// <summary>
        /// Holds the percentage of target paths finished before the current one, and it is stamped
        /// on every progress notification.
        /// </summary>
        private float _progress;
        private float _totalPaths;
        /// <summary>
        /// The ignore list is reloaded at the start of every Scan. An empty array makes IsIgnored
        /// return false at once.
        /// </summary>
        private string[] _ignored = new string[0];

        public FileSpywareScanner(IFileSpywareDefinitionRepository spywareDefRepository,
            FileSpywareScanSettings settings)
        {
            _spywareDefRepository = spywareDefRepository;
            _settings = settings;
            _observableSourceSpyware = new ObservableSource<FileSpyware>();
            _observableSourceProgress = new ObservableSource<FileSpywareScanProgressStatus>();
        }

        /// <summary>
        /// Returns every finding of one run; the same findings also go to spyware subscribers as
        /// they are found. A run writes _ignored, _totalPaths, _progress and _lookupSession, so
        /// overlapping runs on one instance share those fields.
        /// </summary>
        public IEnumerable<FileSpyware> Scan(CancellationToken scanCancellationToken, bool contextMenuScan)
        {
            List<FileSpyware> spywareList = new List<FileSpyware>();

            // A registry read that throws or returns null leaves nothing ignored, and the scan
            // still runs.
            try { _ignored = Utils.RegistryUtils.GetIgnoredFilesSettings(true) ?? new string[0]; }
            catch (Exception) { _ignored = new string[0]; }

            // A path in the scan list once too often is a path scanned once too often.
            List<string> dirList = (_settings.TargetPaths
                .Concat(_settings.Deep ? DeepExtraFolders() : System.Linq.Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => { string t = p.TrimEnd('\\', '/'); return t.EndsWith(":") ? t + "\\" : t; })
                .GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
            ).ToList();
            // The count is taken after merging. For example, "C:\Tools\" and "c:\tools" become the
            // one entry "C:\Tools", which is the first spelling kept, so the list counts one path.
            _totalPaths = dirList.Count;

            // A repository that doesn't implement IFileHashLookupSessionSource leaves the session
            // null, and each file is then looked up on its own.
            _lookupSession = (_spywareDefRepository as IFileHashLookupSessionSource)?.BeginLookupSession();
            try
            {
                for (int i = 0; i < dirList.Count; i++)
                {
                    Utils.ScanPauseGate.WaitWhilePaused();
                    // This is checked between paths. A cancel stops before the next path and keeps
                    // the findings gathered so far.
                    if (scanCancellationToken.IsCancellationRequested) break;
                    // The division is in float because _totalPaths is a float: with 4 paths, the
                    // second (i = 1) is reported at 1/4*100 = 25.
                    _progress = (i / _totalPaths) * 100;
                    spywareList.AddRange(ScanPath(dirList[i], scanCancellationToken, contextMenuScan));
                }

                // The files a startup list points at - the run keys and the folders
                // things get dropped into - go through the same engine again, now
                // with the size an autostart target is entitled to.
                if (_settings.IncludeAutostartAndRunning && !contextMenuScan && !scanCancellationToken.IsCancellationRequested)
                {
                    // A startup target already reported by the folder pass is skipped, so a file
                    // that is both inside a scanned folder and in the startup list appears once.
                    // Paths compare without regard to case.
                    var seen = new HashSet<string>(spywareList.Select(s => s.Path), StringComparer.OrdinalIgnoreCase);
                    var targets = AutostartTargets.Get(includeRunning: true);
                    // PersistenceFiles is added on a best-effort basis. If it throws, only the
                    // entries from Get are scanned.
                    try { targets = targets.Concat(AutostartTargets.PersistenceFiles()).Distinct(StringComparer.OrdinalIgnoreCase).ToList(); }
                    catch (Exception) { }
                    foreach (var target in targets)
                    {
                        Utils.ScanPauseGate.WaitWhilePaused();
                        if (scanCancellationToken.IsCancellationRequested) break;
                        if (seen.Contains(target)) continue;
                        // startupList: true raises the size ceiling to 300 MB. A target that is
                        // gone throws when its length is read, and it is skipped.
                        try { HandleFileInfo(new FileInfo(target), spywareList, contextMenuScan: false, startupList: true); }
                        catch (Exception) { }
                    }
                }
            }
            finally
            {
                // The field is cleared before disposal, so any later read sees null and goes to
                // the repository rather than to a disposed session.
                var src = _lookupSession; _lookupSession = null; src?.Dispose();
            }
            return spywareList;
        }

        public IDisposable Subscribe(IObserver<FileSpyware> observer)
        {
            return _observableSourceSpyware.Subscribe(observer);
        }

        /// <summary>
        /// HandleFileInfo sends a progress notification before each lookup and a second one when
        /// the lookup throws.
        /// </summary>
        public IDisposable Subscribe(IObserver<FileSpywareScanProgressStatus> observer)
        {
            return _observableSourceProgress.Subscribe(observer);
        }

        /// <summary>
        /// Scans one target, which may be a single file or a folder tree. When the repository is
        /// unavailable, it returns an empty list without touching the disk.
        /// </summary>
        private IEnumerable<FileSpyware> ScanPath(string scanPath, CancellationToken scanCancellationToken, bool contextMenuScan)
        {
            List<FileSpyware> spywareList = new List<FileSpyware>();
            if (!_spywareDefRepository.IsRepositoryAvailable)
                return spywareList;

            // A cheap existence check first: PathProbe asks on a worker and gives
            // up after a while, because the first access to a missing or offline
            // share can sit in the SMB negotiation for a long time - an absent
            // memory card, a mapped drive that's away, a UNC of a host that's
            // turned off would each hold the whole scan for that long.
            var _net = PathProbe.NetworkRootOf(scanPath);
            // Only network roots are probed. A local path goes straight on to the file and folder
            // checks.
            if (_net != null && !PathProbe.DirectoryExists(_net))
            {
                Utils.ScanWatchdog.Skip(Utils.CategoryScope.ShortName(_net), "didn't respond");
                return spywareList;
            }
            // A target that is itself a file keeps the caller's contextMenuScan, so a file scanned
            // from the context menu bypasses the size limits.
            if (PathProbe.FileExists(scanPath))
            {
                HandleFileInfo(new FileInfo(scanPath), spywareList, contextMenuScan);
            }
            else
            {
                string searchPattern = "";
                // A context-menu scan of a folder matches every file; otherwise only .exe files
                // are matched, unless the scan is deep.
                if (contextMenuScan == true)
                    searchPattern = "*.*";
                else
                    searchPattern = "*.exe";

                DirectoryInfo dirInfo = new DirectoryInfo(scanPath);

                // A deep scan that wasn't started from the context menu uses DeepPatterns. Problem
                // entries are skipped rather than ending the walk.
                var _fsEnum = new FileSystemEnumerable(dirInfo, (!_settings.Deep || contextMenuScan) ? (IList<string>)new List<string> { searchPattern } : DeepPatterns, SearchOption.AllDirectories, skipProblemEntries: true);
                // Both the enumerator and the loop are capped at the processor count, but at no
                // more than 4: 8 cores give 4 and 2 cores give 2.
                _fsEnum.Parallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, 4));
                ParallelOptions po = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(Environment.ProcessorCount, 4)), CancellationToken = scanCancellationToken };
                try
                {
                    Parallel.ForEach(_fsEnum, po,
                        (fileSysInfo, state) =>
                    {
                        Utils.ScanPauseGate.WaitWhilePaused();
                        if (scanCancellationToken.IsCancellationRequested)
                        {
                            // Stop ends the loop as soon as running iterations finish, and this
                            // file is left unhandled.
                            state.Stop();
                            return;
                        }
                        // contextMenuScan is passed as false here, so files inside a folder
                        // scanned from the context menu still go through the size limits.
                        HandleFileInfo((FileInfo)fileSysInfo, spywareList, false);
                    });
                }
                catch (OperationCanceledException) { }
            }
            return spywareList;
        }

        /// <summary>
        /// The largest file a scan takes up: 10 MB in a quick scan, 50 in a deep
        /// one - and 300 for a file the autostart list points at.
        /// </summary>
        internal static long MaxSize(bool deep, bool startupList)
            => startupList ? 300L * 1024 * 1024 : (deep ? (long)50 * 1024 * 1024 : (long)10 * 1024 * 1024);

        /// <summary>
        /// Whether a file that's there but couldn't be read - so the scan can report
        /// it as skipped instead of passing over it silently.
        /// </summary>
        internal static bool CouldNotRead(string path)
        {
            // Returns true only when the file exists and no hash could be computed. A file deleted
            // during the scan, or any exception, gives false, so such a file isn't reported as
            // unreadable.
            try { return File.Exists(path) && Definitions.FileHashes.Get(path, withSha256: false) == null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The ScanPath workers call this concurrently. It filters one file, looks it up under a
        /// time limit, reports a skip when the lookup timed out or read nothing, and adds a finding
        /// under the list's lock.
        /// </summary>
        private void HandleFileInfo(FileInfo fileInfo, List<FileSpyware> resultList, bool contextMenuScan, bool startupList = false)
        {
            long maxSize = MaxSize(_settings.Deep, startupList);
            // Files under 10 bytes are passed over, and context-menu files skip both bounds. For
            // example, a 12 MB file is dropped in a quick scan, since the ceiling is 10 MB, but it
            // is handled in a deep scan, where the ceiling is 50 MB.
            bool handled = contextMenuScan || (fileInfo.Length >= 10 && fileInfo.Length <= maxSize);
            // A file the drive holds in the cloud has nothing to read - opening it is
            // what fetches it, so don't welcome it in.
            if (handled && Utils.FileWalk.IsCloudOnly(fileInfo)) handled = false;
            if (handled && IsIgnored(fileInfo.FullName)) handled = false;

            if (handled)
            {
                FileSpyware spyware = null;
                // The notification goes out before the lookup, so observers see the path even if
                // the lookup then times out.
                NotifyProgress(fileInfo.FullName, _progress);
                try
                {
                    // The generous, relative limit: minutes for a 50 MB deep-scan
                    // file alone would be a day's scan, so it grows with the file
                    // from the base instead.
                    TimeSpan limit = Utils.FileWalk.ItemTimeout + TimeSpan.FromSeconds(fileInfo.Length / (1024.0 * 1024.0 * 10));
                    // Whether the work went through to the end, separate from what came
                    // out of it - a file nothing could be read off doesn't just come to
                    // nothing silently.
                    int done = 0;
                    // done becomes 1 only if GetSpywareFromFile returns. Interlocked publishes the
                    // flag across threads, because the lambda may run on a different thread from
                    // the one checking it.
                    spyware = Utils.FileWalk.WithTimeout(() => { var s = GetSpywareFromFile(fileInfo.FullName); Interlocked.Exchange(ref done, 1); return s; },
                        null, fileInfo.FullName, limit);
                    // CompareExchange with 0 and 0 serves as an atomic read. A zero means the
                    // lookup hadn't finished within the limit.
                    if (Interlocked.CompareExchange(ref done, 0, 0) == 0)
                        Utils.ScanWatchdog.Skip(fileInfo.Name, "didn't respond");
                    else if (spyware == null && CouldNotRead(fileInfo.FullName))
                        Utils.ScanWatchdog.Skip(fileInfo.Name, "couldn't read");
                    // A failure to set Size doesn't lose the finding.
                    if (spyware != null) try { spyware.Size = fileInfo.Length; } catch (Exception) { }
                }
                catch (Exception)
                {
                    // When the lookup throws, a second progress notification is sent and the file
                    // is not added.
                    NotifyProgress(fileInfo.FullName, _progress, contextMenuScan);
                }
                if (spyware != null)
                {
                    // The lock is needed because the parallel workers in ScanPath all add to the
                    // same list.
                    lock (resultList)
                    {
                        resultList.Add(spyware);
                    }
                    // Observers are notified outside the lock, so a slow subscriber doesn't hold
                    // up the other workers' additions.
                    _observableSourceSpyware.Notify(spyware);
                }
            }
        }


        private bool IsIgnored(string fullName)
        {
            // An entry matches the path itself or anything below it. For example, "c:\tools\"
            // matches "c:\tools" and "c:\tools\a.exe" but not "c:\toolsx\a.exe". The path is
            // lowercased and compared ordinally, so an entry matches only as written in lower
            // case.
            if (_ignored.Length == 0) return false;
            string full = fullName.ToLowerInvariant();
            foreach (string e in _ignored)
            {
                if (string.IsNullOrEmpty(e)) continue;
                string entry = e.TrimEnd('\\');
                if (full == entry || full.StartsWith(entry + @"\", StringComparison.Ordinal)) return true;
            }
            return false;
        }

        private FileSpyware GetSpywareFromFile(string filePath)
        {
            var session = _lookupSession;
            // The open session is used when there is one, and the repository otherwise.
            var def = (session != null) ? session.LookupFile(filePath) : _spywareDefRepository.LookupFile(filePath);
            // A hit is dropped when its MD5 (together with its name) or its SHA-256 is pulled, or
            // when its category is switched off. Null therefore covers clean, unknown and
            // suppressed files alike.
            if (def != null && !PulledDetections.IsPulled(def.Md5, def.Name) && (def.Sha256 == null || !PulledDetections.IsPulled(def.Sha256, null)) && !DefinitionCategories.IsSwitchedOff(def.Name, def.Category))
            {
                var _spyware = new FileSpyware(def.Name, filePath) { Md5 = def.Md5, Sha256 = def.Sha256, SuspiciousNew = def.IsSuspiciousNew };
                // A file inside one of our files is reported as business, not as a find.
                _spyware.ProtectedReason = ProtectedFiles.Reason(filePath);
                // A protected file is still returned as a finding. It carries its reason and is
                // also reported with source "scan".
                if (_spyware.ProtectedReason != null) ProtectedFiles.Report(new DetectionRef { Name = _spyware.Name, Path = filePath, Md5 = _spyware.Md5, Sha256 = _spyware.Sha256, Source = "scan" }, _spyware.ProtectedReason);
                return _spyware;
            }
            return null;
        }

        private void NotifyProgress(string path, float progress, bool isError = false)
        {
            _observableSourceProgress.Notify(new FileSpywareScanProgressStatus(path, isError, progress));
        }
    }
}
