/*
 * Keeps removed files in a vault folder as pairs: id.qtn holds the scrambled content, and id.json
 * holds a record of the original path, threat, time, remover and the hashes of the unscrambled
 * content. Add and AddBytes both write through Store. Every read goes through LoadTrusted, which
 * validates the id and applies Trusted, and ReadChecked compares content with its recorded hash
 * before it is written back. WriteBack never overwrites, and in a privileged process it refuses a
 * missing folder and pins the folder it writes into. Restored records lose their .qtn and keep
 * their .json until Purge deletes them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.Utils;

namespace Services.Antispyware
{
    /// <summary>
    /// Real quarantine instead of Delete: a removed file comes out of place and
    /// goes into a vault, so the wrongly recorded find - and it happens - can be
    /// returned rather than regretted. A record (.json) stored next to it remembers
    /// the original path.
    /// </summary>
    public class QuarantineService
    {
        /// <summary>One vault for the machine, found the same way by every caller.</summary>
        public static QuarantineService Default { get; } =
            new QuarantineService();

        /// <summary>
        /// Set once in the constructor. Every .qtn and .json path is this folder combined with an
        /// id.
        /// </summary>
        public string Folder { get; }
        /// <summary>
        /// This is the XOR mask for Scramble. Applying Scramble twice with it returns the input.
        /// </summary>
        static readonly byte[] Key = new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88 };

        /// <summary>
        /// At their discretion - delete anyway or give up? - when a threat can't
        /// be put in quarantine. The popup wires it up (it's UI); anything
        /// else says no and the file survives.
        /// </summary>
        public static Func<string, string, bool> ConfirmRemovalWithoutBackup = (_, __) => false;
        private Item LoadTrusted(string id)
        {
            // The id is rejected when it is empty, holds invalid file-name characters (which
            // include path separators) or contains "..", so the combined paths stay inside Folder.
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains("..")) return null;
            string meta = Path.Combine(Folder, id + ".json"), body = Path.Combine(Folder, id + ".qtn");
            if (!File.Exists(meta) || !Trusted(meta)) return null;
            // The body is checked only when it exists. A restored record whose .qtn was deleted
            // still loads.
            if (File.Exists(body) && !Trusted(body)) return null;
            var item = JsonConvert.DeserializeObject<Item>(File.ReadAllText(meta));
            if (item != null) item.Id = id;          // the id was checked above; the card's own idea of it isn't
            return item;
        }
        /// <summary>
        /// Unscrambles the body, then hashes it with SHA-256 when the record has one and with MD5
        /// otherwise. A record with neither hash throws, and a missing body throws from
        /// ReadAllBytes.
        /// </summary>
        byte[] ReadChecked(Item it)
        {
            byte[] bytes = Scramble(File.ReadAllBytes(Path.Combine(Folder, it.Id + ".qtn")));
            var h = (!string.IsNullOrEmpty(it.Sha256) ? HashHex(System.Security.Cryptography.SHA256.Create(), bytes) : (!string.IsNullOrEmpty(it.Md5) ? HashHex(System.Security.Cryptography.MD5.Create(), bytes) : null));
            if (h == null || !string.Equals(h, (!string.IsNullOrEmpty(it.Sha256)) ? it.Sha256 : it.Md5, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("the quarantined copy doesn't match its record");
            return bytes;
        }
        void CheckWritable()
        {
        }
        void TryMarkRestored(Item it, string meta)
        {
            // Failures are swallowed, so a write-back that succeeded still returns success even
            // when the record couldn't be updated.
            try { MarkRestored(it, meta); } catch (Exception) { }
        }
        /// <summary>Creates the file only if nothing is there - otherwise refused over the top of a file that's back in place.</summary>
        bool WriteBack(string target, byte[] bytes)
        {
            string drir = Path.GetDirectoryName(target);
            Microsoft.Win32.SafeHandles.SafeFileHandle pin = null;
            try
            {
                // Only an administrator or SYSTEM process takes this branch. Any other process
                // creates missing folders and then writes.
                if (AsSystem() || DataTrust.ProcessIsAdminOrSystem())
                {
                    // Reconstituting a folder that isn't there in a place the path
                    // picked - the premise of the link attacks; a privileged process
                    // doesn't conjure it into existence on the way.
                    if (!Directory.Exists(drir)) throw new DirectoryNotFoundException("the original folder is gone: restore it from DraleRel opened normally");
                    // The folder is held open across the write, so it can't be
                    // swapped for a link in between; refused when it can't be pinned.
                    string why;
                    // The handle stays open through the write and is released in the finally
                    // block.
                    pin = SafeDelete.PinFolder(drir, out why);
                    if (pin == null) throw new UnauthorizedAccessException("not restored with administrator rights (" + why + "): restore it from DraleRel opened normally");
                }
                else if (!string.IsNullOrEmpty(drir))
                    Directory.CreateDirectory(drir);
                try
                {
                    // CreateNew fails when the target already exists. That case returns false,
                    // while any other IOException propagates.
                    using (var os = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        os.Write(bytes, 0, bytes.Length);
                    return true;
                }
                catch (IOException) when (File.Exists(target)) { return false; }   // over the top of whatever's there - not this time
            }
            finally { pin?.Dispose(); }
        }
        void CheckTarget(string path)
        {
            // Only a process that AsSystem reports as SYSTEM runs these checks. For an
            // administrator, WriteBack still requires an existing, pinned folder.
            if (!AsSystem()) return;
            // A link in the way turns the roll-back into damage somewhere else.
            if (!DataTrust.NoLinksOnTheWay(path)) throw new UnauthorizedAccessException("a link on the way to the original place");
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(path)))) throw new DirectoryNotFoundException("the original folder is gone");
        }
        static bool SameAsRecord(string path, Item it)
        {
            try
            {
                // Only SHA-256 counts. With no recorded SHA-256 or an unreadable file, the result
                // is false, and Restore treats the file as different content.
                if (string.IsNullOrEmpty(it.Sha256)) return false;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sha = System.Security.Cryptography.SHA256.Create())
                    return string.Equals(string.Concat(sha.ComputeHash(fs).Select(b => b.ToString("x2"))), it.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Whether a vault file may be trusted - one somebody else could have written isn't read.</summary>
        public Func<string, bool> Trusted { get; set; } = p => DataTrust.IsTrusted(p);
        /// <summary>Whether the quarantine feature is switched on.</summary>
        public static bool QuarantineOn => FeatureFlags.IsOn("quarantine");

        /// <summary>Whether a file may be removed: always when it was put in quarantine,
        /// when quarantine is off, or when there's nothing left to erase; otherwise only
        /// if asked and the answer was yes.</summary>
        public static bool MayRemove(string quarantineId, bool quarantineOn, bool fileExists, Func<bool> askRemoveAnyway)
        {
            // A file with a quarantine id, a disabled quarantine or a missing file may always go.
            // Otherwise the callback decides, and a null or throwing callback gives false.
            if (quarantineId != null || !quarantineOn || !fileExists) return true;
            try { return askRemoveAnyway != null && askRemoveAnyway(); }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// WriteBack and CheckTarget read this to decide which privileged checks apply.
        /// </summary>
        public Func<bool> AsSystem { get; set; } = () => DataTrust.ProcessIsSystem();
        public QuarantineService(string folder = null)
        {
            // A null folder selects the machine-wide vault under common application data, which is
            // the one Default uses.
            Folder = folder ?? Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "Quarantine");
        }
        static byte[] Scramble(byte[] data)
        {
            var r = new byte[data.Length];
            // Each byte is XORed with Key[i % 8] and with the low byte of i >> 8. At i = 300 that
            // is Key[4] and 1. The same mask applies at the same index, so a second pass restores
            // the data, and the output length always equals the input length.
            for (int i = 0; i < data.Length; i++) r[i] = (byte)(data[i] ^ Key[i % Key.Length] ^ (byte)(i >> 8));
            return r;
        }

        /// <summary>
        /// This clock stamps ids, WhenUtc and RestoredUtc in Store and MarkRestored.
        /// </summary>
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
        /// <summary>
        /// Add returns null for a file larger than this; AddBytes has no such limit.
        /// </summary>
        public long MaxFileSize { get; set; } = 200L * 1024 * 1024;
        /// <summary>
        /// Purge deletes records whose age exceeds this.
        /// </summary>
        public TimeSpan KeepFor { get; set; } = TimeSpan.FromDays(30);

        /// <summary>Copies a file into quarantine. Returns the record id, or null. The original stays where it is.</summary>
        public string Add(string path, string threatName)
        {
            // Records no remover.
            return Add(path, threatName, null);
        }

        /// <summary>Who removed a file: the values for removedBy.</summary>
        public static class Removers { public const string Scan = "scan", QuickCheck = "quickcheck", DownloadCheck = "downloadcheck", Ransomware = "ransomware", Blocker = "blocker"; }
        /// <param name="removedBy">Who removed it - the scan itself, or protection
        /// by itself - so that the popup can confirm the decision instead of making it.</param>
        public string Add(string path, string threatName, string removedBy)
        {
            // With the feature off, nothing is copied and the caller gets null.
            if (!FeatureFlags.IsOn("quarantine")) return null;
            try
            {
                // Any failure here gives null, whether the file is missing, too large, locked
                // exclusively or the vault can't be written.
                var fi = new FileInfo(path);
                if (!fi.Exists || fi.Length > MaxFileSize) return null;
                // Shared for reading: a file open somewhere is exactly what the find's
                // usually about, and has to be taken into the vault, not refused over.
                byte[] data;
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    data = new byte[fs.Length];
                    for (int off = 0; off < data.Length;)
                    {
                        // Read may return fewer bytes than asked, hence the loop; a zero return
                        // ends it early.
                        int n = fs.Read(data, off, data.Length - off);
                        if (n <= 0) break;
                        off += n;
                    }
                }
                return Store(data, path, threatName, removedBy);
            }
            catch (Exception) { return null; }
        }

        /// <summary>The contents are taken over as they are - no second read. For when the
        /// content itself is the evidence and the place it came from is no longer
        /// there (a malicious script stopped in time, say).</summary>
        public string AddBytes(byte[] data, string originalPath, string threatName, string removedBy = null)
        {
            // Unlike Add, this checks neither the feature flag nor a size limit, and exceptions
            // from Store reach the caller.
            return Store(data, originalPath, threatName, removedBy);
        }

        string Store(byte[] data, string originalPath, string threatName, string removedBy)
        {
            Directory.CreateDirectory(Folder);
            var now = UtcNow();
            // The id is the UTC time to the millisecond (17 digits), a dash and 6 hex digits of a
            // new Guid, so ids sort by the time of removal.
            var id = now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The body is written before the record. A failure in between leaves a .qtn without a
            // .json, which List never sees because it enumerates .json files.
            File.WriteAllBytes(Path.Combine(Folder, id + ".qtn"), Scramble(data));
            File.WriteAllText(Path.Combine(Folder, id + ".json"), JsonConvert.SerializeObject(new Item
            {
                Id = id,
                OriginalPath = originalPath,
                ThreatName = threatName,
                Size = data.Length,
                WhenUtc = now,
                RemovedBy = string.IsNullOrEmpty(removedBy) ? null : removedBy,
                Md5 = HashHex(System.Security.Cryptography.MD5.Create(), data),
                Sha256 = HashHex(System.Security.Cryptography.SHA256.Create(), data)
            }));
            return id;
        }
        /// <summary>
        /// Produces lowercase hex and disposes the algorithm it is given, so each call needs a new
        /// instance.
        /// </summary>
        internal static string HashHex(System.Security.Cryptography.HashAlgorithm alg, byte[] data)
        { using (alg) return string.Concat(alg.ComputeHash(data).Select(b => b.ToString("x2"))); }

        /// <summary>
        /// Restores a quarantined finding to where it was found - without reconstituting
        /// a folder that isn't there and without overwriting a file that's back in
        /// place. The record stays, marked as restored.
        /// </summary>
        public bool RestoreToOriginalPlace(string id)
        {
            // This returns false for a missing or untrusted record, one already restored, one
            // without a path, or a path that is occupied again. Errors from CheckTarget,
            // ReadChecked and WriteBack propagate.
            var metaPath = Path.Combine(Folder, id + ".json");
            var it = LoadTrusted(id);
            if (it == null || it.Restored || string.IsNullOrEmpty(it.OriginalPath)
                || File.Exists(it.OriginalPath)) return false;
            CheckWritable();
            // The target is checked before the body is read, so nothing is unscrambled when the
            // folder or the route to it is refused.
            CheckTarget(it.OriginalPath);
            var bytes = ReadChecked(it);
            if (!WriteBack(it.OriginalPath, bytes)) return false;
            TryMarkRestored(it, metaPath);
            return true;
        }

        /// <summary>
        /// Marks a record as restored, discarding the stored copy. For the case where the
        /// file is already back where it was found and the record would otherwise still
        /// count it as removed. Says nothing about the content: there's nothing left to
        /// compare it to.
        /// </summary>
        public void MarkRestored(string id)
        {
            var metaPath = Path.Combine(Folder, id + ".json");
            var it = LoadTrusted(id);
            // An id that doesn't load as a trusted record is ignored silently.
            if (it != null) MarkRestored(it, metaPath);
        }
        void MarkRestored(Item it, string meta)
        {
            // The body is deleted first, with any failure ignored, and the record is then
            // rewritten in full with Restored and RestoredUtc set.
            try { File.Delete(Path.Combine(Folder, it.Id + ".qtn")); } catch (Exception) { }
            it.Restored = true; it.RestoredUtc = UtcNow();
            File.WriteAllText(meta, JsonConvert.SerializeObject(it));
        }
        /// <summary>The record, if it can be trusted; null otherwise.</summary>
        public Item Get(string id)
        {
            // A malformed record or a read error gives null, the same as an untrusted one.
            try { return LoadTrusted(id); } catch (Exception) { return null; }
        }
        /// <summary>
        /// The original content, read back and checked against what went in.
        /// </summary>
        public byte[] ReadOriginal(string id)
        {
            var it = LoadTrusted(id);
            // A content mismatch throws InvalidDataException from ReadChecked.
            if (it == null) throw new FileNotFoundException("no trusted quarantine record", id);
            return ReadChecked(it);
        }

        /// <summary>The not-yet-restored entry that came from this place.</summary>
        public Item Find(string originalPath)
            => List().FirstOrDefault(i => !i.Restored && string.Equals(i.OriginalPath, originalPath, StringComparison.OrdinalIgnoreCase));

        public List<Item> List()
        {
            var result = new List<Item>();
            // Returns records that load as trusted and still have a body, newest first. Restored
            // records drop out because their .qtn is gone, and Find relies on this.
            if (!Directory.Exists(Folder)) return result;
            foreach (var meta in Directory.GetFiles(Folder, "*.json"))
                try
                {
                    var it = LoadTrusted(Path.GetFileNameWithoutExtension(meta));
                    if (it != null && File.Exists(Path.Combine(Folder, it.Id + ".qtn"))) result.Add(it);
                }
                catch (Exception) { }
            return result.OrderByDescending(i => i.WhenUtc).ToList();
        }

        /// <summary>
        /// Returns the path the file goes back to: the original one if free, otherwise one beside it.
        /// </summary>
        public string Restore(string id, System.Action<string> addToIgnoreList = null)
        {
            var metaPath = Path.Combine(Folder, id + ".json");
            var it = LoadTrusted(id);
            if (it == null || string.IsNullOrEmpty(it.OriginalPath)) throw new FileNotFoundException("no trusted quarantine record", id);
            string dir = it.OriginalPath;
            // When a file is at the original path and its SHA-256 matches the record, only the
            // record is marked and nothing is written.
            if (File.Exists(dir) && SameAsRecord(dir, it))
            {
                // The file is back where it was found, and untouched - there's
                // nothing to put back, the record is only marked.
                TryMarkRestored(it, metaPath);
                // In both branches, the callback receives the original path, even when the copy
                // went to the .restored name.
                if (addToIgnoreList != null) addToIgnoreList(it.OriginalPath);
                return dir;
            }
            // "C:\x\a.exe" being taken gives "C:\x\a.exe.restored". If that name is also taken,
            // WriteBack refuses and an IOException follows.
            if (File.Exists(dir)) dir += ".restored";
            CheckWritable();
            CheckTarget(dir);
            var bytes = ReadChecked(it);
            if (!WriteBack(dir, bytes)) throw new IOException("the place is taken: " + dir);
            if (addToIgnoreList != null) addToIgnoreList(it.OriginalPath);
            TryMarkRestored(it, metaPath);
            return dir;
        }
        /// <summary>
        /// Each file is deleted independently, so a missing .qtn doesn't stop the .json from being
        /// removed.
        /// </summary>
        public void Delete(string id)
        {
            foreach (var ext in new[] { ".qtn", ".json" })
                try { File.Delete(Path.Combine(Folder, id + ext)); } catch (Exception) { }
        }

        /// <summary>Deletes records older than KeepFor and those already restored - the disk doesn't fill up with memories.</summary>
        public int Purge()
        {
            // Records are read directly here, without LoadTrusted. A record that deserializes to
            // null, is older than KeepFor or is restored counts as one deletion. Malformed JSON
            // throws inside the loop, and that record stays.
            int n = 0;
            if (!Directory.Exists(Folder)) return 0;
            foreach (var meta in Directory.GetFiles(Folder, "*.json"))
                try
                {
                    var it = JsonConvert.DeserializeObject<Item>(File.ReadAllText(meta));
                    // With KeepFor at 30 days, a record 31 days old is deleted.
                    if (it == null || DateTime.UtcNow - it.WhenUtc > KeepFor || it.Restored)
                    {
                        Delete(Path.GetFileNameWithoutExtension(meta));
                        n++;
                    }
                }
                catch (Exception) { }
            return n;
        }

        /// <summary>What's left in the quarantine, set out as entries the history can undo.</summary>
        public IEnumerable<Services.Rescue.RescueEntry> AsRescueEntries(System.Action<string> addToIgnoreList = null)
            => List().Where(i => !i.Restored).Select(i => new Services.Rescue.RescueEntry
            {
                Id = "quarantine-" + i.Id,
                WhenUtc = i.WhenUtc,
                Category = "Spyware removed",
                HowKey = "Engine.Rescue.QuarantineHow",
                Title = string.IsNullOrEmpty(i.ThreatName)
                    ? Services.Localization.Loc.F("Engine.Rescue.SpywareRemoved", Path.GetFileName(i.OriginalPath))
                    : Services.Localization.Loc.F("Engine.Rescue.SpywareRemovedNamed", Path.GetFileName(i.OriginalPath), i.ThreatName),
                ExternalUndo = () => { try { Restore(i.Id, addToIgnoreList); return true; } catch (Exception) { return false; } }
            });

        /// <summary>
        /// The shape of the .json record. On load, Id is replaced with the validated file id.
        /// </summary>
        public class Item
        {
            public string Id { get; set; }
            public string OriginalPath { get; set; }
            public string ThreatName { get; set; }
            public long Size { get; set; }
            public DateTime WhenUtc { get; set; }
            public bool Restored { get; set; }
            public string RemovedBy { get; set; }
            public string Md5 { get; set; }
            public string Sha256 { get; set; }     // the file's as it went in - what the copy is checked against
            /// <summary>
            /// Null until MarkRestored sets it together with Restored.
            /// </summary>
            public DateTime? RestoredUtc { get; set; }
        }
    }
}
