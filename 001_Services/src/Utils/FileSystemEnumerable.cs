/*
 * Lists the files under a folder that match any of a set of patterns, lazily, one folder level at
 * a time. Up to Parallelism folders of a level are listed at once; their files come out in the
 * order the folders were taken. Links are not followed and cloud-only files are left out. With
 * skipProblemEntries a folder that can't be listed is passed over; without it the error is thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Services.Utils
{
    public class FileSystemEnumerable : IEnumerable<FileSystemInfo>
    {
        private readonly DirectoryInfo _root;
        private readonly IList<string> _patterns;
        private readonly SearchOption _option;
        private readonly bool _skipProblemEntries;

        public FileSystemEnumerable(DirectoryInfo root, IList<string> patterns, SearchOption option, bool skipProblemEntries)
        {
            _root = root;
            _patterns = patterns;
            _option = option;
            _skipProblemEntries = skipProblemEntries;
        }

        /// <summary>How many folders are listed at once.</summary>
        public int Parallelism { get; set; } = 1;

        public IEnumerator<FileSystemInfo> GetEnumerator()
        {
            var pending = new Queue<DirectoryInfo>();
            pending.Enqueue(_root);
            while (pending.Count > 0)
            {
                var batch = new List<DirectoryInfo>();
                while (pending.Count > 0 && batch.Count < Math.Max(1, Parallelism)) batch.Add(pending.Dequeue());
                var listed = new Tuple<List<FileInfo>, List<DirectoryInfo>>[batch.Count];
                Parallel.For(0, batch.Count, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Parallelism) }, i => listed[i] = List(batch[i]));
                foreach (var level in listed)
                {
                    foreach (var file in level.Item1) yield return file;
                    foreach (var dir in level.Item2) pending.Enqueue(dir);
                }
            }
        }

        private Tuple<List<FileInfo>, List<DirectoryInfo>> List(DirectoryInfo dir)
        {
            var files = new List<FileInfo>();
            var dirs = new List<DirectoryInfo>();
            try
            {
                foreach (var pattern in _patterns)
                    files.AddRange(dir.GetFiles(pattern, SearchOption.TopDirectoryOnly).Where(f => !FileWalk.IsReparsePoint(f) && !FileWalk.IsCloudOnly(f)));
                if (_option == SearchOption.AllDirectories)
                    dirs.AddRange(dir.GetDirectories("*", SearchOption.TopDirectoryOnly).Where(d => !FileWalk.IsReparsePoint(d)));
            }
            catch (Exception)
            {
                if (!_skipProblemEntries) throw;
            }
            return Tuple.Create(files.GroupBy(f => f.FullName, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList(), dirs);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
