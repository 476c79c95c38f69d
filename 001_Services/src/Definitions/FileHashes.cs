/*
 * Computes MD5, and SHA-256 when asked, for a file in one streaming read, and keeps results in a
 * process-wide cache keyed by full path, length and last-write time, so a changed file gets a new
 * key. Get builds the key, serves a cache hit, or calls Compute and stores the result through
 * Remember. An MD5-only entry satisfies MD5-only requests but is recomputed and overwritten when
 * SHA-256 is needed. The insertion queue drives Remember's oldest-first trimming, and the public
 * counters record how many hashes were really computed.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Services.Definitions
{
    /// <summary>
    /// One streaming pass yields both hashes, cached keyed on
    /// path+size+mtime so sweeping the same file against thousands of
    /// definitions (folder scans) hashes it once. Bounded: the cache has a
    /// hard entry cap, trimmed oldest-first.
    /// </summary>
    public static class FileHashes
    {
        public sealed class Result
        {
            public string Md5;
            public string Sha256; // null until first asked for
        }

        private static readonly ConcurrentDictionary<string, Result> _cache
            = new ConcurrentDictionary<string, Result>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are held in first-insertion order; overwriting an existing key does not re-enqueue
        /// it, so an entry's age counts from when it was first cached.
        /// </summary>
        private static readonly ConcurrentQueue<string> _order
            = new ConcurrentQueue<string>();
        private const int MaxCache = 50000;

        // Counters of the hashes actually computed.
        public static long Md5Computed, Sha256Computed;

        /// <summary>Forget cached hashes.</summary>
        public static void ClearCache()
        {
            _cache.Clear();
            string k;
            // The order queue is drained as well, so stale keys can never later evict a re-added
            // entry of the same key.
            while (_order.TryDequeue(out k)) { }
        }

        public static int CacheCount { get => _cache.Count; }

        /// <summary>
        /// Caches a result; past the cap the oldest entries are dropped
        /// until half the cap is left.
        /// </summary>
        internal static void Remember(string key, Result r, int max = MaxCache)
        {
            if (_cache.TryAdd(key, r)) _order.Enqueue(key);
            else _cache[key] = r;
            if (_cache.Count <= max) return;
            // Trim under a lock: concurrent pool callers must not race the
            // count check and the queue drain separately.
            lock (_trimGate)
            {
                string old;
                // Example with the default cap of 50000: adding entry 50001 dequeues the 25001
                // oldest keys, leaving 25000.
                while (_cache.Count > max / 2 && _order.TryDequeue(out old))
                    _cache.TryRemove(old, out _);
            }
        }
        private static readonly object _trimGate = new object();

        /// <summary>
        /// Returns cached hashes for (path,size,mtime), computing as needed.
        /// The key includes mtime courtesy of a FileInfo read, cheap next
        /// to hashing the bytes.
        /// </summary>
        public static Result Get(string path, bool withSha256)
        {
            string key;
            try
            {
                var fi = new FileInfo(path);
                if (!fi.Exists) return null;
                // The separators keep the fields apart. A missing file or any failure reading file
                // info gives null rather than an exception.
                key = fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
            }
            catch (Exception)
            {
                return null;
            }
            Result r;
            if (_cache.TryGetValue(key, out r) && (!withSha256 || r.Sha256 != null))
                return r;
            var computed = Compute(path, withSha256);
            if (computed == null) return null;
            // Cached whether or not SHA-256 was asked for; a later SHA-256
            // request on an MD5-only entry computes again.
            Remember(key, computed);
            return computed;
        }

        /// <summary>
        /// MD5 (+ optional SHA-256) in one pass, opened for shared read so
        /// files in use by other programs still hash.
        /// </summary>
        public static Result Compute(string path, bool withSha256)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var sha = withSha256 ? NewSha256() : null)
                using (var fs = new FileStream(path, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite, 81920))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                    {
                        md5.TransformBlock(buf, 0, n, null, 0);
                        sha?.TransformBlock(buf, 0, n, null, 0);
                    }
                    // Finishing with an empty final block completes both hashes over exactly the
                    // bytes fed in the loop.
                    md5.TransformFinalBlock(buf, 0, 0);
                    sha?.TransformFinalBlock(buf, 0, 0);
                    Interlocked.Increment(ref Md5Computed);
                    if (sha != null) Interlocked.Increment(ref Sha256Computed);
                    return new Result
                    {
                        Md5 = Hex(md5.Hash),
                        Sha256 = sha == null ? null : Hex(sha.Hash)
                    };
                }
            }
            catch (Exception)
            {
                // Any open or read error, such as a locked or vanished file, yields null and
                // leaves the counters unchanged.
                return null;
            }
        }

        // SHA256Cng where available; managed hasher only as fallback.
        private static SHA256 NewSha256()
        {
            // If the CNG-backed hasher cannot be created, the managed one produces the same
            // digest.
            try { return new SHA256Cng(); } catch (Exception) { return new SHA256Managed(); }
        }

        public static string Hex(byte[] b)
        {
            // Each byte becomes two lowercase hex digits, so 16 MD5 bytes give 32 characters and
            // 32 SHA-256 bytes give 64.
            var sb = new StringBuilder(b.Length * 2);
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }
    }
}
