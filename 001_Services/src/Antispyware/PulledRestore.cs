/*
 * Puts back quarantined files whose detection the cloud has withdrawn, then undoes the
 * startup-entry removals tied to each file. OnPulledChanged compares the old and new pulled-hash
 * lists and passes only newly added hashes to Run. It then logs a summary and adds the restored
 * count to RestoreNotice. Run walks every quarantine record and filters by state, age and hash. It
 * restores a matching file, marks it already back when SameFile finds identical contents at the
 * original path, or counts the path as taken. UndoRelated then searches the rescue records for
 * entries tied to that path within the same window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Services.Rescue;

namespace Services.Antispyware
{
    /// <summary>
    ///     When the cloud pulls a detection by hash, files quarantined for that hash are put
    ///     back to their original place, together with the startup entries removed along
    ///     with them.
    /// </summary>
    public static class PulledRestore
    {
        /// <summary>
        ///     Measured from the time of the quarantine record.
        /// </summary>
        public static readonly TimeSpan Window = TimeSpan.FromDays(30);
        /// <summary>
        /// Counters for one Run. Restored counts files moved back, and PlaceTaken counts paths held
        /// by another file or refused restores. AlreadyBack counts identical files found in place,
        /// Failed counts records that threw, and RelatedUndone counts startup entries fully put
        /// back.
        /// </summary>
        public class Outcome
        {
            public int Restored;
            public int PlaceTaken;
            public int AlreadyBack;
            public int Failed;
            public int RelatedUndone;
        }
        /// <summary>
        ///     An MD5 or SHA-256 in hex: 32 or 64 hex digits.
        /// </summary>
        public static bool IsHash(string s)
        {
            // Length decides the kind, so a 40-digit SHA-1 or any other length is rejected.
            if (string.IsNullOrEmpty(s) || (s.Length != 32 && s.Length != 64))
            {
                return false;
            }
            foreach (char c in s)
            {
                // Upper- and lower-case hex digits both pass.
                if (!Uri.IsHexDigit(c))
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        ///     Hashes in the new list that were not in the old one, lower-case, each once.
        /// </summary>
        public static List<string> GainedHashes(IEnumerable<string> before, IEnumerable<string> after)
        {
            // before is not filtered, so stray non-hash entries there are harmless. Null lists
            // count as empty.
            HashSet<string> old = new HashSet<string>(before ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // Example: before {ABC…} and after {abc…, DEF…, DEF…, "x"} give [def…]. abc matches
            // ignoring case, "x" fails IsHash, and the duplicate DEF collapses after lowering.
            return (after ?? new string[0]).Where(IsHash).Where(h => !old.Contains(h)).Select(h => h.ToLowerInvariant()).Distinct().ToList();
        }
        public static Outcome Run(QuarantineService q, IEnumerable<string> hashes, DateTime nowUtc, Action<string> log = null, RescueCenter rescue = null)
        {
            Outcome o = new Outcome();
            // The set ignores case, so a record's hash matches whether it is stored upper or lower
            // case.
            HashSet<string> set = new HashSet<string>(
                (hashes ?? new string[0]).Where(IsHash), StringComparer.OrdinalIgnoreCase);
            // Without a quarantine or a valid hash, the outcome stays all zero.
            if (q == null || set.Count == 0)
            {
                return o;
            }
            List<QuarantineService.Item> all;
            try
            {
                // If listing fails, nothing is attempted and the zero outcome is returned.
                all = q.List();
            }
            catch (Exception)
            {
                return o;
            }
            foreach (QuarantineService.Item it in all)
            {
                // Each record has its own try, so one failure is counted in Failed and the loop
                // goes on.
                try
                {
                    // Records already restored, or lacking RemovedBy or an original path, are left
                    // alone.
                    if (it.Restored || string.IsNullOrEmpty(it.RemovedBy) || string.IsNullOrEmpty(it.OriginalPath))
                    {
                        continue;
                    }
                    // Only records from the last 30 days count, and one dated more than a day
                    // ahead of now is also skipped. Example: with now at day 40, a record from day
                    // 5 is 35 days old and skipped; one from day 12 is 28 days old and kept.
                    if (nowUtc - it.WhenUtc > Window || it.WhenUtc > nowUtc.AddDays(1))
                    {
                        continue;
                    }
                    // Either stored hash may match. A record with both hashes null never does.
                    if ((it.Md5 == null || !set.Contains(it.Md5)) && (it.Sha256 == null || !set.Contains(it.Sha256)))
                    {
                        continue;
                    }
                    // An existing file at the original path is never overwritten.
                    if (File.Exists(it.OriginalPath))
                    {
                        if (SameFile(it.OriginalPath, it))
                        {
                            // The removed file is already back in place.
                            q.MarkRestored(it.Id);
                            o.AlreadyBack++;
                            log?.Invoke("pulled detection: " + it.OriginalPath + " is already back, record marked");
                            // Related startup entries are put back here too, since the file they
                            // point at is present.
                            o.RelatedUndone += UndoRelated(rescue, it.OriginalPath, nowUtc, log);
                        }
                        else
                        {
                            // Another file holds the path now, so nothing is restored over it.
                            o.PlaceTaken++;
                            log?.Invoke("pulled detection: not restored, " + it.OriginalPath + " now holds another file (quarantine id " + it.Id + ")");
                        }
                        continue;
                    }
                    // A false result is counted as PlaceTaken, not as Failed.
                    if (q.RestoreToOriginalPlace(it.Id))
                    {
                        o.Restored++;
                        log?.Invoke("pulled detection: restored " + it.OriginalPath + " (" + it.ThreatName + ", removed by " + it.RemovedBy + ")");
                        // Startup entries that were removed together with this file.
                        o.RelatedUndone += UndoRelated(rescue, it.OriginalPath, nowUtc, log);
                    }
                    else
                    {
                        o.PlaceTaken++;
                        log?.Invoke("pulled detection: not restored, " + it.OriginalPath + " is taken");
                    }
                }
                catch (Exception e)
                {
                    o.Failed++;
                    log?.Invoke("pulled detection: restore of " + it.Id + " failed: " + e.Message);
                }
            }
            return o;
        }
        /// <summary>
        /// Returns how many rescue entries for this file were undone with no errors and no skipped
        /// parts. It returns 0 when no rescue center or file is given, or when listing fails.
        /// </summary>
        private static int UndoRelated(RescueCenter rescue, string file, DateTime nowUtc, Action<string> log)
        {
            if (rescue == null || string.IsNullOrEmpty(file))
            {
                return 0;
            }
            int done = 0;
            List<RescueEntry> all;
            try
            {
                all = rescue.List();
            }
            catch (Exception)
            {
                return 0;
            }
            foreach (RescueEntry e in all)
            {
                try
                {
                    // Matches by exact path, ignoring case. Entries already undone are skipped, so
                    // a later run does not redo them.
                    if (e.Undone || string.IsNullOrEmpty(e.RelatedFile)
                        || !string.Equals(e.RelatedFile, file, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Uses the same 30-day window and one-day future tolerance as the quarantine
                    // records.
                    if (nowUtc - e.WhenUtc > Window || e.WhenUtc > nowUtc.AddDays(1))
                    {
                        continue;
                    }
                    // Undo reports problems as a list; an empty list means no errors.
                    List<string> errors = rescue.Undo(e.Id);
                    if (errors.Count == 0)
                    {
                        // A skipped entry does not count as put back.
                        if (rescue.LastSkipped == null || rescue.LastSkipped.Count == 0)
                        {
                            done++;
                        }
                    }
                    // Every matching entry is logged, whether or not it counted, with its errors
                    // and skipped parts.
                    log?.Invoke("pulled detection: startup entry " + e.Id + " for " + file
                        + (errors.Count == 0 ? " put back" : " not fully put back: " + string.Join("; ", errors))
                        + (rescue.LastSkipped != null && rescue.LastSkipped.Count > 0
                            ? " (skipped, changed since: " + string.Join("; ", rescue.LastSkipped) + ")" : ""));
                }
                catch (Exception ex)
                {
                    log?.Invoke("pulled detection: undo of " + e.Id + " failed: " + ex.Message);
                }
            }
            return done;
        }
        /// <summary>
        ///     True when the file at the path is the one that was removed (size, then SHA-256).
        /// </summary>
        private static bool SameFile(string path, QuarantineService.Item it)
        {
            try
            {
                // Size is compared first, so a file of different length is rejected without being
                // read.
                FileInfo fi = new FileInfo(path);
                if (fi.Length != it.Size)
                {
                    return false;
                }
                byte[] data;
                // Shared access lets the file be read while other processes hold it open for
                // writing or deletion.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    data = new byte[fs.Length];
                    int read = 0;
                    // Read can return fewer bytes than asked, so it loops until the buffer is full
                    // or the stream ends.
                    while (read < data.Length)
                    {
                        int n = fs.Read(data, read, data.Length - read);
                        if (n <= 0)
                        {
                            break;
                        }
                        read += n;
                    }
                }
                string sha256 = QuarantineService.HashHex(SHA256.Create(), data);
                // A record without a SHA-256 never matches, so its path counts as taken. Any I/O
                // error also returns false.
                return it.Sha256 != null && string.Equals(sha256, it.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static void OnPulledChanged(IEnumerable<string> before, IEnumerable<string> after, Action<string> log)
        {
            try
            {
                // Only hashes new in this change are run; hashes already in the old list are not
                // retried here.
                List<string> gained = GainedHashes(before, after);
                if (gained.Count == 0)
                {
                    return;
                }
                // Uses the default quarantine, the current UTC time and a fresh RescueCenter, so
                // related startup entries are undone as well.
                Outcome o = Run(QuarantineService.Default, gained, DateTime.UtcNow, log, new RescueCenter(null));
                log?.Invoke("pulled detection: " + gained.Count + " new hash(es), " + o.Restored + " restored, "
                    + o.PlaceTaken + " place taken, " + o.AlreadyBack + " already back, " + o.RelatedUndone + " startup entries put back");
                // Only actual restores reach the notice; records found already back are not
                // announced.
                if (o.Restored > 0)
                {
                    RestoreNotice.Add(o.Restored);
                }
            }
            catch (Exception e)
            {
                log?.Invoke("pulled detection: restore failed: " + e.Message);
            }
        }
    }
}
