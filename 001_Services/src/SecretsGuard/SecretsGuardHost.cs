/*
 * Watches kernel file events for processes that open files under user profiles which are known
 * secret stores or planted decoys, and turns a confirmed read into a stored alert and a tray
 * prompt. Check runs on a timer and on demand under _gate, places decoys and starts the realtime
 * session again if needed. That session's callback, OnEvent, records opens in _opens keyed by file
 * object; when the same process reads one, OnEvent hands it to Consider on the thread pool.
 * Consider filters by trust and rules and batches reads per process in _pending, and a five-second
 * one-shot timer calls Raise, which writes the alert into the shared state file under _stateGate.
 * Handle later applies the user's allow or block answer to that stored alert.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Services.Antispyware;
using Services.Etw;
using Services.Interfaces;
using Services.Ransomware;
using Services.Settings;
using Services.Startup;
using Services.TrustRating;
using Services.Utils;

namespace Services.SecretsGuard
{
    public class SecretsGuardHost : IDisposable
    {
        public const string Feature = "secretsguard";
        /// <summary>
        /// Resolved on every access, so each Load and Save goes through DataTrust for the current
        /// location.
        /// </summary>
        public static string StateFile { get { return DataTrust.ProtectedFile("secrets-alerts.json"); } }

        /// <summary>
        /// Queried on every Check and Handle call; a false result turns the guard off at the next
        /// check and refuses allow and block.
        /// </summary>
        private readonly Func<bool> _isPro;
        /// <summary>
        /// Called only when an alert is raised; an empty result or a missing file means no tray
        /// program is started.
        /// </summary>
        private readonly Func<string> _appPath;
        private readonly ILog _log;
        /// <summary>
        /// Serializes Check with the session teardown in Dispose, so two checks never start two
        /// sessions at once.
        /// </summary>
        private readonly object _gate = new object();

        private Timer _timer;
        private EtwRealtime _etw;
        private List<string> _profiles = new List<string>();
        private List<string> _avFolders = new List<string>();
        /// <summary>
        /// Create events from this process are dropped in OnEvent so the guard's own file work
        /// never counts.
        /// </summary>
        private readonly int _self = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Reads waiting to become one alert, per process id; an entry lives from the first
        /// qualifying read until Raise removes it.
        /// </summary>
        private readonly ConcurrentDictionary<int, Pending> _pending = new ConcurrentDictionary<int, Pending>();
        /// <summary>
        /// Processes last judged not worth an alert, with the executable seen then; a match on both
        /// pid and path skips the trust lookup, while a reused pid with another program is judged
        /// again.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> _quiet = new ConcurrentDictionary<int, string>();
        /// <summary>
        /// Secret files opened but not yet read, keyed by the kernel file object pointer from the
        /// create event, which the read and close events carry too.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, OpenSecret> _opens = new ConcurrentDictionary<ulong, OpenSecret>();
        /// <summary>
        /// Time of the last stale-entry sweep of _opens, done from OnEvent at most every 30
        /// seconds.
        /// </summary>
        private DateTime _lastSweep = DateTime.UtcNow;
        /// <summary>
        /// Only the first matched read is logged, as a sign that the event stream is delivering
        /// reads.
        /// </summary>
        private bool _loggedFirstRead;

        public SecretsGuardHost(Func<bool> isPro, Func<string> appPath, ILog log)
        {
            _isPro = isPro;
            _appPath = appPath;
            _log = log;
        }

        public void Start()
        {
            // First check 55 seconds after start, then every 5 minutes; RequestCheck adds checks
            // between these.
            _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(55), TimeSpan.FromMinutes(5));
        }

        public bool Wanted()
        {
            // All four must hold; Check stops the session and removes decoys as soon as any one
            // fails.
            return _isPro() && FeatureFlags.IsOn(Feature) && !SafeModeFlag.IsOn() && SecretsGuardData.Current != null;
        }

        public void RequestCheck()
        {
            // Runs off the caller's thread; the check still waits on _gate if another one is
            // running.
            ThreadPool.QueueUserWorkItem(_ => Check());
        }

        public void Check()
        {
            lock (_gate)
            {
                try
                {
                    if (!Wanted())
                    {
                        // When turned off, the session is disposed and any decoys placed earlier
                        // are removed, so none are left behind.
                        if (_etw != null) { _etw.Dispose(); _etw = null; _log?.Info("[Secrets Guard] off"); }
                        if (SecretDecoys.Load().Count > 0)
                        {
                            int n = SecretDecoys.RemoveAll(s => _log?.Info(s));
                            _log?.Info("[Secrets Guard] decoys removed: " + n);
                        }
                        return;
                    }

                    // Real user profiles whose folders exist, without a trailing backslash, are
                    // reread on each check so added or removed users are followed.
                    _profiles = ShieldFolders.ReadProfiles()
                        .Where(ShieldFolders.IsRealUser)
                        .Select(p => p.Path.TrimEnd('\\'))
                        .Where(Directory.Exists)
                        .ToList();
                    _avFolders = AntivirusFolders();
                    // Called on every enabled check with the freshly read profile list.
                    SecretDecoys.Place(_profiles, s => _log?.Info(s));

                    // A session that is missing or has stopped on its own is replaced; a running
                    // one is left alone, so repeated checks stay cheap.
                    if (_etw == null || !_etw.Running)
                    {
                        if (_etw != null) _log?.Info("[Secrets Guard] file watch stopped by itself (" + _etw.LastError + "): starting it again");
                        _etw?.Dispose();
                        var n = new EtwRealtime("DraleRel-Secrets");
                        // Start, Enable and Listen must all succeed in this order; on the first
                        // failure the new session is disposed and not kept.
                        if (!n.Start()
                            || !n.Enable(EtwProviders.KernelFile, 4, 416ul)
                            || !n.Listen(OnEvent))
                        {
                            _log?.Info("[Secrets Guard] file watch not started: " + n.LastError);
                            n.Dispose();
                            return;
                        }
                        _etw = n;
                        _log?.Info("[Secrets Guard] on: watching " + _profiles.Count + " profiles, antivirus folders: " + string.Join("; ", _avFolders));
                    }

                    // Bounds the quiet cache; clearing it only means those processes are judged
                    // again on their next read.
                    if (_quiet.Count > 5000) _quiet.Clear();
                }
                catch (Exception ex) { _log?.Error("[Secrets Guard] check failed", ex); }
            }
        }

        // A pointer is four bytes in a 32-bit event and eight in a 64-bit one.
        private static ulong ReadPointer(EtwEvent e, int offset)
        {
            // The 32-bit value is cast through uint so it is zero-extended, never sign-extended,
            // and matches the key stored from the create event.
            return e.PointerSize == 8 ? (ulong)e.ReadInt64(offset) : (uint)e.ReadInt32(offset);
        }

        // Most programs on the machine create files a thousand times a minute, so this
        // has to be cheap before it looks at anything.
        private void OnEvent(EtwEvent e)
        {
            // Cleanup / Close (13/14)
            if (e.Id == 13 || e.Id == 14)
            {
                // The file object is read at offset PointerSize; dropping it on close keeps a
                // later reuse of the same address from matching an old open, and the IsEmpty test
                // keeps this cheap when nothing is tracked.
                if (!_opens.IsEmpty) { OpenSecret _; _opens.TryRemove(ReadPointer(e, e.PointerSize), out _); }
                return;
            }
            // Read (15); counts only for the process that opened the file, or the system.
            if (e.Id == 15)
            {
                if (_opens.IsEmpty) return;
                // Here the file object follows 8 bytes and one pointer, e.g. offset 16 in a 64-bit
                // event and 12 in a 32-bit one.
                ulong file = ReadPointer(e, 8 + e.PointerSize);
                OpenSecret open;
                // A read by another process leaves the entry in place; TryRemove makes sure only
                // one read of an open is ever considered, even when events race.
                if (!_opens.TryGetValue(file, out open)
                    || (e.ProcessId != open.Pid && e.ProcessId > 4)
                    || !_opens.TryRemove(file, out open)) return;
                if (!_loggedFirstRead)
                {
                    _loggedFirstRead = true;
                    _log?.Info("[Secrets Guard] first watched read seen (" + Path.GetFileName(open.Path) + ")");
                }
                // Trust lookups and file reads are slow, so judgment moves to the thread pool and
                // the event callback returns at once.
                ThreadPool.QueueUserWorkItem(_ => Consider(open.Pid, open.Path, open.Target, open.Decoy));
                return;
            }
            // Create (12)
            if (e.Id != 12 || e.ProcessId <= 4 || e.ProcessId == _self) return;
            // The path is the string at the end of the event data, starting after two pointers and
            // 8 bytes (24 in a 64-bit event); Math.Min keeps that start inside a short event.
            string path = e.TrailingUnicodeString(Math.Min(e.UserDataLength, 2 * e.PointerSize + 8));
            // A cheap substring test on the kernel path drops everything outside user profiles
            // before any lookup.
            if (path == null || path.IndexOf("\\Users\\", StringComparison.OrdinalIgnoreCase) < 0) return;
            // Kernel device paths are mapped to drive-letter form before the decoy and target
            // checks; an unmapped path is dropped.
            string dos = ProcessLookup.DosPath(path);
            if (dos == null) return;
            // A decoy needs no target; any other file must match a known secret kind under one of
            // the profiles, the first match winning.
            bool decoy = SecretDecoys.IsDecoyPath(dos);
            SecretTarget target = null;
            if (!decoy)
            {
                foreach (string p in _profiles) { target = SecretTargets.Classify(dos, p, null); if (target != null) break; }
                if (target == null) return;
            }
            // Opened but not read yet; remember the open and judge when a read comes.
            DateTime now = DateTime.UtcNow;
            // Opens that never see a read would pile up, so at most every 30 seconds, or once over
            // 10000 entries, opens older than two minutes are dropped; if still over 10000, the
            // whole table is cleared.
            if (now - _lastSweep > TimeSpan.FromSeconds(30) || _opens.Count > 10000)
            {
                _lastSweep = now;
                foreach (KeyValuePair<ulong, OpenSecret> o in _opens)
                    if (now - o.Value.At > TimeSpan.FromMinutes(2))
                    { OpenSecret _; _opens.TryRemove(o.Key, out _); }
                if (_opens.Count > 10000) _opens.Clear();
            }
            // A later open of the same file object replaces the earlier entry.
            _opens[ReadPointer(e, e.PointerSize)] = new OpenSecret
            { Pid = e.ProcessId, Path = dos, Target = target, Decoy = decoy, At = now };
        }

        private void Consider(int pid, string path, SecretTarget target, bool decoy)
        {
            try
            {
                string exe = ProcessLookup.PathOf(pid);
                // A decoy read still counts when the program path cannot be found, the program
                // then being named by its pid; a real target is ignored in that case.
                if (string.IsNullOrEmpty(exe)) { if (!decoy) return; exe = "pid " + pid; }
                string old;
                // Decoy reads bypass the quiet cache, so every decoy read is judged in full.
                if (!decoy && _quiet.TryGetValue(pid, out old) && old == exe) return;
                // A program whose file is gone is rated unknown without a lookup.
                var trust = File.Exists(exe) ? TrustRatingService.GetTrustRating(exe) : new TrustResult { Level = TrustLevel.Unknown };
                // State is reloaded for each read so an allow saved by Handle applies at once.
                SecretsState state;
                lock (_stateGate) { state = Load(); }
                if (!SecretsRules.ShouldAlert(target, decoy, exe, trust?.Level ?? TrustLevel.Unknown, _avFolders, state.Allowed))
                {
                    // Remembered so further reads by the same program under this pid skip the
                    // trust lookup.
                    if (!decoy) _quiet[pid] = exe;
                    return;
                }
                bool first = false;
                // The first read for a pid creates the summary; later reads inside the window only
                // add to it, so a burst becomes one alert.
                Pending sum = _pending.GetOrAdd(pid, _ => { first = true; return new Pending { Exe = exe, Trust = trust, First = DateTime.UtcNow }; });
                // Each path is listed once per alert, compared without case, under a lock because
                // pool threads add concurrently; a decoy takes its kind from the decoy list, or
                // "decoy" if not found there.
                lock (sum) { if (!sum.Read.Any(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase))) sum.Read.Add(new SecretRead { Path = path, Kind = decoy ? (SecretDecoys.Load().FirstOrDefault(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase))?.Kind ?? "decoy") : target.Kind, Decoy = decoy }); }
                // One-shot: five seconds after the first read, Raise collects everything gathered
                // so far.
                if (first) sum.Timer = new Timer(_ => Raise(pid), null, TimeSpan.FromSeconds(5), Timeout.InfiniteTimeSpan);
            }
            catch (Exception ex) { _log?.Error("[Secrets Guard] check of a read failed", ex); }
        }

        private void Raise(int pid)
        {
            Pending p;
            // Removing first means reads arriving after this point start a new pending entry and a
            // new alert.
            if (!_pending.TryRemove(pid, out p)) return;
            p.Timer?.Dispose();
            try
            {
                // The id joins the UTC time to the millisecond with the pid, and Handle finds the
                // alert by that exact string; TimeUtc is the first read, not the raise time.
                var a = new SecretsAlert
                {
                    Id = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + pid,
                    TimeUtc = p.First,
                    Program = p.Exe,
                    Pids = new List<int> { pid },
                    Trust = (p.Trust?.Level ?? TrustLevel.Unknown).ToString(),
                    Publisher = p.Trust?.Publisher,
                    DownloadedFrom = File.Exists(p.Exe) ? ProcessLookup.DownloadedFrom(p.Exe) : null,
                    FileCreatedUtc = File.Exists(p.Exe) ? File.GetCreationTimeUtc(p.Exe) : (DateTime?)null
                };
                // Copied under the same lock Consider adds under, since a late Consider may still
                // hold this entry.
                lock (p) { a.Read = p.Read.ToList(); }

                // _stateGate is static, so every host in the process serializes its
                // load-modify-save of the state file, here and in Handle.
                lock (_stateGate)
                {
                    SecretsState s = Load();
                    s.Alerts.Insert(0, a);
                    // Newest first, keeping at most 50; e.g. with 51 alerts the oldest, at index
                    // 50, is dropped.
                    if (s.Alerts.Count > 50) s.Alerts.RemoveRange(50, s.Alerts.Count - 50);
                    Save(s);
                }
                _log?.Info("[Secrets Guard] ALERT " + a.Id + ": " + a.Program + " (" + a.Trust + ") read " + a.Read.Count + " secret files: "
                    + string.Join("; ", a.Read.Select(r => r.Kind + (r.Decoy ? " (decoy)" : ""))));

                // The report and tray prompt depend on the protection notification setting; the
                // alert is stored either way.
                if (NotifySettings.Load().Protection)
                {
                    // A reporting failure must not stop the tray prompt.
                    try { AlertReports.Record("secrets", p.Exe, p.Trust, null); } catch (Exception) { }
                    // The tray program is started in the current user's session with the alert id
                    // on its command line.
                    string tray = _appPath();
                    if (!string.IsNullOrEmpty(tray) && File.Exists(tray))
                        ProcessExtensions.StartProcessAsCurrentUser(tray, "\"" + tray + "\" --secretsalert " + a.Id, null, true);
                }
            }
            catch (Exception ex) { _log?.Error("[Secrets Guard] alert failed", ex); }
        }

        /// <summary>
        /// A missing, untrusted, empty or unreadable state file gives a fresh empty state, so
        /// callers never get null.
        /// </summary>
        public static SecretsState Load()
        {
            try
            {
                return File.Exists(StateFile) && DataTrust.IsTrusted(StateFile)
                    ? JsonConvert.DeserializeObject<SecretsState>(File.ReadAllText(StateFile)) ?? new SecretsState()
                    : new SecretsState();
            }
            catch (Exception) { return new SecretsState(); }
        }

        /// <summary>
        /// Callers hold _stateGate, since each save overwrites the whole file with a state they
        /// loaded earlier.
        /// </summary>
        private static void Save(SecretsState s)
        {
            DataTrust.PrepareFolder(Path.GetDirectoryName(StateFile));
            DataTrust.RemoveIfPlanted(StateFile);
            File.WriteAllText(StateFile, JsonConvert.SerializeObject(s, Formatting.Indented));
        }

        // Where the antivirus is installed, so a read of its own data is not an alert
        // either. Read once per check, not per event.
        public static List<string> AntivirusFolders()
        {
            var folders = new List<string>();
            try
            {
                // Asks the security center WMI namespace for each registered antivirus product's
                // signed executables and keeps their folders.
                using (var q = new System.Management.ManagementObjectSearcher(
                    @"root\SecurityCenter2", "SELECT pathToSignedProductExe, pathToSignedReportingExe FROM AntiVirusProduct"))
                    foreach (System.Management.ManagementObject o in q.Get())
                        foreach (string prop in new[] { "pathToSignedProductExe", "pathToSignedReportingExe" })
                        {
                            string exe = Environment.ExpandEnvironmentVariables(o[prop] as string ?? "");
                            // A URI-style path has no folder, so it is skipped.
                            if (exe.StartsWith("windowsdefender://", StringComparison.OrdinalIgnoreCase)) continue;
                            string dir = Path.GetDirectoryName(exe);
                            // Only rooted, distinct folders are kept, and never the system folder,
                            // which would excuse every program there.
                            if (!string.IsNullOrEmpty(dir) && Path.IsPathRooted(dir)
                                && !dir.Equals(Environment.GetFolderPath(Environment.SpecialFolder.System), StringComparison.OrdinalIgnoreCase)
                                && !folders.Contains(dir, StringComparer.OrdinalIgnoreCase))
                                folders.Add(dir);
                        }
            }
            catch (Exception) { }
            // These two folders are always added, even when the query failed, so the result is
            // never empty.
            string prog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Microsoft\Windows Defender\Platform");
            folders.Add(prog);
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender"));
            return folders;
        }

        /// <summary>
        /// Returns success with a message or quarantine id; "recheck" works without Pro, while
        /// allow and block need Pro and a stored alert with this id, and run under _stateGate so
        /// they cannot race Raise.
        /// </summary>
        public Tuple<bool, string> Handle(string action, string id)
        {
            if (action == "recheck") { RequestCheck(); return Tuple.Create(true, ""); }
            if (!_isPro()) return Tuple.Create(false, "Pro only");
            lock (_stateGate)
            {
                SecretsState s = Load();
                SecretsAlert a = s.Alerts.FirstOrDefault(x => x.Id == id);
                if (a == null) return Tuple.Create(false, "no such alert");
                if (action == "allow")
                {
                    // Only an existing file joins the allow list, without case-insensitive
                    // duplicates; the alert is marked allowed either way.
                    if (File.Exists(a.Program) && !s.Allowed.Contains(a.Program, StringComparer.OrdinalIgnoreCase))
                        s.Allowed.Add(a.Program);
                    a.Decision = "allowed";
                    Save(s);
                    try { AlertReports.Answer("secrets", a.Program, "allow"); } catch (Exception) { }
                    _log?.Info("[Secrets Guard] allowed " + a.Program);
                    return Tuple.Create(true, "");
                }
                if (action == "block")
                {
                    // Every process whose executable path matches the alert's program is stopped;
                    // one that cannot be inspected or killed is skipped, and each Process object
                    // is disposed.
                    foreach (Process px in Process.GetProcesses())
                        try { if (string.Equals(ProcessLookup.PathOf(px.Id), a.Program, StringComparison.OrdinalIgnoreCase)) px.Kill(); }
                        catch (Exception) { } finally { px.Dispose(); }
                    // Gives the stopped processes a moment to exit and release the file before it
                    // is read for quarantine.
                    Thread.Sleep(500);
                    string qid = null;
                    if (File.Exists(a.Program) && QuarantineService.QuarantineOn)
                    {
                        try
                        {
                            string fail;
                            // Returns null with a reason when the file cannot be read within the
                            // quarantine size limit; nothing is quarantined then.
                            byte[] bytes = SafeDelete.ReadChecked(a.Program, QuarantineService.Default.MaxFileSize, out fail);
                            if (bytes == null) _log?.Info("[Secrets Guard] not quarantined: " + fail);
                            else
                            {
                                qid = QuarantineService.Default.AddBytes(bytes, a.Program,
                                    "Secrets Guard: read saved passwords and keys", Feature);
                                string qhash = QuarantineService.HashHex(SHA256.Create(), bytes);
                                string failDel = SafeDelete.Delete(a.Program, qhash, 0);
                                if (failDel != null) _log?.Info("[Secrets Guard] quarantined but not deleted: " + failDel);
                            }
                        }
                        catch (Exception ex) { _log?.Error("[Secrets Guard] quarantine failed", ex); }
                    }
                    // The alert is marked blocked whether or not quarantine worked; the return
                    // carries the quarantine id, or an empty string if the program was only
                    // stopped.
                    a.Decision = "blocked";
                    a.QuarantineId = qid;
                    Save(s);
                    try { AlertReports.Answer("secrets", a.Program, "block"); } catch (Exception) { }
                    _log?.Info("[Secrets Guard] blocked " + a.Program + (qid != null ? " (quarantined " + qid + ")" : " (stopped)"));
                    return Tuple.Create(true, qid ?? "");
                }
            }
            // Reached for a known alert with an action other than allow or block.
            return Tuple.Create(false, "unknown action");
        }

        /// <summary>
        /// Stops the timer first so no new timed check starts, then tears down the session under
        /// _gate so it cannot race a running check.
        /// </summary>
        public void Dispose()
        {
            try { if (_timer != null) _timer.Dispose(); } catch (Exception) { }
            lock (_gate) { try { if (_etw != null) _etw.Dispose(); } catch (Exception) { } _etw = null; }
        }

        private static readonly object _stateGate = new object();
        /// <summary>
        /// Reads gathered for one pid until Raise; Read is guarded by locking the Pending object
        /// itself.
        /// </summary>
        private class Pending { public string Exe; public TrustResult Trust; public DateTime First; public List<SecretRead> Read = new List<SecretRead>(); public Timer Timer; }
        /// <summary>
        /// One open of a secret or decoy file; At drives the two-minute sweep.
        /// </summary>
        private class OpenSecret { public int Pid; public string Path; public SecretTarget Target; public bool Decoy; public DateTime At; }
    }
}
