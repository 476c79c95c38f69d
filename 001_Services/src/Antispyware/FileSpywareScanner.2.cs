/*
 * Scans target paths for files whose content hash matches a spyware definition in the repository.
 * It returns the matches and also pushes each match, and progress for each file, to observers.
 * Scan walks the paths from the settings in order and hands each one to ScanPath. ScanPath either
 * checks a single file or walks a directory on up to two threads. HandleFileInfo applies the size
 * filter, reports progress and calls GetSpywareFromFile for the hash lookup, and a hit goes into
 * the shared result list under a lock and out to the spyware observers.
 */
using Services.Infrastructure;
using Services.Interfaces.Antispyware;
using Services.Models;
using Services.Models.Antispyware;
using Services.Reporsitories.Interfaces;
using Services.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Antispyware
{
    internal class FileSpywareScanner : IFileSpywareScanner, IObservable<FileSpyware>, IObservable<FileSpywareScanProgressStatus>
    {
        private readonly IFileSpywareDefinitionRepository _spywareDefRepository;
        private readonly FileSpywareScanSettings _settings;

        private readonly ObservableSource<FileSpyware> _observableSourceSpyware;
        private readonly ObservableSource<FileSpywareScanProgressStatus> _observableSourceProgress;

        /// <summary>
        /// Percentage of target paths already started. Scan sets it before each path and
        /// HandleFileInfo reads it from worker threads, so it does not advance between files of one
        /// directory.
        /// </summary>
        private float _progress = 0;
        private float _totalPaths;

        public FileSpywareScanner(IFileSpywareDefinitionRepository spywareDefRepository, FileSpywareScanSettings settings)
        {
            _spywareDefRepository = spywareDefRepository;
            _settings = settings;

            _observableSourceSpyware = new ObservableSource<FileSpyware>();
            _observableSourceProgress = new ObservableSource<FileSpywareScanProgressStatus>();
        }

        public IEnumerable<FileSpyware> Scan(CancellationToken scanCancellationToken, bool contextMenuScan)
        {
            List<FileSpyware> result = new List<FileSpyware>();
            // Stored as a float so the division in the loop below gives a fraction instead of
            // integer division.
            _totalPaths = _settings.TargetPaths.Count();

            for (int pathIndex = 0; pathIndex < _settings.TargetPaths.Count(); pathIndex++)
            {
                // Cancellation is checked here only between paths; ScanPath checks it again for
                // each file.
                if (scanCancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // With 4 target paths, index 2 gives 2 / 4 * 100 = 50. The last path reports 75,
                // so this method never reaches 100.
                _progress = (float)pathIndex / _totalPaths * 100;
                result.AddRange(ScanPath(_settings.TargetPaths.ElementAt(pathIndex), scanCancellationToken, contextMenuScan));
            }

            return result;
        }

        public IDisposable Subscribe(IObserver<FileSpyware> observer)
        {
            return _observableSourceSpyware.Subscribe(observer);
        }

        public IDisposable Subscribe(IObserver<FileSpywareScanProgressStatus> observer)
        {
            return _observableSourceProgress.Subscribe(observer);
        }

        private IEnumerable<FileSpyware> ScanPath(
            string scanPath,
            CancellationToken scanCancellationToken,
            bool contextMenuScan)
        {
            List<FileSpyware> spywareList = new List<FileSpyware>();

            // When the definition database file is missing, every path yields an empty list
            // without being scanned.
            if (!_spywareDefRepository.IsRepositoryAvailable)
            {
                return spywareList;
            }

            // A path naming an existing file is checked directly, and contextMenuScan is passed
            // through so the size limits can be skipped. Any other path is treated as a directory.
            if (File.Exists(scanPath))
            {
                HandleFileInfo(new FileInfo(scanPath), spywareList, contextMenuScan);
            }
            else
            {
                string pattern = "";
                // Context-menu scans look at every file and other scans only at .exe files, in
                // both cases through all subdirectories.
                if (contextMenuScan)
                {
                    pattern = "*.*";
                }
                else
                {
                    pattern = "*.exe";
                }

                FileSystemEnumerable fse = new FileSystemEnumerable(
                    new DirectoryInfo(scanPath), 
                    pattern, 
                    SearchOption.AllDirectories,
                    true);

                // At most two files are hashed at once. The token also lets Parallel.ForEach stop
                // and throw OperationCanceledException, which propagates out of Scan.
                var options = new ParallelOptions
                {
                    MaxDegreeOfParallelism = 2,
                    CancellationToken = scanCancellationToken
                };

                Parallel.ForEach(fse, options, (fi, state) =>
                {
                    if (scanCancellationToken.IsCancellationRequested)
                    {
                        state.Break();
                    }
                    // Files found in a directory are always handled with contextMenuScan false, so
                    // the 10-byte to 10 MiB size window applies to them even in a context-menu
                    // scan.
                    HandleFileInfo((FileInfo)fi, spywareList, false);
                });
            }
            return spywareList;
        }

        private void HandleFileInfo(FileInfo fileInfo, List<FileSpyware> resultList, bool contextMenuScan)
        {
            // Outside a context-menu scan, files below 10 bytes or above 10485760 bytes (10 MiB)
            // are skipped without any progress report.
            if (contextMenuScan || (fileInfo.Length >= 10L && (fileInfo.Length <= 10485760L)))
            {
                FileSpyware spyware = null;
                // Progress is reported before hashing, so observers see each file as it starts.
                NotifyProgress(fileInfo.FullName, _progress, false);
                try
                {
                    spyware = GetSpywareFromFile(fileInfo.FullName);
                }
                catch (Exception)
                {
                    // A failed hash or lookup reports the same path again, flagged as an error
                    // only in a context-menu scan. spyware stays null, so nothing is added.
                    NotifyProgress(fileInfo.FullName, _progress, contextMenuScan);
                }

                if (spyware != null)
                {
                    // Parallel.ForEach may call this from two threads at once, and List<T> is not
                    // thread-safe.
                    lock (resultList)
                    {
                        resultList.Add(spyware);
                    }
                    _observableSourceSpyware.Notify(spyware);
                }
            }
        }

        private FileSpyware GetSpywareFromFile(string filePath)
        {
            // The repository returns null when no definition has this hash or when the query
            // fails, and that null becomes the result here.
            FileSpywareDefinition sp = _spywareDefRepository.GetByFileContentHash(MD5Utils.ComputeFileHash(filePath));

            if (sp != null)
            {
                return new FileSpyware(sp.Name, filePath);
            }

            return null;
        }

        private void NotifyProgress(string path, float progress, bool isError = false)
        {
            _observableSourceProgress.Notify(new FileSpywareScanProgressStatus(path, isError, progress));
        }
    }
}
