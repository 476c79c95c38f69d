/*
 * Builds a last-run index from the Windows prefetch folder and answers lookups by full path or by
 * exe name. PrefetchReader lists the .pf files and decompresses the compressed ones through ntdll.
 * It reads the exe name, run times and an embedded device path from each header, then maps that
 * device path to a drive-letter path using volume serials and DOS device names. Each file becomes
 * an entry in one PrefetchIndex, and a file that cannot be read falls back to its write time. The
 * index is cached process-wide for five minutes behind a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Services.Usage
{
    // Last-run evidence from Windows' own prefetch cache. Each entry is keyed
    // by its exe name, and by the decoded full path when the image held one.
    public class PrefetchIndex
    {
        // Fullnames decoded out of decompressed images: full path → newest run.
        public Dictionary<string, DateTime> ByPath { get; private set; }

        // Exe name → every candidate seen (path when decoded, null when
        // not; last-run times).
        public Dictionary<string, List<Tuple<string, DateTime>>> ByName { get; private set; }

        public PrefetchIndex()
        {
            ByPath = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
            ByName = new Dictionary<string, List<Tuple<string, DateTime>>>(StringComparer.OrdinalIgnoreCase);
        }

        // Tests feed this directly instead of writing .pf files.
        public void Add(string exeName, string fullPath, DateTime when)
        {
            // An entry without an exe name is dropped entirely, including its path.
            if (string.IsNullOrEmpty(exeName)) return;
            var path = LastUsedRules.NormalizePath(fullPath);
            if (path != null)
            {
                DateTime cur;
                // ByPath keeps only the newest time per path, while ByName keeps every entry, so a
                // repeated name gathers several candidates.
                if (!ByPath.TryGetValue(path, out cur) || when > cur) ByPath[path] = when;
            }
            List<Tuple<string, DateTime>> list;
            if (!ByName.TryGetValue(exeName, out list)) ByName[exeName] = list = new List<Tuple<string, DateTime>>();
            // The path may be null here, which marks an entry whose full path was not decoded.
            list.Add(Tuple.Create(path, when));
        }

        // Exact decoded path first. Otherwise the exe name, but only when no
        // entry of that name has a decoded path: a decoded path elsewhere
        // belongs to a different program, so that is "no evidence".
        public DateTime? Find(string exePath)
        {
            var path = LastUsedRules.NormalizePath(exePath);
            if (path == null) return null;
            DateTime exact;
            if (ByPath.TryGetValue(path, out exact)) return exact;
            List<Tuple<string, DateTime>> sameName;
            var name = Path.GetFileName(path);
            if (!ByName.TryGetValue(name, out sameName)) return null;
            var distinctPaths = sameName.Select(x => x.Item1).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The exact path already missed, so any decoded path under this name points somewhere
            // else; for example, two path-less entries at 10:00 and 12:00 give 12:00.
            if (distinctPaths.Any(x => x != null)) return null;
            // Only prefetch timestamps, no path.
            return sameName.Max(delegate (Tuple<string, DateTime> x) { return x.Item2; });
        }
    }

    // Read once and cached for five minutes, so several views share one pass
    // over the prefetch folder.
    public static class PrefetchReader
    {
        private static readonly object _gate = new object();
        private static PrefetchIndex _cache;
        private static DateTime _cacheAt;

        public static PrefetchIndex Read()
        {
            lock (_gate)
            {
                // Cache age is measured with UtcNow, so local clock shifts do not change the
                // five-minute expiry; a thread that arrives during a rebuild waits on the lock and
                // then gets the fresh cache.
                if (_cache != null && DateTime.UtcNow - _cacheAt < TimeSpan.FromMinutes(5))
                    return _cache;
                // The drive map is rebuilt with each folder read, so drive changes are picked up
                // once the cache expires.
                _cache = ReadFolder(Folder, DriveMap());
                _cacheAt = DateTime.UtcNow;
                return _cache;
            }
        }

        /// <summary>
        /// Public and writable, and Read takes its value at each rebuild, so reads can be pointed
        /// at another folder.
        /// </summary>
        public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");

        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        private static extern uint RtlGetCompressionWorkSpaceSize(ushort format, out uint bufferWorkSpaceSize, out uint fragmentWorkSpaceSize);

        [System.Runtime.InteropServices.DllImport("ntdll.dll")]
        private static extern uint RtlDecompressBufferEx(ushort format, byte[] uncompressed, uint uncompressedSize,
            byte[] compressed, uint compressedSize, out uint finalSize, byte[] workSpace);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string root, System.Text.StringBuilder volName, int volNameSize,
            out uint serial, out uint maxComponentLen, out uint flags, System.Text.StringBuilder fsName, int fsNameSize);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern uint QueryDosDevice(string deviceName, System.Text.StringBuilder targetPath, int max);

        private const ushort COMPRESSION_FORMAT_XPRESS_HUFF = 4;

        public static PrefetchIndex ReadFolder(string folder, Func<string, string> mapDevicePath)
        {
            var idx = new PrefetchIndex();
            string[] files;
            // A folder that cannot be listed yields an empty index rather than an error.
            try { files = Directory.GetFiles(folder, "*.pf"); }
            catch { return idx; }
            foreach (var f in files)
            {
                // The file name is NAME.EXE-HASH.pf; a name that does not
                // match gives no fallback exe name.
                var exeName = ExeNameFromPfName(Path.GetFileName(f));
                try
                {
                    var p = Parse(File.ReadAllBytes(f));
                    // A null parse or one with no run times is thrown into the catch, so the
                    // write-time fallback applies.
                    if (p == null || p.Item3.Count == 0) throw new InvalidDataException();
                    // The exe name from the header wins over the file-name one, and only the
                    // newest run slot is recorded.
                    idx.Add(p.Item1 ?? exeName, mapDevicePath(p.Item2), p.Item3.Max());
                }
                catch
                {
                    // An uninterpretable file still tells us the image ran
                    // at least as recently as the file was last written.
                    try { if (exeName != null) idx.Add(exeName, null, File.GetLastWriteTime(f)); } catch { }
                }
            }
            return idx;
        }

        public static string ExeNameFromPfName(string pf)
        {
            // For example, APP.EXE-0123ABCD.pf gives app.exe; the suffix must be exactly eight hex
            // digits, and null input is treated as empty and gives null.
            var m = Regex.Match(pf ?? "", @"^(.+)-[0-9A-F]{8}\.pf$", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
        }

        // exe, full path and run times per the v17/23/26/30 header (the
        // run-time slot count is 1 up to v23, 8 from v26 on).
        public static Tuple<string, string, List<DateTime>> Parse(byte[] raw)
        {
            var buf = Decompress(raw);
            // Rejects buffers shorter than 144 bytes or without the expected signature bytes at
            // offsets 4 to 7; the version is the first int.
            if (buf == null || buf.Length < 144 || buf[4] != 0x53 || buf[5] != 0x43 || buf[6] != 0x43 || buf[7] != 0x41) return null;
            int ver = BitConverter.ToInt32(buf, 0);
            // Reads 60 bytes at offset 16, which is at most 30 UTF-16 characters, cut at the first
            // NUL and lower-cased.
            var exe = Encoding.Unicode.GetString(buf, 16, 60).Split('\0')[0].ToLowerInvariant();
            var runs = new List<DateTime>();
            int start, slots;
            switch (ver)
            {
                case 0x11: start = 120; slots = 1; break;  // XP
                case 0x17: start = 128; slots = 1; break;  // Vista
                default:
                    // Any version below 0x1A other than 0x11 and 0x17 returns null; 0x1A and above
                    // use eight slots from offset 128.
                    if (ver < 0x1A) return null;
                    start = 128; slots = 8;                // 8/8.1/10/11
                    break;
            }
            // The bounds check stops early on a short buffer, and zero or negative stamps mark
            // empty slots and are skipped.
            for (int i = 0; i < slots && start + 8 * i + 8 <= buf.Length; i++)
            {
                long ft = BitConverter.ToInt64(buf, start + 8 * i);
                if (ft <= 0) continue;
                // Stamps that cannot be converted are skipped.
                try { runs.Add(DateTime.FromFileTimeUtc(ft).ToLocalTime()); }
                catch { }
            }
            string fullPath = null;
            try
            {
                // The ints at offsets 100 and 104 are taken as the offset and byte length of a
                // NUL-separated UTF-16 string list; the first string ending in a backslash plus
                // the exe name becomes the full path, and any failure leaves it null.
                int mo = BitConverter.ToInt32(buf, 100), ml = BitConverter.ToInt32(buf, 104);
                if (mo > 0 && ml > 0 && mo + ml <= buf.Length)
                    fullPath = Encoding.Unicode.GetString(buf, mo, ml).Split('\0')
                        .FirstOrDefault(s => s.EndsWith("\\" + exe, StringComparison.OrdinalIgnoreCase));
            }
            catch { }
            return Tuple.Create(exe, fullPath, runs);
        }

        // MAM header: u32 signature, u32 uncompressed size, Xpress-Huffman body.
        // Anything else is returned as it is (uncompressed file).
        public static byte[] Decompress(byte[] f)
        {
            if (f == null || f.Length < 8) return null;
            if (f[0] != (byte)'M' || f[1] != (byte)'A' || f[2] != (byte)'M') return f; // uncompressed
            int size = BitConverter.ToInt32(f, 4);
            // The declared size sets the output buffer and must be positive and at most 64 MiB.
            if (size <= 0 || size > 64 * 1024 * 1024) return null;
            uint ws, frag;
            if (RtlGetCompressionWorkSpaceSize(COMPRESSION_FORMAT_XPRESS_HUFF, out ws, out frag) != 0) return null;
            // The body after the 8-byte header is decompressed with a work space of the size ntdll
            // reports, and any nonzero status returns null.
            var body = new byte[f.Length - 8];
            Buffer.BlockCopy(f, 8, body, 0, body.Length);
            var outBuf = new byte[size];
            uint final;
            if (RtlDecompressBufferEx(COMPRESSION_FORMAT_XPRESS_HUFF, outBuf, (uint)size, body, (uint)body.Length,
                    out final, new byte[ws]) != 0) return null;
            return outBuf;
        }

        // \VOLUME{guid-NNNNNNNN}\path or \DEVICE\name\path → "C:\path".
        // Pure function, so it can be tested with simulated drive maps.
        public static string MapDevicePath(string devicePath, IDictionary<string, string> serialToDrive, IDictionary<string, string> deviceToDrive)
        {
            if (string.IsNullOrEmpty(devicePath)) return null;
            // For example, \VOLUME{abc-1a2b3c4d}\Apps\app.exe with 1a2b3c4d mapped to C: gives
            // C:\Apps\app.exe; an unmapped serial gives null rather than a guess.
            var vol = Regex.Match(devicePath, @"^\\VOLUME\{[0-9a-f]+-([0-9a-f]{8})\}(\\.*)$", RegexOptions.IgnoreCase);
            if (vol.Success)
            {
                string drive;
                if (serialToDrive == null || !serialToDrive.TryGetValue(vol.Groups[1].Value.ToLowerInvariant(), out drive)) return null;
                return drive + vol.Groups[2].Value;
            }
            var dev = Regex.Match(devicePath, @"^(\\DEVICE\\[^\\]+)(\\.*)$", RegexOptions.IgnoreCase);
            if (dev.Success)
            {
                string drive;
                // Device names are looked up upper-cased, as DriveMap stores QueryDosDevice
                // targets, and the rest of the path is appended unchanged.
                if (deviceToDrive == null || !deviceToDrive.TryGetValue(dev.Groups[1].Value.ToUpperInvariant(), out drive)) return null;
                return drive + dev.Groups[2].Value;
            }
            return null;
        }

        private static Func<string, string> DriveMap()
        {
            var serial = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var device = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Environment.GetLogicalDrives())
            {
                // Logical drives arrive as roots such as C:\, which are trimmed to C: for both
                // maps.
                var drive = r.Substring(0, 2);
                try
                {
                    uint s, mc, fl;
                    if (GetVolumeInformation(r, null, 0, out s, out mc, out fl, null, 0))
                        serial[s.ToString("x8")] = drive;
                }
                catch { }
                try
                {
                    var sb = new System.Text.StringBuilder(512);
                    if (QueryDosDevice(drive, sb, sb.Capacity) > 0)
                        device[sb.ToString().ToUpperInvariant()] = drive;
                }
                catch { }
            }
            return p => MapDevicePath(p, serial, device);
        }
    }
}
