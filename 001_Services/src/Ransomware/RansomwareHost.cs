/*
 * Runs the ransomware shield on a schedule. A timer and on-demand requests both feed one locked
 * check, which decides whether protection should be on. When it should, the check arms a
 * RansomwareShield, wires its alert and file-submission callbacks once, may turn on controlled
 * folder access, and starts the tripwire over the effective folders. The armed folders are
 * remembered as a pipe-joined key, so later checks re-arm only when the set changes and remove
 * decoys from folders that dropped out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Services.Interfaces;
using Services.Startup;
using Services.Utils;

namespace Services.Ransomware {
    /// <summary>
    /// SYSTEM-side driver for the Ransomware Shield.
    /// </summary>
    public class RansomwareHost : IDisposable {
        private readonly Func<bool> _isPro;
        private readonly Func<string> _appPath;
        private readonly ILog _log;
        public Func<bool> SafeModeOn { get; set; } = SafeModeFlag.IsOn;
        /// <summary>
        /// Read on every check; NewShield is called only when no shield is armed, and an instance
        /// made while protection should stay off is dropped.
        /// </summary>
        public Func<RansomwareShield> NewShield { get; set; } = () => new RansomwareShield();

        /// <summary>
        /// Non-null exactly while protection is armed; CheckNow picks its off branch and its
        /// first-arm branch by this.
        /// </summary>
        private RansomwareShield _shield;
        private System.Threading.Timer _timer;
        private readonly object _checkGate = new object();
        /// <summary>When set, Controlled Folder Access is turned on and extended to newly watched folders.</summary>
        public static bool CfaAutoOn;

        public RansomwareHost(Func<bool> isPro, Func<string> appPath, ILog log) {
            _isPro = isPro;
            _appPath = appPath;
            _log = log;
        }

        public void Start() {
            // First check 45 seconds after Start, then every 10 minutes; each tick waits for any
            // check already running.
            _timer = new System.Threading.Timer(_ => Check(), null, TimeSpan.FromSeconds(45), TimeSpan.FromMinutes(10));
        }

        /// <summary>
        /// 1 while a RequestCheck work item is pending, 0 otherwise; changed only through
        /// Interlocked.
        /// </summary>
        private int _queued;

        public void Check() {
            lock (_checkGate) {
                CheckNow();
            }
        }

        /// <summary>
        /// Run a check once, now or after a delay. While one is queued the rest are dropped,
        /// so repeated events cost nothing.
        /// </summary>
        public void RequestCheck(string reason) {
            RequestCheck(reason, TimeSpan.Zero);
        }

        public void RequestCheck(string reason, TimeSpan delay) {
            // Exchange returns the old value, so only the caller that flips 0 to 1 queues work;
            // every other call returns at once.
            if (System.Threading.Interlocked.Exchange(ref _queued, 1) == 1) {
                return;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(_ => {
                if (delay > TimeSpan.Zero) {
                    Thread.Sleep(delay);
                }
                // Cleared before checking rather than after, so a request that arrives while this
                // check runs queues a fresh one.
                System.Threading.Interlocked.Exchange(ref _queued, 0);
                Check();
            });
        }

        private void CheckNow() {
            try {
                RansomwareShield shield = _shield ?? NewShield();
                ShieldSettings settings = shield.LoadSettings();
                List<string> folders = shield.EffectiveFolders(settings);
                bool want = _isPro() && settings.Enabled && FeatureFlags.IsOn("ransomware")
                            && folders.Count > 0 && !SafeModeOn();

                if (!want) {
                    if (_shield != null) {
                        _shield.StopTripwire();
                        // Decoys are removed from both the current list and the last armed list,
                        // which covers folders that have since dropped out.
                        _shield.RemoveDecoys(folders.Concat(Split(_watching)));
                        _shield = null;
                        _watching = "";
                        _log?.Info("[Ransomware Shield] off");
                    }
                    return;
                }

                bool fresh = false;
                if (_shield == null) {
                    _shield = shield;
                    if (_shield.Rescue == null) {
                        _shield.Rescue = new Services.Rescue.RescueCenter(null);
                    }
                    // Callbacks are wired only on first arm; a failure to record the event does
                    // not stop the alert.
                    _shield.Alert = e => {
                        try {
                            _shield.AddEvent(e);
                        } catch (Exception) { }
                        ShowAlert(e);
                    };
                    _shield.SubmitFile = p => {
                        if (!FeatureFlags.IsOn("filesubmission")) {
                            return;
                        }
                        new Services.FileSubmission.FileSubmissionService().OnBehaviorDetection(new Services.FileSubmission.SampleCandidate {
                            Path = p,
                            Detected = true,
                            Reason = "Ransomware Shield: locking files"
                        });
                    };
                    if (CfaAutoOn) {
                        AntivirusStatus av = RansomwareShield.GetAntivirus();
                        if (av.DefenderActive && _shield.CfaState() != 1) {
                            _shield.EnableCfa(av, folders, settings.AllowedPrograms);
                        }
                    }
                    fresh = true;
                }

                // Re-arm when the watched set changes.
                string key = string.Join("|", folders);
                if (key != _watching) {
                    List<string> old = Split(_watching);
                    // Example: the key was Documents|Desktop and the folders are now Documents,
                    // Pictures; leftover is Desktop and added is Pictures.
                    List<string> leftover = old.Where(o => !folders.Contains(o, StringComparer.OrdinalIgnoreCase)).ToList();
                    if (leftover.Count > 0) {
                        _shield.StopTripwire();
                        _shield.RemoveDecoys(leftover);
                    }
                    // Skipped on first arm, which already gave the whole list to EnableCfa; later,
                    // only new folders are added, and only when CfaState reports 1.
                    if (!fresh && old.Count > 0) {
                        List<string> added = folders.Where(f => !old.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
                        if (added.Count > 0 && CfaAutoOn) {
                            AntivirusStatus av = RansomwareShield.GetAntivirus();
                            if (av.DefenderActive && _shield.CfaState() == 1) {
                                _shield.EnableCfa(av, added, new string[0]);
                            }
                        }
                    }
                    _shield.StartTripwire(folders);
                    // Stored only after StartTripwire returns, so a failure keeps the old key and
                    // the next check retries.
                    _watching = key;
                    _log?.Info("[Ransomware Shield] watching " + folders.Count + " folders: " + string.Join("; ", folders));
                }
            } catch (Exception e) {
                _log?.Error("[Ransomware Shield] check failed", e);
            }
        }

        private string _watching = "";
        public List<string> Watching {
            get { return Split(_watching); }
        }

        /// <summary>
        /// Reverses the pipe join in CheckNow; null or empty gives an empty list, and Windows paths
        /// cannot contain '|'.
        /// </summary>
        private static List<string> Split(string key) {
            return string.IsNullOrEmpty(key) ? new List<string>() : key.Split('|').ToList();
        }

        private void ShowAlert(ShieldEvent e) {
            // Nothing is shown when protection notifications are off or the app executable is
            // missing; the report record is best-effort.
            if (!Services.Settings.NotifySettings.Load().Protection) {
                return;
            }
            string exe = _appPath();
            if (string.IsNullOrEmpty(exe) || !System.IO.File.Exists(exe)) {
                return;
            }
            try {
                if (!string.IsNullOrEmpty(e.Path) && Utils.PathProbe.FileExists(e.Path)) {
                    Utils.AlertReports.Record("shield", e.Path, TrustRating.TrustRatingService.GetTrustRating(e.Path), "alert-only");
                }
            } catch (Exception) { }
            Utils.ProcessExtensions.StartProcessAsCurrentUser(exe, "\"" + exe + "\" --shieldalert \"" + e.Path + "\"", null, true);
        }

        public void Dispose() {
            try {
                if (_timer != null) {
                    _timer.Dispose();
                }
            } catch (Exception) { }
            try {
                if (_shield != null) {
                    _shield.StopTripwire();
                }
            } catch (Exception) { }
        }
    }
}
