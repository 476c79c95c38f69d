/*
 * Watches process starts through WMI, decides on each new process and acts on the decision. A
 * silent block kills the process, an ask suspends it and hands a request to the alert, and an
 * allow leaves it running. Each event is moved to the thread pool, where Handle resolves the path,
 * consults definitions, the trust rating and the policy, and may turn an allow into an ask for a
 * remote access tool. For an ask, a pool thread polls the store for the answer and Apply enforces
 * it; an unanswered request is settled by the policy's no-answer rule. Every outcome goes to the
 * activity log and the Activity event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Threading;

namespace Services.Blocker
{
    // Watches for new processes and stops anything the policy says needs asking.
    // The process is suspended as soon as it is seen, while the person decides.
    public class SpywareBlockerService : IDisposable
    {
        ManagementEventWatcher _watcher;
        /// <summary>
        /// Guards the policy's in-memory lists, both while Decide reads them and while Apply adds a
        /// remembered path.
        /// </summary>
        readonly object _gate = new object();

        public event Action<BlockerActivity> Activity;

        public BlockerStore Store { get; }
        public BlockerPolicy Policy { get; } = new BlockerPolicy();

        // Looks a path up among what is already known to be spyware. Reports the
        // detection's name or null. Supplied by the app, so the engine never has
        // to know where the definitions live.
        public Func<string, string> KnownSpywareLookup { get; set; } = _ => null;

        // The known definition for a path, if any. Used instead of
        // KnownSpywareLookup when set.
        public Func<string, Services.Models.Antispyware.FileSpywareDefinition> DefinitionLookup { get; set; }

        // Asks the person about a process.
        public Action<BlockerAlertRequest> ShowAlert { get; set; } = _ => { };

        // Processes we have no business interfering with.
        public Func<string, bool> Scope { get; set; } = _ => true;

        /// <summary>
        /// Applies to each polling loop separately: the wait for an answer, and again the wait on
        /// the notice that follows a no-answer allow.
        /// </summary>
        public TimeSpan AnswerTimeout { get; set; } = TimeSpan.FromMinutes(30);

        // Which way the service learns about new processes.
        //
        // Win32_ProcessStartTrace needs real kernel process-start events; where it
        // fails to open, the service falls back to polling for new Win32_Process
        // instances once a second.
        public bool UseStartTrace { get; set; } = true;
        /// <summary>
        /// Returns the first matching instance's command line. It gives null when no process has
        /// that id any more or the value is not a string.
        /// </summary>
        public Func<int, string> CommandLineOf { get; set; } = pid =>
        {
            // The command line is only read for Lock Mode's decision.
            using (var s = new ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pid))
                foreach (ManagementObject m in s.Get())
                    using (m) return m["CommandLine"] as string;
            return null;
        };

        public SpywareBlockerService(BlockerStore store = null) { Store = store ?? new BlockerStore(); }

        /// <summary>
        /// Replaces the lists rather than merging, so a path removed from the saved file stops
        /// counting. Untrusted files load as empty lists and default settings.
        /// </summary>
        public void ReloadLists()
        {
            var s = Store.LoadSettings();
            Policy.AskAboutUnsigned = s.AskAboutUnsigned;
            Policy.Allowed.Clear();
            foreach (var p in Store.LoadAllowed()) Policy.Allowed.Add(p);
            Policy.Blocked.Clear();
            foreach (var p in Store.LoadBlocked()) Policy.Blocked.Add(p);
        }

        public void Start()
        {
            ReloadLists();

            try
            {
                // The start trace query selects only the two ids the handler reads. The fallback
                // asks WMI to check for new Win32_Process instances every second.
                _watcher = new ManagementEventWatcher(new WqlEventQuery(
                    UseStartTrace
                        ? "SELECT ProcessID, ParentProcessID FROM Win32_ProcessStartTrace"
                        : "SELECT * FROM __InstanceCreationEvent WITHIN 1 WHERE TargetInstance ISA 'Win32_Process'"));
                _watcher.EventArrived += OnEvent;
                _watcher.Start();
            }
            catch (ManagementException) when (UseStartTrace)
            {
                // No start trace here. Try again without it rather than not guard
                // at all.
                UseStartTrace = false;
                // The retry runs with UseStartTrace false, so the exception filter no longer
                // matches and a failure in the polling query reaches the caller.
                Start();
            }
        }

        public void Stop()
        {
            // Errors while stopping are swallowed and the field is cleared, so a later Start
            // builds a new watcher.
            try { _watcher?.Stop(); _watcher?.Dispose(); } catch { }
            _watcher = null;
        }

        public void Dispose() { Stop(); }

        /// <summary>
        /// Runs on the WMI delivery thread. It only reads the ids and resolves the parent, then
        /// queues the real work so a slow decision does not hold up delivery.
        /// </summary>
        void OnEvent(object sender, EventArrivedEventArgs e)
        {
            int pid;
            ParentProcess.Info parent;
            // Any failure reading the child id drops the event with no handling and no log entry.
            try
            {
                // The start trace names both the child and its parent on the event itself;
                // the poll reads them from the new process instance.
                int parentPid = 0;
                if (UseStartTrace) {
                    pid = Convert.ToInt32(e.NewEvent["ProcessID"]);
                    // A missing or unconvertible parent id leaves parentPid at 0, and no parent is
                    // resolved.
                    try { parentPid = Convert.ToInt32(e.NewEvent["ParentProcessID"]); } catch { }
                } else {
                    var t = (ManagementBaseObject)e.NewEvent["TargetInstance"];
                    pid = Convert.ToInt32(t["ProcessId"]);
                    try { parentPid = Convert.ToInt32(t["ParentProcessId"]); } catch { }
                }
                // Resolved here rather than on the pool thread, since the later the check, the
                // more likely the parent has exited or its id has been handed on.
                parent = parentPid > 0 ? ParentProcess.Resolve(parentPid, pid) : null;
            } catch { return; }

            ThreadPool.QueueUserWorkItem(_ => Handle(pid, null, parent));
        }

        // Returns the decision, which the tests use directly.
        public BlockerDecision Handle(int pid, string pathOverride = null, ParentProcess.Info parent = null)
        {
            string path = pathOverride ?? Services.TrustRating.ProcessMonitorService.GetProcessPath(pid);
            // A null or empty path, or one Scope rejects, returns null with no action and no log
            // entry.
            if (string.IsNullOrEmpty(path) || !Scope(path)) return null;
            BlockerDecision d;
            Services.Models.Antispyware.FileSpywareDefinition match = null;

            // Kept for the alert and Preferences; Decide does not read it.
            string trustReason = null;

            // The decision starts as Allow here, so the remote access check below is the only
            // thing that can stop the process.
            if (RemoteAccessOnly)
            {
                // Only remote access tools are looked at; anything else is left alone.
                if (Services.SecurityExtras.RemoteAccessWatch.Match(path) == null)
                    return null;
                d = new BlockerDecision { Verdict = BlockerVerdict.Allow, Reason = "Allowed" };
            }
            else
            {
                // Known spyware is stopped regardless of whether anyone could prove
                // who wrote it: knowing what it is a decision about the file, not
                // about trust in it.
                string known = null;
                if (DefinitionLookup != null)
                {
                    try
                    {
                        match = DefinitionLookup(path);
                        // A definition with no name still counts as known, under a generic label.
                        if (match != null) known = string.IsNullOrEmpty(match.Name) ? "Known spyware" : match.Name;
                    }
                    catch { match = null; }
                }
                else { try { known = KnownSpywareLookup(path); } catch { } }

                // A known file skips the trust rating and gets Unknown with no reason, so
                // trustReason stays null for it.
                var trust = known != null
                    ? new Services.TrustRating.TrustResult { Level = Services.TrustRating.TrustLevel.Unknown }
                    : Services.TrustRating.TrustRatingService.GetTrustRating(path);

                trustReason = trust.Reason;

                // When the file came to exist.
                DateTime? created = null;
                try { created = File.GetCreationTimeUtc(path); } catch { }

                // Fetched before the lock: it is a WMI call, and the lock also guards
                // the in-memory policy lists that Decide reads.
                string command = null;
                if (Policy.Lock != null && Policy.Lock.On)
                    try { command = CommandLineOf(pid); } catch { }

                lock (_gate)
                {
                    // SuspiciousNew needs a definition match and ProtectedFile is only checked for
                    // a known file, so neither can hold for an unknown one.
                    d = Policy.Decide(new BlockerInput
                    {
                        Path = path,
                        Trust = trust.Level,
                        TrustReason = trust.Reason,
                        KnownSpyware = known != null,
                        SpywareName = known,
                        SuspiciousNew = match != null && match.IsSuspiciousNew,
                        ProtectedFile = known != null && Antispyware.ProtectedFiles.Reason(path) != null,
                        FileCreatedUtc = created,
                        Publisher = trust.Publisher,
                        CommandLine = command,
                    });
                }
            }

            // Remote access tools are checked separately, and only where the
            // decision would have let a process through.
            if (d.Verdict == BlockerVerdict.Allow && RemoteAccess != null)
            {
                Services.SecurityExtras.RemoteTool tool = null;
                // ShouldAlert returns a tool when it wants an alert. A throw counts as no alert
                // and keeps the allow.
                try { tool = RemoteAccess.ShouldAlert(path); } catch { }
                if (tool != null)
                {
                    // The override replaces the whole decision, so only the "New on this PC" flag
                    // reaches the alert.
                    d = new BlockerDecision
                    {
                        Verdict = BlockerVerdict.Ask, Reason = "Remote access",
                        Flags = new System.Collections.Generic.List<string> { "New on this PC" },
                    };
                }
            }

            // Allow needs no action here: the process was never suspended and keeps running.
            switch (d.Verdict)
            {
                case BlockerVerdict.BlockSilently:
                    ProcessControl.Kill(pid);
                    // A reason of "Blocked by you" is logged as that; every other silent block
                    // reads just "Blocked".
                    Log(path, d.Reason, d.Reason == "Blocked by you" ? "Blocked by you" : "Blocked", match);
                    break;

                case BlockerVerdict.Ask:
                    // Held before the request is built or written, so the process makes no
                    // progress while the person is asked.
                    ProcessControl.Suspend(pid);
                    var req = new BlockerAlertRequest
                    {
                        Id = Guid.NewGuid().ToString("N"), Path = path, Pid = pid,
                        Reason = d.Reason, Flags = d.Flags, CreatedUtc = DateTime.UtcNow,
                        TrustReason = trustReason,
                    };
                    // Only for a suspicious new detection: many detections are
                    // never suspicious and carry no forensics here.
                    if (match != null && d.Reason == "Suspicious (new detection)")
                    {
                        req.Detection = string.IsNullOrEmpty(match.Name) ? null : match.Name;
                        req.Md5 = match.Md5;
                        req.Sha256 = match.Sha256;
                    }
                    // Who started it, when known.
                    if (parent != null) { req.ParentPid = parent.Pid; req.ParentName = parent.Name; req.ParentPath = parent.Path; req.ParentExited = parent.Exited; }

                    if (!Services.Settings.NotifySettings.Load().Protection)
                    {
                        // The silence switch silences this too. Resolve it now,
                        // since a prompt nobody can answer would otherwise sit
                        // until the timeout.
                        ThreadPool.QueueUserWorkItem(_ => NoAnswer(req, false));
                        break;
                    }

                    // The pending file exists before ShowAlert runs. The wait is queued so Handle
                    // returns its decision without blocking on the person.
                    try { Store.WriteRequest(req); }
                    catch
                    {
                        // Without a pending file no answer can come; settle it now.
                        ThreadPool.QueueUserWorkItem(_ => NoAnswer(req, false));
                        break;
                    }
                    try { ShowAlert(req); } catch { }
                    ThreadPool.QueueUserWorkItem(_ => WaitForAnswer(req));
                    break;
            }

            return d;
        }

        void WaitForAnswer(BlockerAlertRequest req)
        {
            // The alert is recorded as shown before polling starts, with a fresh trust rating.
            try { Services.Utils.AlertReports.Record("blocker", req.Path, Services.TrustRating.TrustRatingService.GetTrustRating(req.Path), null); } catch { }
            var end = DateTime.UtcNow + AnswerTimeout;
            while (DateTime.UtcNow < end)
            {
                // Polled every half second. TakeAnswer consumes the answer file and the pending
                // file together.
                var a = Store.TakeAnswer(req.Id);
                if (a != null)
                {
                    BlockerAlertResult result;
                    try { result = Apply(req, a); }
                    catch { result = new BlockerAlertResult { Id = req.Id }; }

                    try { Store.WriteResult(result); } catch { }
                    return;
                }
                Thread.Sleep(500);
            }

            // On timeout the pending file is removed before the no-answer rule acts.
            Store.RemovePending(req.Id);
            NoAnswer(req, true);
        }

        // No Allow/Block answer came in time. What happens then is the policy's
        // choice. notice is false when Protection is off (a request nothing will
        // read would grow for thirty minutes and then be deleted un-acknowledged).
        void NoAnswer(BlockerAlertRequest req, bool notice)
        {
            // The rule sees only the request. Either branch logs the outcome together with any
            // detection details the request carries.
            if (BlockerPolicy.NoAnswerAllows(req))
            {
                ProcessControl.Resume(req.Pid);
                Log(req.Path, req.Reason, "Allowed (no answer)", req);
                // The notice is a new request with its own Id, so an answer to it is matched apart
                // from the original.
                var note = new BlockerAlertRequest
                {
                    Id = Guid.NewGuid().ToString("N"), Path = req.Path, Pid = req.Pid,
                    Reason = "Allowed (no answer)", Flags = req.Flags, CreatedUtc = DateTime.UtcNow,
                    ParentPid = req.ParentPid, ParentName = req.ParentName, ParentPath = req.ParentPath, ParentExited = req.ParentExited,
                    TrustReason = req.TrustReason,
                };
                // With notice false the process is still resumed and logged; only the follow-up
                // alert is skipped.
                if (!notice) return;
                try { Store.WriteRequest(note); ShowAlert(note); } catch { }
                WaitForNoticeAnswer(note);
            }
            else
            {
                ProcessControl.Kill(req.Pid);
                Log(req.Path, req.Reason, "Blocked (no answer)", req);
            }
        }

        // The notice after a no-answer allow, waited on like any other alert.
        void WaitForNoticeAnswer(BlockerAlertRequest note)
        {
            // A timeout here only removes the pending file, because the process already runs and
            // nothing further is decided.
            var end = DateTime.UtcNow + AnswerTimeout;
            while (DateTime.UtcNow < end)
            {
                var a = Store.TakeAnswer(note.Id);
                if (a != null)
                {
                    BlockerAlertResult result;
                    try { result = Apply(note, a); }
                    catch { result = new BlockerAlertResult { Id = note.Id }; }
                    try { Store.WriteResult(result); } catch { }
                    return;
                }
                Thread.Sleep(500);
            }
            Store.RemovePending(note.Id);
        }

        public Services.SecurityExtras.RemoteAccessWatch RemoteAccess { get; set; }

        // Only remote access tools get asked about; everything else is left
        // alone even where DraleRel could recognise spyware.
        public bool RemoteAccessOnly { get; set; }

        // Whether an allowing answer must have been written by an administrator.
        public bool AllowNeedsAdmin { get; set; }

        // Sends a blocked program to be checked. Attached by the app, which owns
        // the anti-spyware controller; unset in the tests and the service alone.
        public Action<BlockerAlertRequest, bool> SubmitSample { get; set; }

        /// <summary>
        /// Example: with AllowNeedsAdmin set, an answer of Allow and Remember with ByAdmin false is
        /// recorded as "allow-refused" and replaced by a plain block. The process is then killed,
        /// its file may be submitted, and nothing is remembered.
        /// </summary>
        public BlockerAlertResult Apply(BlockerAlertRequest req, BlockerAlertAnswer a)
        {
            var result = new BlockerAlertResult { Id = req.Id };

            // Recorded first, so a refusal below shows as a refusal and not just as
            // an alert that went unanswered.
            try
            {
                Services.Utils.AlertReports.Answer("blocker", req.Path,
                    !a.Allow ? "block" : AllowNeedsAdmin && !a.ByAdmin ? "allow-refused" : "allow");
            }
            catch { }

            // The answer is a file anyone can write. An allowing answer that did
            // not come from an administrator is refused and treated as a block.
            if (AllowNeedsAdmin && (a.Allow || a.TurnOffLockMode) && !a.ByAdmin)
            {
                Log(req.Path, req.Reason, "Allow refused: not from an administrator");
                // The replacement keeps only the Id, so every tick, including Remember, SendSample
                // and TurnOffLockMode, is dropped and the answer acts as a block.
                a = new BlockerAlertAnswer { Id = a.Id };
            }

            // Resumed and Stopped come straight from ProcessControl, so a process that had already
            // gone shows as neither.
            if (a.Allow) result.Resumed = ProcessControl.Resume(req.Pid);
            else result.Stopped = ProcessControl.Kill(req.Pid);

            if (req.Reason == "Lock Mode")
            {
                // Without a guard on the policy, a fresh guard is made only when Lock Mode is to
                // be turned off; a plain allow then touches no Lock Mode list.
                var guard = Policy.Lock
                    ?? (a.TurnOffLockMode ? new LockModeGuard() : null);
                if (a.Allow && guard != null)
                {
                    try { guard.Allow(req.Path); } catch { }
                }
                if (a.TurnOffLockMode && guard != null)
                {
                    try { guard.TurnOff("from the alert (" + Path.GetFileName(req.Path) + " allowed to run)"); } catch { }
                    // LockModeOff is read back from the guard's saved state rather than assumed
                    // from the tick.
                    try { result.LockModeOff = !guard.Load().On; } catch { }
                }
            }

            // Remote access tools have their own ticks, and nothing else's ticks
            // apply: no sample, no Remember into the blocker's lists.
            if (req.Reason == "Remote access" && RemoteAccess != null)
            {
                var rat = Services.SecurityExtras.RemoteAccessWatch.Match(req.Path);
                if (rat != null)
                {
                    // An allow marks the tool as installed by the person. A block without
                    // RemoveProgram only kills, and a failed uninstall start leaves
                    // UninstallerStarted false.
                    if (a.Allow) RemoteAccess.IInstalledIt(rat);
                    else if (a.RemoveProgram)
                    {
                        try { result.UninstallerStarted = RemoteAccess.RemoveIt(rat); } catch { }
                    }
                }
                // "Removed by you" is logged only when the uninstaller started; a removal that did
                // not start reads as a plain block.
                Log(req.Path, req.Reason, a.Allow ? "Allowed by you" : a.RemoveProgram ? (result.UninstallerStarted ? "Removed by you" : "Blocked by you") : "Blocked by you");
                return result;
            }

            // A blocked program's file can be sent on to be checked.
            if (!a.Allow) try { SubmitSample?.Invoke(req, a.SendSample); } catch { }

            // The path joins the in-memory list under the gate and the whole list is saved. That
            // saved file is what ReloadLists reads on the next Start.
            if (a.Remember)
            {
                lock (_gate)
                {
                    if (a.Allow) { Policy.Allowed.Add(req.Path); Store.SaveAllowed(Policy.Allowed); }
                    else { Policy.Blocked.Add(req.Path); Store.SaveBlocked(Policy.Blocked); }
                }
            }

            // The reason becomes the Lock Mode note only when Lock Mode was actually confirmed
            // off.
            Log(req.Path, a.TurnOffLockMode && result.LockModeOff ? "Lock Mode turned off from the alert" : req.Reason, a.Allow ? "Allowed by you" : "Blocked by you", req);
            return result;
        }

        /// <summary>
        /// Used where a definition match is known at decision time, so the detail comes from the
        /// definition itself.
        /// </summary>
        void Log(string path, string reason, string result, Services.Models.Antispyware.FileSpywareDefinition match)
        {
            var act = new BlockerActivity { Program = Path.GetFileName(path), Path = path, Reason = reason, Result = result, WhenUtc = DateTime.UtcNow };
            // What was this, not just that one ran.
            if (match != null)
            {
                act.Detection = string.IsNullOrEmpty(match.Name) ? null : match.Name;
                act.Md5 = match.Md5;
                act.Sha256 = match.Sha256;
                act.SuspiciousNew = match.IsSuspiciousNew;
            }
            Add(act);
        }

        // A recorded detection becomes the detail under the activity line.
        // Without one the log keeps its old shape exactly.
        void Log(string path, string reason, string result, BlockerAlertRequest req = null)
        {
            var act = new BlockerActivity { Program = Path.GetFileName(path), Path = path, Reason = reason, Result = result, WhenUtc = DateTime.UtcNow };
            // Detail is copied only when the request carries a detection name or an MD5, which
            // Handle sets only for a suspicious new detection.
            if (req != null && (req.Detection != null || req.Md5 != null))
            {
                act.Detection = req.Detection;
                act.Md5 = req.Md5;
                act.Sha256 = req.Sha256;
                act.SuspiciousNew = req.Reason == "Suspicious (new detection)";
            }
            Add(act);
        }

        /// <summary>
        /// Each sink swallows its own errors, so a failing log write or Activity handler stops
        /// neither the other nor the caller.
        /// </summary>
        void Add(BlockerActivity act)
        {
            try { Store.AddActivity(act); } catch { }
            try { Activity?.Invoke(act); } catch { }
        }
    }
}
