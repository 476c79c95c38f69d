/*
 * Keeps the Spyware Blocker watch in the mode that the licence, the saved settings and the feature
 * switches call for, driven by three timers set up in Start. The poll timer calls Tick, which runs
 * the daily licence check at a per-install slot, the hourly flags refresh in between, an optional
 * weekly re-check on the thread pool and, after each daily check, the usage and report sends.
 * Every path that changes the watch goes through CheckNow under _checkGate, which stops, starts or
 * reconfigures the one SpywareBlockerService held in _svc. The heartbeat timer reads _svc to write
 * or remove the file that BlockerStatus.Running checks, and the consent timer polls the file
 * submission question.
 */
using System;
using System.IO;
using System.Threading;
using Services.Interfaces;
using Services.Models.Antispyware;
using Services.Reporsitories;

namespace Services.Blocker
{
    // Runs inside FennoLinUninstaller. Owns one SpywareBlockerService, stops or starts it to
    // match the account's license and the feature switches.
    public class BlockerHost : IDisposable
    {
        // Weekly licence re-check, run from the scheduled tick.
        public static bool WeeklyLicenseRecheck = true;

        // How often the feature flags are refreshed, separate from the licence check.
        public static readonly TimeSpan FeaturesEvery = TimeSpan.FromHours(1);
        /// <summary>
        /// Called again on every CheckNow, so a licence change takes effect at the next check
        /// without a restart.
        /// </summary>
        private readonly Func<bool> _isPro;
        /// <summary>
        /// Resolved at each prompt; a null, empty or missing path means no prompt is shown.
        /// </summary>
        private readonly Func<string> _appPath;
        private readonly ILog _log;
        // 0 or 1: at most one weekly re-check runs at a time.
        private int _recheckBusy;
        /// <summary>
        /// Null while the watch is off. It is replaced only inside CheckNow under _checkGate, but
        /// the heartbeat timer and Dispose also read it.
        /// </summary>
        private SpywareBlockerService _svc;
        /// <summary>
        /// Drives Tick, first after StartDelay and then every Poll.
        /// </summary>
        private Timer _timer;

        // The service's pulse, read by the app to show the Spyware Blocker
        // status (BlockerStatus.Running).
        private Timer _beat;
        /// <summary>
        /// Polls the file submission question every 20 seconds after a 30-second wait; only
        /// outcomes other than none and waiting are logged.
        /// </summary>
        private Timer _consent;
        /// <summary>
        /// Anchors the first scheduled check, which waits StartDelay from this moment.
        /// </summary>
        private DateTime _startedUtc;

        // Clock, replaceable in tests.
        public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        // The last scheduled check in this run. Null until the first one, so the
        // service checks shortly after it starts.
        private DateTime? _lastScheduledUtc;

        // The last feature flags check. Separate from the licence check, so changed
        // switches are picked up by the hour.
        private DateTime? _lastFeaturesUtc;
        /// <summary>
        /// Read in CheckNow; when it is on, WantedMode returns Off whatever the licence or switches
        /// say.
        /// </summary>
        public Func<bool> SafeModeOn { get; set; } = Services.Startup.SafeModeFlag.IsOn;

        // Per-machine offset into the day, -1 until the first check.
        private int _offset = -1;

        // Serialises the licence checks.
        private readonly object _checkGate = new object();

        // Seeds the schedule offset.
        public Func<string> InstallId { get; set; } = ServiceLicenseSchedule.InstallId;

        // Sends the daily usage stats and alert reports after the daily check.
        public bool SendUsageStats { get; set; } = true;

        /// <summary>
        /// Only stores the delegates; nothing runs until Start.
        /// </summary>
        public BlockerHost(Func<bool> isPro, Func<string> appPath, ILog log)
        {
            _isPro = isPro;
            _appPath = appPath;
            _log = log;
        }

        /// <summary>
        /// Off stops the watch. RemoteAccessOnly runs it with only the remote access watch. Full
        /// adds blocking, with Lock Mode and sample uploads as their switches allow.
        /// </summary>
        public enum WatchMode { Off, RemoteAccessOnly, Full }

        // Whether the flags check is due. A timestamp from a later clock than now fires
        // at once rather than waiting out the clock again.
        public static bool FeaturesDue(DateTime? lastUtc, DateTime nowUtc)
        {
            // A null last time returns false, so the hourly refresh stays quiet until the first
            // scheduled check sets the stamp. With the last check at 10:00, a tick at 11:00 is
            // due, one at 10:30 is not, and one at 09:00 after the clock moved back is due at
            // once.
            return lastUtc != null && (nowUtc - lastUtc.Value >= FeaturesEvery || nowUtc < lastUtc.Value);
        }

        public void Start()
        {
            _startedUtc = UtcNow();
            // Tick catches its own exceptions, so a failed check never escapes onto the timer
            // thread.
            _timer = new Timer(_ => Tick(), null, ServiceLicenseSchedule.StartDelay, ServiceLicenseSchedule.Poll);
            // Hooked up before the consent timer exists, so the very first question can already
            // reach the user through AskUpload.
            Services.FileSubmission.SubmissionConsent.AskUser = AskUpload;
            _consent = new Timer(
                _ =>
                {
                    try
                    {
                        var consent = new Services.FileSubmission.SubmissionConsent();
                        var outcome = consent.Tick();
                        if (outcome != "none" && outcome != "waiting")
                            _log?.Info("[File submission] question: " + outcome);
                    }
                    catch (Exception ex) { _log?.Error("[File submission] question failed", ex); }
                },
                null,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(20));
            // Writes once a minute after a 45-second wait; any I/O failure is swallowed and tried
            // again on the next beat.
            _beat = new Timer(_ =>
            {
                try
                {
                    // The heartbeat only counts while the full watch is up; remote access
                    // monitoring alone removes any beat a previous instance left behind.
                    if (_svc != null && !_svc.RemoteAccessOnly)
                    {
                        // UTC round-trip format, so the app reads it the same way.
                        File.WriteAllText(BlockerStatus.HeartbeatFile, DateTime.UtcNow.ToString("o"));
                    }
                    else if (File.Exists(BlockerStatus.HeartbeatFile))
                    {
                        File.Delete(BlockerStatus.HeartbeatFile);
                    }
                }
                catch { }
            },
                null,
                TimeSpan.FromSeconds(45),
                TimeSpan.FromMinutes(1));
        }

        // Called by the poll timer. The clock comes from UtcNow, so the schedule can be
        // driven in tests.
        public void Tick()
        {
            try
            {
                // One reading of the clock serves the whole tick, so the due tests and the stamps
                // set below agree.
                var nowUtc = UtcNow();

                // Read once; a failed read falls back to 0.
                if (_offset < 0)
                {
                    // The offset depends only on the install id, so it is worked out once per
                    // host; a throw from InstallId or the hash pins it at 0, which puts the slot
                    // at midnight UTC.
                    try { _offset = ServiceLicenseSchedule.OffsetMinutes(InstallId()); }
                    catch (Exception) { _offset = 0; }
                }

                // Weekly licence re-check on a background thread, after the first
                // scheduled check; only one runs at a time.
                if (WeeklyLicenseRecheck && _lastScheduledUtc != null
                    && Interlocked.CompareExchange(ref _recheckBusy, 1, 0) == 0)
                {
                    // Copied into a local so the queued work uses this tick's value.
                    var offset = _offset;
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            // The tick offers the re-check on every poll. The three outcomes
                            // tested below mean nothing was checked; any other outcome re-applies
                            // the watch under the same lock as the scheduled path. A throw is
                            // dropped, and the busy flag is released in finally so a later tick
                            // can try again.
                            var outcome = Services.Utils.LicenseRecheck.RunWeeklyIfDue(
                                _log, offset, () => new Services.Utils.SubscriptionUtils().LastValidCheckUtc());
                            if (outcome != "not due" && outcome != "no code" && outcome != "already running")
                                lock (_checkGate) { CheckNow(); }
                        }
                        catch { }
                        finally { Interlocked.Exchange(ref _recheckBusy, 0); }
                    });
                }

                // The daily check is not due: only the hourly flags check may run.
                if (!ServiceLicenseSchedule.Due(_lastScheduledUtc, nowUtc, _startedUtc, _offset))
                {
                    // The flags check: same wake as the licence check, its own clock.
                    if (FeaturesDue(_lastFeaturesUtc, nowUtc))
                    {
                        // Stamped before the check, so a failing check still waits an hour instead
                        // of retrying every poll.
                        _lastFeaturesUtc = nowUtc;
                        _log?.Info("[Spyware Blocker] hourly features.json check");
                        lock (_checkGate) { CheckNow(refreshFlags: true); }
                    }
                    return;
                }

                // Null only before the first scheduled check, which is how the log tells the
                // start-up check from a daily one.
                var atStart = _lastScheduledUtc == null;
                _lastScheduledUtc = nowUtc;
                // The daily check refreshes the flags as well, so the hourly clock restarts from
                // here.
                _lastFeaturesUtc = nowUtc;
                _log?.Info("[Spyware Blocker] license check (" + (atStart ? "service start" : "daily")
                    + "), next around " + ServiceLicenseSchedule.NextSlotUtc(nowUtc, _offset).ToString("u"));
                lock (_checkGate)
                {
                    CheckNow(refreshFlags: true);
                }

                // Once a day, in the service's own context, so the machine gets
                // counted even for the days nobody logged in interactively.
                // Sends the stats first, then the day's report batch.
                if (SendUsageStats)
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try
                        {
                            // Only the sent, failed and rejected results are logged; other results
                            // and any throw pass silently, and the pause and the reports still
                            // follow.
                            var outcome = Services.Utils.UsageStats.TrySendDaily();
                            if (outcome == Services.Utils.UsageStats.SendResult.Sent
                                || outcome == Services.Utils.UsageStats.SendResult.Failed
                                || outcome == Services.Utils.UsageStats.SendResult.Rejected)
                                _log?.Info("[Usage stats] daily batch: " + outcome);
                        }
                        catch { }

                        // Random pause before the reports, so every PC's batch doesn't land
                        // in the same minute.
                        try { System.Threading.Thread.Sleep(TimeSpan.FromSeconds(new Random().Next(120, 900))); } catch { }
                        try
                        {
                            // Compared against the UsageStats result values. This send is tried
                            // even when the stats send threw.
                            var outcome = Services.Utils.AlertReports.TrySendDaily();
                            if (outcome == Services.Utils.UsageStats.SendResult.Sent
                                || outcome == Services.Utils.UsageStats.SendResult.Failed
                                || outcome == Services.Utils.UsageStats.SendResult.Rejected)
                                _log?.Info("[Alert reports] daily batch: " + outcome);
                        }
                        catch { }
                    });
            }
            catch (Exception ex) { _log?.Error("[Spyware Blocker] scheduled check failed", ex); }
        }

        // The app asks the service to re-check the licence now. Requests arriving while
        // one is still queued are folded into it.
        private int _queued;
        /// <summary>
        /// Sets _queued to 1; a caller that finds it already 1 returns, because the check already
        /// queued will cover its request.
        /// </summary>
        public void RequestCheck(string reason)
        {
            if (Interlocked.Exchange(ref _queued, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Cleared before the check runs, so a request arriving during the check queues one
                // more and sees its own change applied.
                Interlocked.Exchange(ref _queued, 0);
                _log?.Info("[Spyware Blocker] license re-check asked by the app (" + reason + ")");
                Check();
            });
        }

        // Entry point for user-initiated re-checks (RequestCheck). Takes the same lock
        // as the periodic path.
        public void Check()
        {
            lock (_checkGate)
                CheckNow();
        }

        // refreshFlags: only the scheduled wakes pull features.json.
        private void CheckNow(bool refreshFlags = false)
        {
            try
            {
                // Pulls features.json before the mode is worked out, so the switches read below
                // are the fresh ones.
                if (refreshFlags) Services.Utils.FeatureFlags.Refresh();

                // A new store on each check, so a changed Enabled switch is read here rather than
                // remembered.
                var store = new BlockerStore();
                var safeMode = SafeModeOn();
                var mode = WantedMode(_isPro(), store.LoadSettings().Enabled,
                    Services.Utils.FeatureFlags.IsOn("blocker"), Services.Utils.FeatureFlags.IsOn("remoteaccess"), safeMode);

                // The wanted mode changed under a running watch: stop it, so it is
                // started again below in the right mode.
                if (_svc != null && (mode == WatchMode.Off || _svc.RemoteAccessOnly != (mode == WatchMode.RemoteAccessOnly)))
                {
                    _svc.Stop();
                    _svc = null;
                    _log?.Info("[Spyware Blocker] off");
                }

                if (mode != WatchMode.Off && _svc == null)
                {
                    // The lookups and the alert are bound to this host's methods, so definition
                    // matching and user prompts run on the service side.
                    _svc = new SpywareBlockerService(store)
                    {
                        KnownSpywareLookup = LookupDefinitions,
                        DefinitionLookup = LookupMatch,
                        ShowAlert = Alert,
                        RemoteAccessOnly = mode == WatchMode.RemoteAccessOnly,
                        // Service has the admin token: no elevation needed.
                        AllowNeedsAdmin = true
                    };
                    // The baseline is taken before Start, so tools already present are recorded
                    // before the watch can report them.
                    if (mode == WatchMode.RemoteAccessOnly) TakeRemoteBaselineOnce();
                    _svc.Start();
                    _log?.Info(
                        (mode == WatchMode.Full ? "[Spyware Blocker] on (" : "[Spyware Blocker] remote access alert only (")
                        + (_svc.UseStartTrace ? "start trace" : "creation poll") + ")");
                }
                else
                {
                    // Lists may have changed even while the mode stayed the same.
                    _svc?.ReloadLists();
                }

                if (_svc != null && _svc.RemoteAccessOnly)
                {
                    // Remote access only: no Lock Mode and no sample uploads, just the
                    // remote access watch.
                    _svc.Policy.Lock = null;
                    // An existing watch is kept, so a running one is not replaced on every check.
                    _svc.RemoteAccess = _svc.RemoteAccess ?? new Services.SecurityExtras.RemoteAccessWatch();
                    _svc.SubmitSample = null;
                }
                else if (_svc != null)
                {
                    // Lock Mode and remote access follow their switches, re-read on each
                    // check.
                    _svc.Policy.Lock = Services.Utils.FeatureFlags.IsOn("lockmode") ? _svc.Policy.Lock ?? new LockModeGuard() : null;
                    // The baseline is taken only when the watch is about to be created, ahead of
                    // the assignment below.
                    if (_svc.RemoteAccess == null && Services.Utils.FeatureFlags.IsOn("remoteaccess")) TakeRemoteBaselineOnce();
                    _svc.RemoteAccess = Services.Utils.FeatureFlags.IsOn("remoteaccess")
                        ? _svc.RemoteAccess ?? new Services.SecurityExtras.RemoteAccessWatch() : null;
                    // The flag is re-read on each detection, so turning the switch on
                    // lets the watch submit from the next detection, off back to
                    // never uploading.
                    _svc.SubmitSample = (req, send) =>
                    {
                        if (!Services.Utils.FeatureFlags.IsOn("filesubmission")) return;
                        // Detected is set for every blocker sample. When the request carries no
                        // detection name, one is derived from the reason text.
                        var c = new Services.FileSubmission.SampleCandidate
                        {
                            Path = req.Path,
                            Detected = true,
                            // Prefixed so submission knows where the sample came from.
                            Reason = "Spyware Blocker: " + req.Reason,
                            Trust = Services.TrustRating.TrustLevel.Unknown,
                            Detection = req.Detection ?? Services.FileSubmission.FileSubmissionService.DetectionFromReason(req.Reason)
                        };
                        var sub = new Services.FileSubmission.FileSubmissionService();
                        // With send true the candidate is submitted at once; otherwise it goes to
                        // OnBehaviorDetection.
                        if (send) sub.Submit(new[] { c });
                        else sub.OnBehaviorDetection(c);
                    };
                }
            }
            catch (Exception ex) { _log?.Error("[Spyware Blocker] check failed", ex); }
        }

        // What the license and switches add up to: full watch when the account is pro
        // and both the Spyware Blocker switch and its feature flag are on; otherwise
        // remote access monitoring alone if its flag is on; else off. Safe mode beats both.
        public static WatchMode WantedMode(bool pro, bool blockerSwitchOn, bool blockerFlag, bool remoteAccessFlag, bool safeMode)
        {
            // Example: pro, switch on, blocker flag off and remote access flag on give
            // RemoteAccessOnly; the same inputs with safe mode give Off.
            if (safeMode) return WatchMode.Off;
            if (pro && blockerSwitchOn && blockerFlag) return WatchMode.Full;
            return remoteAccessFlag ? WatchMode.RemoteAccessOnly : WatchMode.Off;
        }

        // Remote access tools already on this PC when monitoring first starts are the
        // baseline and never alert.
        private void TakeRemoteBaselineOnce()
        {
            try
            {
                var watch = new Services.SecurityExtras.RemoteAccessWatch();
                // Checked on a fresh watch, so whether a baseline exists rests on the watch's own
                // record and not on any flag in this host.
                if (watch.BaselineTaken) return;
                var present = Services.SecurityExtras.RemoteAccessWatch.PresentTools();
                watch.TakeBaseline(present);
                _log?.Info("[Remote access] first run: " + present.Count + " tool(s) already on this PC never alert");
            }
            catch (Exception ex) { _log?.Error("[Remote access] baseline failed", ex); }
        }

        // Shared definition repository; if it can't be loaded, nothing is known spyware.
        private string LookupDefinitions(string path)
        {
            // Created on first use and then kept for the host's lifetime.
            if (_defs == null) _defs = new FileSpywareDefinitionRepository(_log);
            if (!_defs.IsRepositoryAvailable) return null;
            var m = _defs.LookupFile(path);
            if (m == null) return null;
            // A match with no name is still reported, under a generic label.
            return string.IsNullOrEmpty(m.Name) ? "Known spyware" : m.Name;
        }

        /// <summary>
        /// Same lookup as LookupDefinitions, but it returns the whole definition and drops matches
        /// that were pulled or switched off.
        /// </summary>
        private FileSpywareDefinition LookupMatch(string path)
        {
            if (_defs == null) _defs = new FileSpywareDefinitionRepository(_log);
            if (!_defs.IsRepositoryAvailable) return null;
            var m = _defs.LookupFile(path);
            if (m == null) return null;
            // Detections pulled since the local copy was made are not reported.
            if (Services.Reputation.PulledDetections.IsPulled(m.Md5, m.Name)
                || (m.Sha256 != null && Services.Reputation.PulledDetections.IsPulled(m.Sha256)))
                return null;
            // And the same switches the scans already use — off for a name or a whole
            // category.
            if (Services.Definitions.DefinitionCategories.IsSwitchedOff(m.Name, m.Category))
                return null;
            return m;
        }
        private FileSpywareDefinitionRepository _defs;

        // Launches DraleRel.exe as the logged-in user to ask about this item.
        private void Alert(BlockerAlertRequest r)
        {
            var exe = _appPath();
            // Without an app executable no prompt can be shown, so the alert is dropped.
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
            // The app is started in the user's session and gets only the alert id on its command
            // line.
            Utils.ProcessExtensions.StartProcessAsCurrentUser(exe, "\"" + exe + "\" --blockeralert " + r.Id);
        }

        // Asks the logged-in user whether to send the file in.
        private void AskUpload(string id, string program)
        {
            var exe = _appPath();
            if (string.IsNullOrEmpty(exe) || !File.Exists(exe)) return;
            // Quotes are stripped from the program name so it cannot close its quoted argument
            // early; a null name is passed as an empty one.
            Utils.ProcessExtensions.StartProcessAsCurrentUser(
                exe, "\"" + exe + "\" --askupload " + id + " \"" + (program ?? "").Replace("\"", "") + "\"");
        }

        public void Dispose()
        {
            // The timers are disposed first, so no new tick or beat starts during the shutdown
            // below.
            try { _timer?.Dispose(); } catch { }
            try { _consent?.Dispose(); } catch { }
            try
            {
                _beat?.Dispose();
                // Removing the beat makes BlockerStatus.Running read as down once a beat has been
                // seen.
                if (File.Exists(BlockerStatus.HeartbeatFile)) File.Delete(BlockerStatus.HeartbeatFile);
            }
            catch { }
            try { _svc?.Stop(); } catch { }
        }
    }

    // The service side of the Spyware Blocker status. The service touches a heartbeat
    // file every minute while its watch is up, so "service running + file fresh" means
    // blocking is in force.
    public static class BlockerStatus
    {
        /// <summary>
        /// Service name used both for the status read and by TurnOn to start the service.
        /// </summary>
        public const string ServiceName = "FennoLinUninstaller";

        // ProgramData, not AppData: AppData is per user, so the service's and the
        // user's AppData are two different folders.
        public static string HeartbeatFile
        {
            get
            {
                return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    "DraleRel", "Blocker", "heartbeat.txt");
            }
        }

        // serviceState is the SCM read, injected so the decision can be tested
        // without touching the machine's own service. A throw from it reads as
        // not running.
        public static bool Running(Func<string> serviceState = null)
        {
            string state = null;
            try { state = serviceState != null ? serviceState() : ServiceState(); }
            catch { }
            // Any other state, including a null left by a failed read, means not running.
            if (state != "Running") return false;
            // Running but the beat is stale: a service that is up and not blocking.
            // A missing file only counts once a beat has been seen.
            try
            {
                if (!System.IO.File.Exists(HeartbeatFile))
                    return !HeartbeatEverSeen();
                // Parsed as round-trip text, matching the o format the host writes; a read or
                // parse failure drops to the catch and reads as running.
                var beat = DateTime.Parse(File.ReadAllText(HeartbeatFile).Trim(),
                    null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();
                // Example: a beat written at 12:00 reads as running until 12:05.
                MarkHeartbeatSeen();
                // Beats every minute while the watch is up; 5 covers a few missed beats.
                return DateTime.UtcNow - beat < TimeSpan.FromMinutes(5);
            }
            catch { return true; }
        }

        // The beat arrived some time: from then on, a missing file means the watch
        // is down.
        private static string SeenFile
        {
            // Kept beside the heartbeat file, in the same ProgramData folder.
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(HeartbeatFile), "heartbeat-seen.txt"); }
        }

        private static bool HeartbeatEverSeen()
        {
            try
            {
                return System.IO.File.Exists(SeenFile);
            }
            catch { return false; }
        }

        private static void MarkHeartbeatSeen()
        {
            try
            {
                // Written once; only its existence is ever checked, never its content.
                if (!System.IO.File.Exists(SeenFile)) System.IO.File.WriteAllText(SeenFile, "1");
            }
            catch { }
        }

        private static string ServiceState()
        {
            // Reading Status throws if the service is not installed; Running turns that into not
            // running.
            using (var sc = new System.ServiceProcess.ServiceController(ServiceName))
                return sc.Status.ToString();
        }

        // Turns the Spyware Blocker switch on and starts the service if it is stopped.
        public static void TurnOn()
        {
            // The switch is saved before the start is tried, so it stays on even if the service
            // cannot be started.
            var store = new BlockerStore();
            var s = store.LoadSettings();
            s.Enabled = true;
            store.SaveSettings(s);
            try
            {
                using (var sc = new System.ServiceProcess.ServiceController(ServiceName))
                {
                    // Only a stopped service is started; pending states are left alone, and any
                    // failure is swallowed.
                    if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Stopped) sc.Start();
                    // Stopping is left to the host's next check, which knows about
                    // Lock Mode and remote access monitoring.
                }
            }
            catch { }
        }
    }
}
