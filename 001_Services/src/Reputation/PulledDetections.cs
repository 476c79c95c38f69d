/*
 * The detections the cloud has withdrawn, as shipped in the "pulled" section of a definitions
 * package: MD5 or SHA-256 hashes and detection names. Set stores the whole list in
 * pulled-detections.json in the protected data folder, Snapshot reads it back, and IsPulled
 * answers whether a hash or a name is on it. Reads are cached against the file's write time and
 * length, and only a file DataTrust accepts is read, so an untrusted file pulls nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Admin;
using Services.Utils;

namespace Services.Reputation
{
    /// <summary>
    /// Withdrawn detections. A pulled hash or name is never reported again, by the scans, the
    /// Spyware Blocker or the footprints.
    /// </summary>
    public static class PulledDetections
    {
        private static readonly object _gate = new object();
        /// <summary>
        /// -1 never equals a computed stamp, so the first read loads the file.
        /// </summary>
        private static long _stamp = -1;
        private static string _loadedFrom;
        private static List<string> _list = new List<string>();
        private static HashSet<string> _set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static string PulledFile { get { return DataTrust.ProtectedFile("pulled-detections.json"); } }

        /// <summary>
        /// True when the hash, or the detection name, is on the pulled list. Both are compared
        /// without regard to case; a null or empty one is not looked up.
        /// </summary>
        public static bool IsPulled(string hash, string name = null)
        {
            if (string.IsNullOrEmpty(hash) && string.IsNullOrEmpty(name)) return false;
            lock (_gate)
            {
                Load();
                if (_set.Count == 0) return false;
                return (!string.IsNullOrEmpty(hash) && _set.Contains(hash.Trim()))
                    || (!string.IsNullOrEmpty(name) && _set.Contains(name.Trim()));
            }
        }

        /// <summary>
        /// Replaces the list. Blank entries are dropped and each entry is kept once; an empty list
        /// clears it.
        /// </summary>
        public static void Set(IEnumerable<string> pulled)
        {
            var list = (pulled ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            DataFiles.WriteAllText(PulledFile, JsonConvert.SerializeObject(list, Formatting.Indented));
            lock (_gate)
            {
                // Forces the next read to look at the file that was just written.
                _stamp = -1;
            }
        }

        /// <summary>The list as stored now, in its stored order; empty when there is none.</summary>
        public static List<string> Snapshot()
        {
            lock (_gate)
            {
                Load();
                return new List<string>(_list);
            }
        }

        /// <summary>Called under _gate. Reloads when the file's stamp or path changed.</summary>
        private static void Load()
        {
            var path = PulledFile;
            long stamp = 0;
            try
            {
                var f = new FileInfo(path);
                stamp = f.Exists ? (f.LastWriteTimeUtc.Ticks ^ f.Length) : 0;
            }
            catch (Exception) { }
            if (stamp == _stamp && path == _loadedFrom) return;

            var list = new List<string>();
            try
            {
                if (stamp != 0 && DataTrust.IsTrusted(path))
                    list = (JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(path)) ?? new List<string>())
                        .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            }
            catch (Exception) { list = new List<string>(); }
            _list = list;
            _set = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
            _stamp = stamp;
            _loadedFrom = path;
        }
    }
}
