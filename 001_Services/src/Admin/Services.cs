/*
 * Runs privileged maintenance work, partly in a less privileged caller and partly inside the
 * service. For optional drivers, the caller sends only normalised update ids over AdminChannel.
 * The service re-runs its own Windows Update lookup, installs only the entries it found itself,
 * and returns a JSON Answer that the caller maps back onto its drivers. Registry repairs and
 * malware removal are likewise checked against the service's own fresh scan or definition database
 * before anything is deleted, and malware is removed only after its quarantined copy has been
 * re-verified. DataFolderRepair secures the data root, moves wrongly owned items into a
 * timestamped Discarded folder and locks the sensitive folders. Every outside dependency sits in a
 * static Func or Action field so it can be replaced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using FennoLin.Utils;
using Services.Antispyware;
using Services.DriversUpdater;
using Services.Infrastructure;
using Services.Interfaces;
using Services.Models;
using Services.Reporsitories;
using Services.Scanners;
using Services.Settings;
using Services.Utils;
using Services.Definitions;

namespace Services.Admin
{
    /// <summary>
    /// Installing optional drivers, for the regular console/GUI.
    /// </summary>
    public static class DriversViaService
    {
        /// <summary>
        /// Installs optional drivers by asking the service. Returns null when the
        /// service couldn't be reached. Entries that arrive without an update id are
        /// reported as failed without trying.
        /// </summary>
        public static OptionalDriverInstallReport Install(IList<OptionalDriver> drivers)
        {
            var report = new OptionalDriverInstallReport();
            // Null entries and graphics or firmware drivers are dropped here without a result, so
            // they appear neither in the report nor in the request.
            var list = (drivers ?? new OptionalDriver[0]).Where(d => d != null && !d.IsGraphics && !d.IsFirmware).ToList();
            // Only drivers whose UpdateId parses as a GUID are sent; each of the others gets a
            // Failed result without the service being contacted.
            var ids = list.Where(d => IsUpdateId(d.UpdateId)).ToList();
            foreach (var d in list.Where(d => !IsUpdateId(d.UpdateId)))
                report.Results.Add(new OptionalDriverResult { Driver = d, Outcome = DriverInstallOutcome.Failed, Error = "no longer offered by Windows Update" });
            // With nothing to send, the report (possibly empty) is returned rather than null, so
            // null keeps its single meaning of "service not reached".
            if (ids.Count == 0) return report;

            AdminResponse resp;
            // Ids are normalised by Key and de-duplicated before being joined with ';', which is
            // the separator Handle splits on; " ABC " and "abc" travel as one id.
            try { resp = Send(new AdminRequest { Command = "InstallOptionalDrivers", Name = string.Join(";", ids.Select(d => Key(d.UpdateId)).Distinct()) }); }
            catch (Exception) { resp = null; }
            // An exception from Send is handled exactly like no response at all.
            if (resp == null) return null;          // the caller falls back to installing here
            // A refusal such as Handle's Denied marks every sent driver Failed, carrying the
            // service's message as the error.
            if (!resp.Ok)
            {
                foreach (var d in ids) report.Results.Add(new OptionalDriverResult { Driver = d, Outcome = DriverInstallOutcome.Failed, Error = resp.Message });
                return report;
            }
            Answer a;
            // A successful response carries the Answer as JSON in Message; a message that doesn't
            // parse is caught and treated as no answer.
            try { a = JsonConvert.DeserializeObject<Answer>(resp.Message ?? ""); }
            catch (Exception) { a = null; }
            if (a == null)
            {
                foreach (var d in ids) report.Results.Add(new OptionalDriverResult { Driver = d, Outcome = DriverInstallOutcome.Failed, Error = "no answer from the DraleRel service" });
                return report;
            }
            // Restore point, reboot flag and notes are taken from the service's answer as they
            // are; null Notes counts as none.
            report.RestorePointCreated = a.RestorePoint;
            report.RebootRequired = a.Reboot;
            report.Notes.AddRange(a.Notes ?? new List<string>());
            // Each sent driver is matched to an answer item by normalised id. A driver without a
            // matching item gets no result line, and two drivers sharing one id both receive that
            // item's outcome.
            foreach (var d in ids)
            {
                var item = a.Items?.FirstOrDefault(x => Key(x.Id) == Key(d.UpdateId));
                if (item != null)
                    report.Results.Add(new OptionalDriverResult { Driver = d, Outcome = item.Outcome, Error = item.Error });
            }
            return report;
        }

        /// <summary>
        /// True only in a process that is neither the service itself nor elevated.
        /// </summary>
        public static Func<bool> Active = () => !AdminChannel.InService && !UacUtils.IsProcessElevated;
        /// <summary>
        /// Send and MakeService are replaceable delegates; by default they use AdminChannel and a
        /// new OptionalDriverService.
        /// </summary>
        public static Func<AdminRequest, AdminResponse> Send = r => AdminChannel.Send(r);
        public static Func<OptionalDriverService> MakeService = () => new OptionalDriverService();

        /// <summary>
        /// Requires a non-empty string that Guid.TryParse accepts, so braced or parenthesised GUID
        /// forms pass as well.
        /// </summary>
        public static bool IsUpdateId(string s) => !string.IsNullOrEmpty(s) && Guid.TryParse(s, out _);

        /// <summary>
        /// Null becomes empty, then the value is trimmed and lower-cased invariantly; every id
        /// comparison on both ends goes through this.
        /// </summary>
        private static string Key(string s) => (s ?? "").Trim().ToLowerInvariant();

        /// <summary>
        /// The JSON shape exchanged between Handle and Install; its field names are the contract on
        /// both sides.
        /// </summary>
        public sealed class Answer
        {
            public bool RestorePoint, Reboot;
            public List<Item> Items = new List<Item>();
            public List<string> Notes = new List<string>();
        }

        /// <summary>
        /// One requested id with its outcome; Id is always the normalised form.
        /// </summary>
        public sealed class Item
        {
            public string Id = "";
            public DriverInstallOutcome Outcome;
            public string Error;
        }

        /// <summary>
        /// The service's end: refreshes the optional-driver list, finds the ids asked for
        /// in its own list, installs them, and reports what happened. Only what Windows
        /// Update itself offered is installed: the ids only select from it.
        /// </summary>
        public static AdminResponse Handle(string names)
        {
            // Splitting, normalising, dropping empties and de-duplicating turn "A;;a; B" into
            // ["a","b"].
            var ids = (names ?? "").Split(';').Select(Key).Where(s => s.Length > 0).Distinct().ToList();
            // The whole batch is denied when nothing is left, when there are more than 100 ids, or
            // when even one id isn't a GUID.
            if (ids.Count == 0 || ids.Count > 100 || !ids.All(IsUpdateId))
                return AdminResponse.Denied("not an update ID");
            var service = MakeService();
            // A fresh lookup made by the service itself; null means Windows Update gave no list at
            // all.
            var found = service.Find(CancellationToken.None);
            if (found == null) return AdminResponse.Failed("Windows Update didn't answer");
            // One copy per id.
            var wanted = found.Where(d => ids.Contains(Key(d.UpdateId))).GroupBy(d => Key(d.UpdateId)).Select(g => g.First()).ToList();
            // When none of the requested ids is in the fresh list, nothing is installed.
            if (wanted.Count == 0) return AdminResponse.Denied("not in the service's own Windows Update check");
            // Only entries from the service's own list reach Install; the caller's data selects
            // among them and is never installed itself.
            var report = service.Install(wanted);
            var answer = new Answer { RestorePoint = report.RestorePointCreated, Reboot = report.RebootRequired, Notes = report.Notes };
            // Items follow the requested order. An id that was found but has no result in the
            // report is left out, while an id missing from the lookup gets a Failed item.
            foreach (var id in ids)
            {
                var r = report.Results.FirstOrDefault(x => Key(x.Driver?.UpdateId) == id);
                if (r != null) answer.Items.Add(new Item { Id = id, Outcome = r.Outcome, Error = r.Error });
                else if (!wanted.Any(d => Key(d.UpdateId) == id)) answer.Items.Add(new Item { Id = id, Outcome = DriverInstallOutcome.Failed, Error = "not in the service's own Windows Update check" });
            }
            // The Answer travels back as the success message, which Install deserialises.
            return AdminResponse.Success(JsonConvert.SerializeObject(answer));
        }
    }

    /// <summary>
    /// Fixing machine-wide registry problems, at the service's own end: checked
    /// against the service's own scan and done under LocalSystem, which is allowed
    /// to touch HKLM.
    /// </summary>
    public static class MachineRegistry
    {
        /// <summary>
        /// Each prefix ends in a backslash, so only paths below a hive can match, never a bare hive
        /// name.
        /// </summary>
        private static readonly string[] MachineHives = { @"HKEY_LOCAL_MACHINE\", @"HKEY_CLASSES_ROOT\", @"HKLM\", @"HKCR\" };

        // The service's own scan, re-run at the start of a fix instead of being taken
        // on trust, cached briefly so a batch of fixes runs it once.
        private static readonly object _gate = new object();
        /// <summary>
        /// _issues holds Id strings from the last scan, and null means a scan is due; _scannedUtc
        /// records when that set was built.
        /// </summary>
        private static HashSet<string> _issues;
        private static DateTime _scannedUtc;

        /// <summary>
        /// Forces the next IsCurrentIssue call to rescan.
        /// </summary>
        public static void Reset() { lock (_gate) { _issues = null; } }

        public static bool IsMachineKey(string key)
        {
            // Empty keys and keys containing ".." or a doubled backslash are rejected before the
            // hive test.
            if (string.IsNullOrEmpty(key) || key.Contains("..") || key.Contains(@"\\")) return false;
            // Strictly below a machine-wide hive: never a hive itself, never HKCU.
            return MachineHives.Any(h => key.StartsWith(h, StringComparison.OrdinalIgnoreCase) && key.Length > h.Length);
        }

        /// <summary>
        /// Trims spaces and trailing backslashes, expands the HKLM\ and HKCR\ short forms and
        /// upper-cases the result, so "hklm\Software\X\" and "HKEY_LOCAL_MACHINE\SOFTWARE\X"
        /// canonicalise alike.
        /// </summary>
        private static string Canon(string key)
        {
            var k = (key ?? "").Trim().TrimEnd('\\');
            if (k.StartsWith(@"HKLM\", StringComparison.OrdinalIgnoreCase)) k = @"HKEY_LOCAL_MACHINE\" + k.Substring(5);
            if (k.StartsWith(@"HKCR\", StringComparison.OrdinalIgnoreCase)) k = @"HKEY_CLASSES_ROOT\" + k.Substring(5);
            return k.ToUpperInvariant();
        }
        /// <summary>
        /// Produces "type|KEY|VALUE" with a null value as empty; a whole-key issue therefore ends
        /// in "|", and key and value match regardless of case.
        /// </summary>
        private static string Id(ErrorTypes type, string key, string value)
            => type + "|" + Canon(key) + "|" + (value ?? "").ToUpperInvariant();

        /// <summary>
        /// Did the service's OWN scan find exactly this in exactly this category? The
        /// scan re-runs (cached for ten minutes), so category/key/value are checked,
        /// not believed.
        /// </summary>
        public static bool IsCurrentIssue(ErrorTypes type, string key, string value)
        {
            // Scan and lookup share one lock, so concurrent callers wait for a running scan
            // instead of starting their own.
            lock (_gate)
            {
                // Rescans when no set exists, after Reset, or when the set is older than ten
                // minutes by Now; a set built at minute 0 is reused at minute 9 and rebuilt at
                // minute 11.
                if (_issues == null || Now() - _scannedUtc > TimeSpan.FromMinutes(10))
                {
                    // A null scan result counts as empty, and entries outside machine hives are
                    // filtered out again here.
                    _issues = new HashSet<string>((ScanIssues() ?? new List<RegistryFix>())
                        .Where(f => f != null && IsMachineKey(f.KeyName)).Select(f => Id(f.ErrorType, f.KeyName, f.ValueName)),
                        StringComparer.Ordinal);
                    // The timestamp is taken after the scan finishes, so the ten minutes count
                    // from its end.
                    _scannedUtc = Now();
                }
                return _issues.Contains(Id(type, key, value));
            }
        }

        /// <summary>
        /// Deletes one reported registry problem: a whole key (empty value) or a value under one,
        /// each recorded first as a rescue point that puts it back.
        /// </summary>
        public static string Fix(string category, string key, string value)
        {
            ErrorTypes type;
            // The category must name a defined ErrorTypes member, matched case-sensitively;
            // IsDefined also rejects numeric strings such as "999" that TryParse alone would
            // accept.
            if (string.IsNullOrEmpty(category) || !Enum.TryParse(category, false, out type) || !Enum.IsDefined(typeof(ErrorTypes), type))
                return "unknown category";
            // The key's shape is checked before IsCurrentIssue, so a malformed key never triggers
            // a scan.
            if (!IsMachineKey(key)) return "not a machine-wide key";
            if (!IsCurrentIssue(type, key, value)) return "not an issue the service's own scan found";
            // An empty value deletes the whole key; otherwise only the named value under it.
            string why;
            var ok = WithRescuePoint(key, value, out why);
            // The entry is dropped from the cache whether or not the delete worked, so repeating
            // the same request is refused until a later scan finds it again.
            lock (_gate) { _issues?.Remove(Id(type, key, value)); }
            // Null means success; any other return is a reason string.
            return ok ? null : why ?? "couldn't delete (owned by Windows, or Windows refused)";
        }

        /// <summary>
        /// The delete inside a rescue point: a value is backed up as it is, a key is exported and
        /// imported again on undo. Without a backup nothing is deleted. HKEY_CLASSES_ROOT stands
        /// for the machine's SOFTWARE\Classes.
        /// </summary>
        private static bool WithRescuePoint(string key, string value, out string why)
        {
            why = null;
            var canon = Canon(key);
            var sub = canon.Substring(canon.IndexOf('\\') + 1);
            if (canon.StartsWith(@"HKEY_CLASSES_ROOT\", StringComparison.Ordinal)) sub = @"SOFTWARE\Classes\" + sub;
            var rc = MakeRescue();
            if (rc == null) { why = "no rescue point: left in place"; return false; }
            using (var tx = rc.Begin("Registry fixes", Services.Rescue.RescueTitle.Of("Engine.Rescue.RegistryFixes")))
            {
                tx.How(Services.Rescue.RescueTitle.Of("Engine.Rescue.RegistryFixesHow"));
                bool ok;
                if (string.IsNullOrEmpty(value))
                {
                    var file = Path.Combine(tx.Folder, "key.reg");
                    if (!ExportKey("HKLM", sub, file)) { why = "no backup of the key could be made: left in place"; return false; }
                    tx.UndoCommand("reg.exe", "import \"" + file + "\" /reg:64", "Registry key " + key);
                    ok = DeleteKey(key);
                }
                else
                {
                    tx.BackupRegistryValue("HKLM", sub, value);
                    ok = DeleteValue(key, value);
                    tx.Wrote();
                }
                // A delete that didn't happen leaves nothing to undo.
                if (ok) tx.Commit();
                return ok;
            }
        }

        /// <summary>Where the rescue points go.</summary>
        public static Func<Services.Rescue.RescueCenter> MakeRescue = () => new Services.Rescue.RescueCenter(null);
        /// <summary>
        /// Writes the key (root HKLM, 64-bit view) to a .reg file with reg.exe; true when a
        /// non-empty file was written.
        /// </summary>
        public static Func<string, string, string, bool> ExportKey = (root, sub, file) =>
            new GenericFileScanUtils(new LoggerNoLog()).ExecuteRegistry("reg.exe", "export \"" + root + @"\" + sub + "\" \"" + file + "\" /y /reg:64",
                System.Diagnostics.ProcessWindowStyle.Hidden) == 0 && File.Exists(file) && new FileInfo(file).Length > 0;

        /// <summary>
        /// Now and the delegates below are replaceable.
        /// </summary>
        public static Func<DateTime> Now = () => DateTime.UtcNow;
        /// <summary>
        /// Scans only the active rules whose path is machine-wide, then blocks on the task's Result
        /// without cancellation.
        /// </summary>
        public static Func<List<RegistryFix>> ScanIssues = () =>
        {
            var logger = new LoggerNoLog();
            var settings = new ScannerSettings(logger);
            settings.progressStatus.liveStatistics = new UsageStatisticsUtils(logger);
            using (var scanner = new RegistryScanner(logger))
                return scanner.Scan(settings, RulesEngine.Loaded().GetActiveRegistryRules().Where(r => IsMachineKey(r.Path)).ToList(),
                    CancellationToken.None).Result ?? new List<RegistryFix>();
        };
        /// <summary>
        /// Both deleters report success as a bool.
        /// </summary>
        public static Func<string, bool> DeleteKey = k => new RegistryRepairUtils(new LoggerNoLog()).DeleteRegistryKey(k);
        public static Func<string, string, bool> DeleteValue = (k, v) => new RegistryRepairUtils(new LoggerNoLog()).DeleteRegistryValue(k, v);
    }

    /// <summary>
    /// Removing a detection at the service's own end.
    /// </summary>
    public static class MachineSpyware
    {
        /// <summary>
        /// Refused means a check failed and nothing was kept; InUse means the file remains for
        /// removal at restart with its quarantine copy kept.
        /// </summary>
        public enum Outcome { Removed, InUse, Refused, Failed }

        /// <summary>Is this path a detection the service's own database recognises?</summary>
        public static Func<string, string> Lookup = p => new FileSpywareDefinitionRepository(new LoggerNoLog())
            .LookupFile(p)?.Name;
        /// <summary>
        /// Returns a reason when the path must never be removed, and null otherwise.
        /// </summary>
        public static Func<string, string> Protected = p => ProtectedFiles.Reason(p);
        public static Func<string, string, string> Quarantine = (p, name) =>
        {
            var service = QuarantineService.Default;
            // Returns null, and so blocks removal, when quarantine is off, the file can't be read
            // within MaxFileSize, or its hashes aren't a detection.
            if (!QuarantineService.QuarantineOn) return null;
            var bytes = SafeDelete.ReadChecked(p, service.MaxFileSize, out var why);
            if (bytes == null) return null;
            // The hashes come from the very bytes that are stored, so what is checked is what is
            // kept.
            var md5 = QuarantineService.HashHex(MD5.Create(), bytes);
            var sha = QuarantineService.HashHex(SHA256.Create(), bytes);
            if (!IsDetection(md5, sha)) return null;
            return service.AddBytes(bytes, p, name, "scan");
        };
        /// <summary>
        /// Undoes a quarantine copy; any error is swallowed.
        /// </summary>
        public static Action<string> DeleteQuarantine = id =>
        {
            try { QuarantineService.Default.Delete(id); } catch (Exception) { }
        };
        /// <summary>
        /// Stops processes running from this path so they release the file.
        /// </summary>
        public static Action<string> StopProgram = p => new ProcessUtils().KillProcessByFilePath(p, new LoggerNoLog());
        /// <summary>Deletes the file, retrying a few times while it is in use.</summary>
        public static Func<string, ShredType, string, bool> Delete = (p, shred, sha) =>
        {
            // Up to six attempts (0 to 5), 300 ms apart. Only results starting with "in use" are
            // retried, and any other reason ends the loop at once; SafeDelete.Delete returns null
            // on success and is given the expected SHA-256.
            for (var attempt = 0; ; attempt++)
            {
                var r = SafeDelete.Delete(p, sha, SafeDelete.PassesFor(shred));
                if (r == null) return true;
                if (attempt >= 5 || !r.StartsWith("in use", StringComparison.Ordinal)) return false;
                Thread.Sleep(300);
            }
        };

        /// <summary>
        /// Removes a detection: make sure a quarantine copy exists, then stop who
        /// holds the file, then delete. A file still in use is reported as
        /// "removal at restart".
        /// </summary>
        public static Outcome Remove(string path, ShredType shred, out string why)
        {
            // why is set on every return path.
            why = null;
            string full;
            // A malformed path makes GetFullPath throw, and the removal is refused.
            try { full = Path.GetFullPath(path ?? ""); }
            catch (Exception) { why = "bad path"; return Outcome.Refused; }
            if (string.IsNullOrEmpty(path) || !File.Exists(full)) { why = "no such file"; return Outcome.Refused; }
            // The target itself must not be a reparse point; attributes that can't be read also
            // refuse.
            try { if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) { why = "a link, not a file"; return Outcome.Refused; } }
            catch (Exception) { why = "unreadable"; return Outcome.Refused; }
            // A link anywhere on the way to the path: the service's write goes through it.
            if (!Services.Utils.DataTrust.NoLinksOnTheWay(full)) { why = "a link on the way"; return Outcome.Refused; }
            // Never a Windows file or a program the machine needs: the detection name is never enough.
            var protectedWhy = Protected(full);
            // Protected files are refused before any lookup, whatever their detection name.
            if (protectedWhy != null) { why = "protected: " + protectedWhy; return Outcome.Refused; }
            // The service's own database decides what's a detection.
            var name = Lookup(full);
            // The path must match the database by itself; hashes are checked later in Quarantine.
            if (string.IsNullOrEmpty(name)) { why = "not a known detection (the service's own lookup)"; return Outcome.Refused; }
            // Nothing on disk changes until a quarantine copy exists; without one the file stays
            // and the outcome is Failed.
            var qid = Quarantine(full, name);
            if (qid == null) { why = "no quarantine copy could be made: left in place"; return Outcome.Failed; }
            // Quarantine re-reads the file; what was copied is the only thing that may be deleted.
            Tuple<string, string> hash = null;
            // The stored copy's hashes are read back and checked again; any exception leaves
            // reread false, the copy is discarded and the file stays.
            try { hash = QuarantinedHashes(qid); } catch (Exception) { }
            var reread = false;
            try { reread = hash != null && IsDetection(hash.Item1, hash.Item2); } catch (Exception) { }
            if (!reread)
            {
                DeleteQuarantine(qid);
                why = "the file changed while it was being removed: left in place";
                return Outcome.Refused;
            }
            // Holders are stopped only after the copy is verified, so a refused file never costs a
            // running program.
            StopProgram(full);
            var deleted = false;
            // The stored copy's SHA-256 goes to Delete, tying the deletion to the content that was
            // quarantined.
            try { deleted = Delete(full, shred, hash.Item2); } catch (Exception) { }
            // Success also requires the file to be gone, whatever Delete returned.
            if (!deleted || File.Exists(full))
            {
                // Still there after the process was stopped: if it is in use, removal
                // at restart is a normal outcome - not an error.
                if (File.Exists(full) && (InUse(full)))
                {
                    // The quarantine copy is kept here because the file is still expected to go at
                    // restart.
                    why = name + ": in use (removal at restart)";
                    return Outcome.InUse;
                }
                // Any other failure discards the copy, so quarantine never holds a file that is
                // still in place.
                DeleteQuarantine(qid);
                why = name + ": couldn't be deleted";
                return Outcome.Failed;
            }
            // On success why carries just the detection name.
            why = name;
            return Outcome.Removed;
        }
        /// <summary>The quarantined copy's hashes, for deleting the file exactly as it was read. Null when there is no such item.</summary>
        public static Func<string, Tuple<string, string>> QuarantinedHashes = id =>
        {
            // Reads the stored item's Md5 and Sha256, in that order in the tuple.
            var item = QuarantineService.Default.Get(id);
            return item == null ? null : Tuple.Create(item.Md5, item.Sha256);
        };
        /// <summary>Checks hashes against the service's own database.</summary>
        public static Func<string, string, bool> IsDetection = (md5, sha) =>
            !string.IsNullOrEmpty(new FileSpywareDefinitionRepository(new LoggerNoLog()).LookupHashes(md5, sha)?.Name);
        /// <summary>
        /// Tells a locked file apart from one that simply couldn't be deleted.
        /// </summary>
        public static Func<string, bool> InUse = p => RebootRemovalUtils.IsFileInUse(p);
    }

    /// <summary>
    /// Keeps ProgramData\DraleRel clean: a file or folder there that an administrator
    /// or SYSTEM didn't create is moved aside (or deleted where it can't be moved),
    /// and the folders only DraleRel writes to are locked.
    /// </summary>
    public static class DataFolderRepair
    {
        /// <summary>Folders only DraleRel writes to: set aside when not owned by an administrator, and locked.</summary>
        public static readonly string[] LockedFolders = { "Rescue", "Quarantine", "Definitions", "Protected", "Update" };
        /// <summary>Files that no longer belong at the root: moved aside wherever found.</summary>
        public static readonly string[] OldSensitiveFiles = { "safemode.flag", "secrets-decoys.json", "secrets-alerts.json", "pulled-detections.json", "features.json" };
        /// <summary>Settings folders: moved aside when not owned by an administrator, and created when missing.</summary>
        public static readonly string[] SettingsFolders = { "blocker", "ransomwareshield", "submissions", "selfprotection" };
        /// <summary>
        /// Where everything set aside goes.
        /// </summary>
        public const string DiscardedFolder = "Discarded";

        /// <summary>
        /// Replaceable delegates. Lock and LockOnly call the same LockFolder, LockOnly with false
        /// as its second argument; LockOnly is used on the first pass, Lock once the contents are
        /// cleared.
        /// </summary>
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;
        public static Action<string> Lock = f => Services.Utils.DataTrust.LockFolder(f);
        public static Action<string> LockOnly = f => Services.Utils.DataTrust.LockFolder(f, false);
        public static Action<string> TakeOverRoot = r => Services.Utils.FolderLock.TakeOverRoot(r);
        public static Action<string> ResetToInherited = f => Services.Utils.FolderLock.ResetToInherited(f);

        /// <summary>Puts wrong-owned items aside. Returns how many were moved.</summary>
        public static int Run(Action<string> log)
        {
            // Counts items that left the data folder, whether moved or deleted.
            var moved = 0;
            string root;
            try
            {
                // With no data root, or an error resolving it, nothing is done.
                root = DataTrust.DataRoot();
                if (!Directory.Exists(root)) return 0;
            }
            catch (Exception) { return 0; }
            // A link as the root: don't trust the folder at all, don't touch what
            // a link points at either.
            if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            {
                // log is optional throughout; null only silences the messages.
                if (log != null) log("[Security] ProgramData\\DraleRel is a link: nothing in it is trusted; reinstall DraleRel");
                return 0;
            }
            // The root folder itself: when it isn't owned by an administrator or SYSTEM,
            // or others have rights on it, it is taken over. A folder that can't be
            // taken over leaves everything in it untrusted.
            if (!DataTrust.IsAdminOrSystemSid(DataTrust.OwnerSid(root)) || !DataTrust.RootRulesOk(root))
            {
                // The old owner is read before the takeover so the message can name it.
                var sid = DataTrust.OwnerSid(root);
                try
                {
                    // A takeover that throws ends the run with 0, and nothing is moved.
                    TakeOverRoot(root);
                    if (log != null) log("[Security] ProgramData\\DraleRel was owned by " + sid + " or had others' rights on it: taken over by Administrators");
                }
                catch (Exception ex)
                {
                    if (log != null) log("[Security] ProgramData\\DraleRel is owned by " + sid + " and couldn't be taken over (" + ex.Message + "): nothing in it is trusted");
                    return 0;
                }
                // After a takeover, administrator-owned settings folders are reset to inherited
                // permissions; each failure is logged and the loop continues.
                foreach (var f in SettingsFolders)
                {
                    var p = Path.Combine(root, f);
                    try { if (Directory.Exists(p) && DataTrust.IsAdminOwned(p)) ResetToInherited(p); }
                    catch (Exception ex) { if (log != null) log("[Security] " + f + ": " + ex.Message); }
                }
                DataTrust.ForgetLockCache();
            }
            // One UTC stamp of the form yyyyMMdd-HHmmss names every set-aside folder and Discarded
            // subfolder created in this run.
            var stamp = UtcNow().ToString("yyyyMMdd-HHmmss");
            // Collects folders set aside in place, which are moved into Discarded once it is
            // ready.
            var roots = new List<string>();
            // Locked folders first: a file in their place, or a folder not owned by an
            // administrator, is set aside (a link is removed), then the folder is locked.
            foreach (var f in LockedFolders)
            {
                var p = Path.Combine(root, f);
                try
                {
                    // A file standing where a locked folder belongs, or a folder not owned by an
                    // administrator, is set aside.
                    if ((File.Exists(p) && !Directory.Exists(p)) || (Directory.Exists(p) && !DataTrust.IsAdminOwned(p)))
                    {
                        // Six hex characters from a new GUID keep two runs within the same second
                        // from colliding.
                        var set = Path.Combine(root, f + "-planted-" + stamp + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                        // Read before MoveOrUnlink, because a link is deleted rather than moved
                        // and leaves nothing to carry over.
                        var linked = (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0;
                        MoveOrUnlink(p, set);
                        if (!linked) roots.Add(set);            // a link: nothing inside it to fix
                        if (log != null) log("[Security] the " + f + " folder wasn't created by DraleRel (a user's or a link): set aside");
                    }
                }
                catch (Exception ex) { if (log != null) log("[Security] couldn't set the " + f + " folder aside (" + ex.Message + "): taking it over"); }
                // Locking is attempted for every locked folder regardless of the outcome above,
                // with its own logged failure.
                try { LockOnly(p); }
                catch (Exception ex) { if (log != null) log("[Security] couldn't lock " + f + " (nothing in it is trusted until it is): " + ex.Message); }
            }
            // Discarded is locked before anything is put in it; one not owned by an
            // administrator is left alone and a fresh one is used.
            var discarded = Path.Combine(root, DiscardedFolder);
            try
            {
                // A Discarded folder not owned by an administrator is left alone, and a new
                // uniquely named one is used instead.
                if (Directory.Exists(discarded) && !DataTrust.IsAdminOwned(discarded))
                    discarded = Path.Combine(root, DiscardedFolder + "-" + stamp + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                // Locked before anything goes in; a failure is logged and the moves below are
                // still attempted.
                Lock(discarded);
            }
            catch (Exception ex) { if (log != null) log("[Security] couldn't prepare the Discarded folder: " + ex.Message); }
            // All items from this run go under Discarded\stamp: locked-folder contents under their
            // folder's name, root files and settings folders under "root".
            var set2 = Path.Combine(discarded, stamp);
            // Each set-aside folder counts as one moved item.
            foreach (var r in roots) moved += Move(r, Path.Combine(set2, Path.GetFileName(r)), log, Path.GetFileName(r));
            // Everything inside a locked folder that isn't owned by an administrator
            // (or holds something that isn't) goes too.
            foreach (var f in LockedFolders)
            {
                var p = Path.Combine(root, f);
                try
                {
                    // A folder missing at this point, for instance after being set aside, is
                    // skipped.
                    if (!Directory.Exists(p)) continue;
                    // Only top-level entries are moved, but each one moves as a whole when
                    // anything inside it is untrusted.
                    foreach (var e in Directory.GetFileSystemEntries(p))
                        if (!Trusted(e)) moved += Move(e, Path.Combine(set2, f, Path.GetFileName(e)), log, f + "\\" + Path.GetFileName(e));
                    Lock(p);                            // again, inside it included
                }
                catch (Exception ex) { if (log != null) log("[Security] " + f + ": " + ex.Message); }
            }
            // Files at the root where nothing of this version creates them
            foreach (var f in OldSensitiveFiles)
            {
                var p = Path.Combine(root, f);
                // These old files are moved whatever their owner.
                try { if (File.Exists(p) || Directory.Exists(p)) moved += Move(p, Path.Combine(set2, "root", f), log, f + " (old place; it lives in Protected now)"); }
                catch (Exception ex) { if (log != null) log("[Security] " + f + ": " + ex.Message); }
            }
            foreach (var f in SettingsFolders)
            {
                var p = Path.Combine(root, f);
                // A settings folder is moved only when no administrator owns it.
                try { if (Directory.Exists(p) && !DataTrust.IsAdminOwned(p)) moved += Move(p, Path.Combine(set2, "root", f), log, f + " (folder created by a user)"); }
                catch (Exception ex) { if (log != null) log("[Security] " + f + ": " + ex.Message); }
                // A missing settings folder is created now, by the service.
                try { if (!Directory.Exists(p)) Directory.CreateDirectory(p); }
                catch (Exception) { }
            }
            // A summary is logged only when something actually left the folder.
            if (moved > 0 && log != null) log("[Security] " + moved + " item(s) in ProgramData\\DraleRel weren't created by DraleRel (not owned by Administrators / SYSTEM): moved to " + set2);
            return moved;
        }

        /// <summary>Owned by an administrator or SYSTEM, and for a folder, everything inside it too.</summary>
        private static bool Trusted(string path)
        {
            // Recurses through every level; an unreadable folder counts as untrusted.
            if (!DataTrust.IsAdminOwned(path)) return false;
            if (!Directory.Exists(path)) return true;
            try { foreach (var e in Directory.GetFileSystemEntries(path)) if (!Trusted(e)) return false; return true; }
            catch (Exception) { return false; }
        }

        private static void MoveOrUnlink(string from, string to)
        {
            // The attributes are those of the item itself, so a link is detected before anything
            // follows it.
            var attr = File.GetAttributes(from);
            // A reparse point is removed, not moved.
            if ((attr & FileAttributes.ReparsePoint) != 0)
            {
                // A non-recursive delete removes only the link entry.
                if ((attr & FileAttributes.Directory) != 0) Directory.Delete(from);
                else File.Delete(from);
                return;
            }
            // Creates the whole destination parent chain, such as Discarded\stamp\Update.
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            if ((attr & FileAttributes.Directory) != 0) Directory.Move(from, to);
            else { File.SetAttributes(from, FileAttributes.Normal); File.Move(from, to); }
        }

        /// <summary>Returns 1 if the item is out of the folder (moved aside, or deleted when it couldn't be moved)</summary>
        private static int Move(string from, string to, Action<string> log, string what)
        {
            // Returns 1 when the move or unlink succeeds, so callers can add up results.
            try { MoveOrUnlink(from, to); if (log != null) log("[Security] discarded (not created by DraleRel): " + what); return 1; }
            catch (Exception ex)
            {
                try
                {
                    // The fallback deletes plain files only; a folder that can't be moved stays.
                    if (File.Exists(from) && !Directory.Exists(from)) // files only: never recursive
                    {
                        File.SetAttributes(from, FileAttributes.Normal);
                        File.Delete(from);
                        if (log != null) log("[Security] deleted (not created by DraleRel, couldn't be moved: " + ex.Message + "): " + what);
                        return 1;
                    }
                }
                catch (Exception) { }
                // Items left in place return 0 and aren't counted.
                if (log != null) log("[Security] left in place, ignored (not created by DraleRel, couldn't be moved: " + ex.Message + "): " + what);
                return 0;
            }
        }
    }
}
