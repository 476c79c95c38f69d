/*
 * Opens an NTFS volume read-only as a raw device and reads its boot sector to learn the sector,
 * cluster and file-table record sizes. It then loads the file table's own run list and the cluster
 * bitmap. ScanDeleted reads each record through ReadMftRecord, repairs it with ApplyFixups and
 * parses names, sizes and data runs with ParseFile. It rates records not marked in use with Rate
 * against the bitmap and builds folder paths from parent references. Recover copies a file's
 * resident bytes or its clusters to a folder on another drive; the static parsers work on plain
 * byte arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Services.FileRecovery
{
    /// <summary>
    /// One decoded run covers Clusters consecutive clusters starting at cluster Lcn. A sparse run
    /// has no clusters on disk, has Lcn -1, and reads back as zeros.
    /// </summary>
    public class DataRun
    {
        public long Lcn;
        public long Clusters;
        public bool Sparse;
    }

    /// <summary>
    /// One file found by ScanDeleted. Either ResidentData or Runs holds its contents, and Size is
    /// the real byte length used to trim what Runs reads.
    /// </summary>
    public class DeletedFile
    {
        public long RecordNumber { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Filled in by ScanDeleted after the scan. It is empty when a parent record on the way up
        /// is missing.
        /// </summary>
        public string Folder { get; set; }
        public long Size { get; set; }
        public DateTime? Modified { get; set; }
        /// <summary>
        /// The lowercased extension including its dot, so ".JPG" becomes ".jpg". A name without an
        /// extension, or a null name, gives an empty string.
        /// </summary>
        public string Extension => Path.GetExtension(Name ?? "").ToLowerInvariant();
        public RecoveryChance Chance { get; set; }

        // Where the contents live - either inside the record itself (small files),
        // or as clusters on the volume listed here.
        public List<DataRun> Runs { get; set; } = new List<DataRun>();
        /// <summary>
        /// Non-null only for files whose data sits inside the record. Rate and Recover check it
        /// before looking at Runs.
        /// </summary>
        public byte[] ResidentData { get; set; }
        /// <summary>
        /// Set from the data attribute's compression flag, and Rate then rates the file Partial at
        /// best.
        /// </summary>
        public bool Compressed { get; set; }
    }

    /// <summary>
    /// Finds and recovers deleted files on an NTFS drive by reading the volume itself
    /// and picking the file table (MFT) apart. Read straight off the raw volume, so it
    /// works on the system drive too - no Windows API in the way.
    ///
    /// Needs admin rights. Nothing on the volume is written, ever - recovered files are
    /// copied out to a folder you choose.
    /// </summary>
    public class NtfsRecoveryService : IDisposable
    {
        /// <summary>
        /// Used to open the volume by device path, such as \\.\C:, so bytes can be read straight
        /// from it.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(string name, uint access, uint share,
            IntPtr sec, uint disposition, uint flags, IntPtr template);

        /// <summary>
        /// Only read access is asked for. Read and write sharing let the volume stay mounted and in
        /// use while it is scanned.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;

        private readonly SafeFileHandle _handle;
        /// <summary>
        /// Wraps _handle. Dispose releases this stream before the handle.
        /// </summary>
        private readonly FileStream _volume;

        public int BytesPerSector { get; private set; }
        public int BytesPerCluster { get; private set; }
        public int RecordSize { get; private set; }
        /// <summary>
        /// The cluster where the file table starts, read from the boot sector. Only record 0 is
        /// read through it; every later record lookup goes through _mftRuns.
        /// </summary>
        private long _mftCluster;
        private List<DataRun> _mftRuns;
        /// <summary>
        /// One bit per cluster, set when the cluster is allocated. It is read once in the
        /// constructor, so ratings reflect the volume as it was then.
        /// </summary>
        private byte[] _bitmap;
        public string DriveRoot { get; }

        public NtfsRecoveryService(string driveLetter)
        {
            // Accepts "C", "C:" or "C:\" alike, because trailing colons and backslashes are
            // stripped before ":\" and ":" are added back.
            DriveRoot = driveLetter.TrimEnd(':', '\\') + ":\\";
            _handle = CreateFile(@"\\.\" + driveLetter.TrimEnd(':', '\\') + ":",
                GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            // Opening a raw volume needs admin rights. On failure this throws with the Win32 error
            // code instead of returning a half-built service.
            if (_handle.IsInvalid)
                throw new UnauthorizedAccessException("Can't open the drive for reading (admin rights needed). Error "
                    + Marshal.GetLastWin32Error());
            // Reads go through a 64 KiB buffer over the handle.
            try
            {
                _volume = new FileStream(_handle, FileAccess.Read, 1 << 16);
                ReadBootSector();
            }
            catch
            {
                _volume?.Dispose();
                _handle.Dispose();
                throw;
            }
        }

        private void ReadBootSector()
        {
            // Offsets follow the NTFS boot sector layout: OEM ID at 3, bytes per sector at 0x0B,
            // sectors per cluster at 0x0D, file-table cluster at 0x30 and record size at 0x40.
            var boot = ReadBytes(0, 512);
            var oem = Encoding.ASCII.GetString(boot, 3, 4);
            if (oem != "NTFS") throw new NotSupportedException("Not an NTFS drive (FAT/exFAT drives and memory cards aren't supported yet).");
            BytesPerSector = BitConverter.ToUInt16(boot, 0x0B);
            BytesPerCluster = BytesPerSector * boot[0x0D];
            _mftCluster = BitConverter.ToInt64(boot, 0x30);

            // Records are either a whole number of clusters, or a power of two shorter than that.
            sbyte sizeField = (sbyte)boot[0x40];
            // For example, 0xF6 reads as -10, giving 1 << 10 = 1024 bytes, and a positive 2 with
            // 4096-byte clusters gives 8192.
            RecordSize = sizeField > 0 ? sizeField * BytesPerCluster : 1 << -sizeField;

            // Record 0 describes the file table itself, so its data runs say where every other
            // record lives. It is read directly from _mftCluster because _mftRuns isn't known yet.
            var mft = ReadBytes(_mftCluster * BytesPerCluster, RecordSize);
            if (!ApplyFixups(mft, BytesPerSector)) throw new InvalidDataException("Couldn't read the file table");
            _mftRuns = FindDataRuns(mft) ?? throw new InvalidDataException("Couldn't read the file table");

            // The cluster bitmap (record 6) tells whether each cluster is still in use.
            var bitmapRec = ReadMftRecord(6) ?? throw new InvalidDataException("Couldn't read the file table");
            var bRuns = FindDataRuns(bitmapRec);
            // The bitmap is trimmed to its real size, so clusters past its end count as free in
            // ClusterInUse.
            long bSize = DataRealSize(bitmapRec);
            _bitmap = ReadRuns(bRuns, bSize);
        }

        private byte[] ReadBytes(long offset, int count)
        {
            var buf = new byte[count];
            _volume.Seek(offset, SeekOrigin.Begin);
            int got = 0;
            // Loops because Read may return fewer bytes than asked. At end of stream the rest of
            // buf stays zero rather than throwing.
            while (got < count)
            {
                int n = _volume.Read(buf, got, count - got);
                if (n <= 0) break;
                got += n;
            }
            return buf;
        }

        private byte[] ReadRuns(List<DataRun> runs, long size)
        {
            using (var ms = new MemoryStream())
            {
                foreach (var run in runs)
                {
                    // Example: with 4096-byte clusters a 2-cluster run adds up to 8192 bytes, but
                    // never more than is left of size. For size 5000 the loop stops after 5000 bytes.
                    long len = Math.Min(run.Clusters * BytesPerCluster, size - ms.Length);
                    if (run.Sparse) ms.Write(new byte[len], 0, (int)len);
                    else ms.Write(ReadBytes(run.Lcn * BytesPerCluster, (int)len), 0, (int)len);
                    if (ms.Length >= size) break;
                }
                var data = ms.ToArray();
                if (data.Length > size) Array.Resize(ref data, (int)size);
                return data;
            }
        }

        /// <summary>
        /// Example: 100 clusters of 4096 bytes with 1024-byte records gives 400 records.
        /// </summary>
        public long MftRecordCount => _mftRuns.Sum(r => r.Clusters) * BytesPerCluster / RecordSize;

        private byte[] ReadMftRecord(long number)
        {
            // Walks the file table's runs in order, subtracting each run's length until the offset
            // falls inside one. Example: record 6 with 1024-byte records is byte 6144, which lies
            // inside a first run of 4 × 4096 bytes, so it is read at that run's start plus 6144.
            // Past the last run this returns null.
            long offsetInMft = number * RecordSize;
            foreach (var run in _mftRuns)
            {
                long runBytes = run.Clusters * BytesPerCluster;
                if (offsetInMft < runBytes)
                {
                    var rec = ReadBytes(run.Lcn * BytesPerCluster + offsetInMft, RecordSize);
                    return ApplyFixups(rec, BytesPerSector) ? rec : null;
                }
                offsetInMft -= runBytes;
            }
            return null;
        }

        /// <summary>
        /// Reads bit lcn % 8 of byte lcn / 8, lowest bit first, so cluster 10 is bit 2 of byte 1.
        /// Negative or out-of-range clusters count as free.
        /// </summary>
        private bool ClusterInUse(long lcn)
            => lcn >= 0 && lcn / 8 < _bitmap.Length && (_bitmap[lcn / 8] & (1 << (int)(lcn % 8))) != 0;

        /// <summary>
        /// NTFS guards each record against torn writes by stashing the last two bytes of
        /// every sector in a table at the record's start. Put them back before reading.
        /// </summary>
        public static bool ApplyFixups(byte[] rec, int bytesPerSector)
        {
            // Fails on arrays shorter than 48 bytes or without the "FILE" signature. The update
            // sequence offset and count are at bytes 4 and 6.
            if (rec == null || rec.Length < 48 || Encoding.ASCII.GetString(rec, 0, 4) != "FILE") return false;
            int usaOffset = BitConverter.ToUInt16(rec, 4);
            int usaCount = BitConverter.ToUInt16(rec, 6);
            if (usaOffset + usaCount * 2 > rec.Length) return false;
            // Entry 0 of the array is the value every sector's last two bytes must hold, and entry
            // i is the real value for sector i. For a 1024-byte record with 512-byte sectors the
            // count is 3, so bytes 510–511 and 1022–1023 are checked and restored.
            for (int i = 1; i < usaCount; i++)
            {
                int sectorEnd = i * bytesPerSector - 2;
                if (sectorEnd + 1 >= rec.Length) break;
                if (rec[sectorEnd] != rec[usaOffset] || rec[sectorEnd + 1] != rec[usaOffset + 1])
                    return false;   // Record is half-written - nothing sensible to parse here.
                // Fixing in place means a mismatch in a later sector returns false with earlier
                // sectors already restored.
                rec[sectorEnd] = rec[usaOffset + i * 2];
                rec[sectorEnd + 1] = rec[usaOffset + i * 2 + 1];
            }
            return true;
        }

        // Attribute types (NTFS internals).
        private const uint ATTR_FILENAME = 0x30;
        private const uint ATTR_DATA = 0x80;
        private const uint ATTR_END = 0xFFFFFFFF;

        /// <summary>
        /// Bytes 22–23 of the record header hold its flags: 0x01 means in use and 0x02 means a
        /// directory.
        /// </summary>
        public static bool IsInUse(byte[] rec) => (BitConverter.ToUInt16(rec, 22) & 0x01) != 0;
        public static bool IsDirectory(byte[] rec) => (BitConverter.ToUInt16(rec, 22) & 0x02) != 0;

        /// <summary>Each attribute says how long it is, so the whole record can be walked like a list of attribute offsets.</summary>
        private static IEnumerable<int> Attributes(byte[] rec)
        {
            // Byte 20 gives the offset of the first attribute, and each attribute's length at +4
            // steps to the next one.
            int off = BitConverter.ToUInt16(rec, 20);
            while (off + 8 <= rec.Length)
            {
                uint type = BitConverter.ToUInt32(rec, off);
                // Stops at the end marker, a zero type, a non-positive length or an attribute
                // running past the record, so a corrupt record ends the walk instead of being read
                // out of range.
                if (type == ATTR_END || type == 0) yield break;
                int len = BitConverter.ToInt32(rec, off + 4);
                if (len <= 0 || off + len > rec.Length) yield break;
                yield return off;
                off += len;
            }
        }

        /// <summary>
        /// A file's contents are usually stored as "runs" - a few numbers saying "the next
        /// so-many clusters, starting here". Decode the lot.
        /// </summary>
        public static List<DataRun> DecodeRuns(byte[] rec, int offset, int end)
        {
            var runs = new List<DataRun>();
            // Each run's offset is relative to the previous run's start cluster, so lcn adds up
            // across runs and starts at 0.
            long lcn = 0;
            while (offset < end && rec[offset] != 0)
            {
                byte header = rec[offset];
                // The low nibble is the byte count of the run length and the high nibble that of
                // the cluster offset, both little-endian. Example: header 0x21 followed by 10, 00
                // 01 gives 0x10 = 16 clusters at offset 0x0100 = 256.
                int lenBytes = header & 0x0F;
                int offBytes = header >> 4;
                // A zero length size, or a run that would cross end, stops decoding and returns
                // the runs read so far.
                if (lenBytes == 0 || offset + 1 + lenBytes + offBytes > end) break;

                long clusters = 0;
                for (int i = 0; i < lenBytes; i++) clusters |= (long)rec[offset + 1 + i] << (8 * i);

                // Example: a single offset byte 0xF0 reads as 240, and the sign step below makes
                // it 240 − 256 = −16.
                long delta = 0;
                for (int i = 0; i < offBytes; i++) delta |= (long)rec[offset + 1 + lenBytes + i] << (8 * i);
                // Offsets are signed - a set top bit on the last byte means the run walks backwards.
                if (offBytes > 0 && (rec[offset + lenBytes + offBytes] & 0x80) != 0)
                    delta -= 1L << (8 * offBytes);

                // No offset bytes marks a sparse run. lcn isn't moved, and the run is stored with
                // Lcn -1.
                bool sparse = offBytes == 0;
                if (!sparse) lcn += delta;
                runs.Add(new DataRun { Lcn = sparse ? -1 : lcn, Clusters = clusters, Sparse = sparse });
                offset += 1 + lenBytes + offBytes;
            }
            return runs;
        }

        /// <summary>
        /// Returns the first matching item, or fallback when none matches. FindDataRuns passes -1
        /// so that a missing attribute can't be mistaken for a real offset.
        /// </summary>
        private static int FirstOrDefault(IEnumerable<int> items, Func<int, bool> match, int fallback)
        {
            foreach (int item in items)
                if (match(item)) return item;
            return fallback;
        }

        public static List<DataRun> FindDataRuns(byte[] rec)
        {
            // Only the unnamed data attribute counts, meaning its name length at +9 is 0; named
            // streams are skipped.
            int off = FirstOrDefault(Attributes(rec),
                o => BitConverter.ToUInt32(rec, o) == ATTR_DATA && rec[o + 9] == 0, -1);
            // Returns null when there is no such attribute or it is resident (+8 is 0), since
            // resident data has no runs. The run list offset is at +32, and decoding stops at the
            // attribute's end.
            if (off < 0 || rec[off + 8] == 0) return null;
            int startOfRuns = BitConverter.ToUInt16(rec, off + 32);
            int attrLen = BitConverter.ToInt32(rec, off + 4);
            return DecodeRuns(rec, off + startOfRuns, off + attrLen);
        }

        private static long DataRealSize(byte[] rec)
        {
            // Resident data takes its size from the value length at +16, non-resident data from
            // the real size at +48. Without an unnamed data attribute the size is 0.
            foreach (int off in Attributes(rec))
                if (BitConverter.ToUInt32(rec, off) == ATTR_DATA && rec[off + 9] == 0)
                    return rec[off + 8] == 0 ? BitConverter.ToUInt32(rec, off + 16) : BitConverter.ToInt64(rec, off + 48);
            return 0;
        }

        /// <summary>Pull the readable bits out of one record - name, size, and where the contents live.</summary>
        public static DeletedFile ParseFile(byte[] rec, long recordNumber, out long parentRecord)
        {
            // parentRecord stays -1 when no resident file name attribute is found, and in that
            // case null is returned anyway.
            parentRecord = -1;
            var f = new DeletedFile { RecordNumber = recordNumber };
            int chosenNameNamespace = -1;

            foreach (int off in Attributes(rec))
            {
                uint type = BitConverter.ToUInt32(rec, off);
                bool nonResident = rec[off + 8] != 0;
                if (type == 0x10 && !nonResident)       // Standard info - the modified time
                {
                    // The value offset is at +20 in a resident attribute header, and the modified
                    // time is the FILETIME 8 bytes into the value. A value that FromFileTimeUtc
                    // rejects leaves Modified null.
                    int valueOff = off + BitConverter.ToUInt16(rec, off + 20);
                    try { f.Modified = DateTime.FromFileTimeUtc(BitConverter.ToInt64(rec, valueOff + 8)).ToLocalTime(); }
                    catch (Exception) { }
                }
                else if (type == ATTR_FILENAME && !nonResident)
                {
                    int valueOff = off + BitConverter.ToUInt16(rec, off + 20);
                    int nameNs = rec[valueOff + 65];    // 1 = long name, 3 = both, 2 = DOS alias
                    // Prefer the long name over the old 8.3 one.
                    int ranking = nameNs == 1 || nameNs == 3 ? 2 : (nameNs == 0 ? 1 : 0);
                    // Namespace 0 ranks between the long-name kinds and the DOS alias, so a record
                    // with several names keeps the best one. Equal ranks keep the first name met.
                    if (ranking > chosenNameNamespace)
                    {
                        chosenNameNamespace = ranking;
                        // The name length at +64 counts UTF-16 characters, hence the × 2, and the
                        // name itself starts at +66.
                        int nameLen = rec[valueOff + 64];
                        f.Name = Encoding.Unicode.GetString(rec, valueOff + 66, nameLen * 2);
                        // Only the low 48 bits of the parent reference are kept, as the parent's
                        // record number.
                        parentRecord = BitConverter.ToInt64(rec, valueOff + 0) & 0xFFFFFFFFFFFF;
                    }
                }
                else if (type == ATTR_DATA && rec[off + 9] == 0)    // Unnamed data = the file contents
                {
                    if (!nonResident)
                    {
                        // For resident data, the length is at +16 and the value offset at +20,
                        // relative to the attribute, so the copy starts at off + valueOff.
                        int len = BitConverter.ToInt32(rec, off + 16);
                        int valueOff = BitConverter.ToUInt16(rec, off + 20);
                        f.Size = len;
                        f.ResidentData = new byte[len];
                        Array.Copy(rec, off + valueOff, f.ResidentData, 0, len);
                    }
                    else
                    {
                        // For non-resident data, the real size is at +48 and the flags at +12,
                        // with bit 0 meaning compressed. Runs are decoded from the offset at +32
                        // up to the attribute's end.
                        f.Size = BitConverter.ToInt64(rec, off + 48);
                        f.Compressed = (BitConverter.ToUInt16(rec, off + 12) & 0x0001) != 0;
                        f.Runs = DecodeRuns(rec, off + BitConverter.ToUInt16(rec, off + 32),
                                            off + BitConverter.ToInt32(rec, off + 4));
                    }
                }
            }
            // A record without a resident file name gives null, and ScanDeleted skips it.
            return f.Name != null ? f : null;
        }

        /// <summary>
        /// How much of this file is still on disk - the reason the file may or may not come
        /// back. Anything resident is rock solid; otherwise check each of its clusters
        /// against the volume's cluster bitmap.
        /// </summary>
        public static RecoveryChance Rate(DeletedFile f, Func<long, bool> clusterInUse)
        {
            if (f.ResidentData != null) return RecoveryChance.Excellent;

            long total = 0, overwritten = 0;
            foreach (var run in f.Runs.Where(r => !r.Sparse))
                for (long i = 0; i < run.Clusters; i++)
                {
                    total++;
                    if (clusterInUse(run.Lcn + i)) overwritten++;
                }

            // Example: 10 clusters with 3 in use gives Partial, and 10 of 10 gives Overwritten. A
            // run list that is empty or only sparse counts 0 clusters and also gives Overwritten.
            if (total == 0) return RecoveryChance.Overwritten;
            if (overwritten == total) return RecoveryChance.Overwritten;
            // Even with no cluster in use, compression or a sparse hole makes the result Partial.
            if (overwritten > 0 || f.Compressed || f.Runs.Any(r => r.Sparse)) return RecoveryChance.Partial;
            return RecoveryChance.Excellent;
        }

        public List<DeletedFile> ScanDeleted(CancellationToken ct, Action<double> progress = null, int maxResults = 100000)
        {
            long count = MftRecordCount;
            // Holds every record that parsed, live or deleted, so paths can pass through folders
            // that still exist.
            var namesByRecord = new Dictionary<long, Tuple<string, long>>();   // record -> (name, parent) for paths
            var found = new List<Tuple<DeletedFile, long>>();

            // maxResults caps the deleted files found, not the records read.
            for (long i = 16; i < count && found.Count < maxResults; i++)  // 0..15 are NTFS's own metadata files
            {
                if (ct.IsCancellationRequested) break;
                // Progress is reported every 1024 records as a fraction of the count, then as 1 at
                // the end. A cancelled scan still builds paths and returns what it found so far.
                if ((i & 1023) == 0) progress?.Invoke((double)i / count);
                byte[] rec;
                // A record that can't be read or lacks the "FILE" signature is skipped, so one bad
                // spot doesn't end the scan.
                try { rec = ReadMftRecord(i); } catch (Exception) { continue; }
                if (rec == null || Encoding.ASCII.GetString(rec, 0, 4) != "FILE") continue;

                DeletedFile f;
                long parent;
                try { f = ParseFile(rec, i, out parent); } catch (Exception) { continue; }
                if (f == null) continue;
                namesByRecord[i] = Tuple.Create(f.Name, parent);

                // Deleted = the record exists but isn't marked in use, and it's a file with contents.
                if (!IsInUse(rec) && !IsDirectory(rec) && f.Size > 0)
                {
                    // Each file is rated against the bitmap read when the service was built.
                    f.Chance = Rate(f, ClusterInUse);
                    found.Add(Tuple.Create(f, parent));
                }
            }

            // Turn "parent record" into a path by walking up until we reach the root (record 5).
            foreach (var t in found)
                t.Item1.Folder = BuildPath(t.Item2, namesByRecord);

            progress?.Invoke(1);
            // Newest first; files without a modified time sort last.
            return found.Select(t => t.Item1).OrderByDescending(f => f.Modified ?? DateTime.MinValue).ToList();
        }

        private string BuildPath(long parent, Dictionary<long, Tuple<string, long>> names)
        {
            var parts = new List<string>();
            // Stops at the root (record 5) or after 64 levels, so a cycle in parent references
            // can't loop forever. Example: parent 40 named "Docs", whose parent is 5, gives
            // "C:\Docs", and a file whose parent is 5 itself gets "C:\".
            for (int depth = 0; depth < 64 && parent != 5; depth++)
            {
                if (!names.TryGetValue(parent, out var p)) return "";  // Parent record is gone too - nothing to show.
                parts.Insert(0, p.Item1);
                parent = p.Item2;
            }
            return DriveRoot + string.Join("\\", parts);
        }

        /// <summary>Where to put a recovered file, without ever putting it back on the drive it came from.</summary>
        public static bool IsSafeTarget(string sourceDriveRoot, string targetFolder)
        {
            if (string.IsNullOrWhiteSpace(targetFolder)) return false;
            try
            {
                // Relative folders are resolved against the current directory first, and any path
                // error counts as unsafe. Example: with source "C:\", "d:\Out" is allowed but
                // "c:\Out" is not, since case is ignored.
                string full = Path.GetFullPath(targetFolder);
                return !string.Equals(Path.GetPathRoot(full).TrimEnd('\\'), sourceDriveRoot.TrimEnd('\\'),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        public string Recover(DeletedFile f, string targetFolder)
        {
            if (!IsSafeTarget(DriveRoot, targetFolder))
                throw new InvalidOperationException("Recover to a different drive, so the deleted data isn't overwritten.");
            Directory.CreateDirectory(targetFolder);
            string name = Path.GetFileName(f.Name);
            string outPath = Path.Combine(targetFolder, name);
            int n = 2;
            // Names already taken get " (2)", " (3)" and so on before the extension, so "a.txt"
            // becomes "a (2).txt" and no existing file is overwritten.
            while (File.Exists(outPath))
                outPath = Path.Combine(targetFolder, Path.GetFileNameWithoutExtension(name) + " (" + n++ + ")" + Path.GetExtension(name));

            // Non-resident contents are read from the clusters as stored, with sparse runs as
            // zeros, and trimmed to Size.
            byte[] data = f.ResidentData ?? ReadRuns(f.Runs, f.Size);
            File.WriteAllBytes(outPath, data);
            return outPath;
        }

        public void Dispose()
        {
            _volume?.Dispose();
            _handle?.Dispose();
        }
    }
}
