/*
 * Decides whether the tray and the service should be brought back, counts restarts to decide when
 * to warn the user, hardens the service and the install folder with sc.exe and icacls.exe, and
 * checks installed files against SHA-256 hashes, repairing through a cached installer. Marker
 * files, the restart history and the integrity log all live in StateFolder. The restart decisions
 * only read markers that other calls write, so MarkUserClosedTray or MarkUninstalling must have
 * run before a check for it to hold back a restart. External commands go through Run and the clock
 * through Now, and both can be replaced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Admin;
using Services.Localization;
using Services.Utils;

namespace Services.SecurityExtras
{
    /// <summary>
    /// Self-protection logic: user-closed and uninstall markers, the restart
    /// decisions for the tray and the service, the "it keeps closing" message,
    /// hardening of the service and the install folder, and the integrity
    /// check and repair.
    /// </summary>
    public class SelfProtection
    {
        public const string ServiceName = "FennoLinUninstaller";

        /// <summary>
        /// Security descriptor applied to the service: SYSTEM and the local
        /// Administrators get control of it, interactive users may query and
        /// start it, and service logons may only query it.
        /// </summary>
        public const string ServiceSddl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)" +
            "(A;;CCLCSWRPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";

        /// <summary>
        /// Every marker, the restart history and the integrity log are files in StateFolder, named
        /// by n.
        /// </summary>
        string Marker(string n) { return Path.Combine(StateFolder, n); }

        /// <summary>
        /// Marks that the user closed the tray, so it is not brought back.
        /// </summary>
        public void MarkUserClosedTray()
        {
            // Only the file's presence matters; its content is just the current time in round-trip
            // format.
            DataFiles.WriteAllText(Marker("tray-closed-by-user"), Now().ToString("o"));
        }

        public void ClearUserClosedTray()
        {
            // Deletion is best-effort: any failure is swallowed, so the caller never sees an
            // error.
            try { DataFiles.Delete(Marker("tray-closed-by-user")); }
            catch (Exception) { /* already gone is fine */ }
        }

        public void MarkUninstalling()
        {
            // The folder is created first because File.WriteAllText fails when it is missing.
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(Marker("uninstalling"), Now().ToString("o"));
        }

        /// <summary>
        /// Checks existence only; a marker's content is never read.
        /// </summary>
        bool Has(string n) { return File.Exists(Marker(n)); }

        /// <summary>
        /// Whether the tray should be brought back: self-protection is on, the
        /// tray is not running, and neither the user nor an uninstall closed it.
        /// </summary>
        public bool ShouldRestartTray(bool trayRunning)
        {
            return FeatureFlags.IsOn("selfprotection") && !trayRunning &&
                   !Has("tray-closed-by-user") && !Has("uninstalling");
        }

        public bool ShouldRestartService(bool serviceRunning)
        {
            // Unlike the tray, the service ignores the user-closed marker, so only an uninstall or
            // the feature flag being off holds back its restart.
            return FeatureFlags.IsOn("selfprotection") && !serviceRunning && !Has("uninstalling");
        }

        /// <summary>
        /// Restart history stored as JSON: the times of recent restarts and when the user was last
        /// warned.
        /// </summary>
        class Restarts
        {
            public List<DateTime> Times = new List<DateTime>();
            public DateTime? WarnedUtc;
        }

        /// <summary>
        /// Record a restart; returns true when there have been three or more
        /// restarts in 10 minutes and no warning in the last hour.
        /// </summary>
        public bool RecordRestart()
        {
            Directory.CreateDirectory(StateFolder);
            var file = Marker("restarts.json");
            Restarts data;
            // A missing or unreadable file, or one that deserializes to null, starts a fresh
            // history, so a corrupt file never blocks recording.
            try { data = File.Exists(file) ? JsonConvert.DeserializeObject<Restarts>(File.ReadAllText(file)) ?? new Restarts() : new Restarts(); }
            catch (Exception) { data = new Restarts(); }

            data.Times.Add(Now());
            // Entries older than 10 minutes are dropped after the current one is added. Example:
            // with restarts at minutes 0, 4 and 8, the third call holds three entries and, with no
            // warning in the last hour, returns true and stamps WarnedUtc; a fourth at minute 12
            // keeps 4, 8 and 12, but the warning 4 minutes earlier suppresses another.
            data.Times = data.Times.Where(t => Now() - t < TimeSpan.FromMinutes(10)).ToList();
            var warn = data.Times.Count >= 3 && (!data.WarnedUtc.HasValue || Now() - data.WarnedUtc.Value > TimeSpan.FromHours(1));
            if (warn) { data.WarnedUtc = Now(); }
            // Written back on every call, so the pruned list and the warning time carry over
            // between processes.
            DataFiles.WriteAllText(file, JsonConvert.SerializeObject(data));
            return warn;
        }

        public static string KeepsClosingMessage { get { return Loc.T("Engine.SelfProtection.KeepsClosing"); } }

        /// <summary>
        /// Applies the SCM side of hardening and returns what it ran.
        /// </summary>
        public List<string> HardenService()
        {
            // Applies ServiceSddl, sets recovery to restart after 5, 5 and 30 seconds with the
            // failure count reset after 86400 seconds, and turns on the failure-actions flag.
            var uses = new List<string>
            {
                "sdset " + ServiceName + " " + ServiceSddl,
                @"failure " + ServiceName + @" reset= 86400 actions= restart/5000/restart/5000/restart/30000",
                @"failureflag " + ServiceName + " 1"
            };
            // Exit codes from Run are ignored, so the returned list shows what was attempted, not
            // what succeeded.
            foreach (var u in uses) { Run("sc.exe", u); }
            return uses;
        }

        public string HardenFolder(string installFolder)
        {
            // The trailing backslash is trimmed because a backslash before the closing quote would
            // escape it. Inherited entries are removed and grants replaced: SYSTEM and
            // Administrators get full control, Users read and execute, applied to files and
            // subfolders recursively, continuing past errors and quietly.
            var use = "\"" + installFolder.TrimEnd('\\') + "\" /inheritance:r " +
                      "/grant:r *S-1-5-18:(OI)(CI)F " +
                      "*S-1-5-32-544:(OI)(CI)F " +
                      "*S-1-5-32-545:(OI)(CI)RX /T /C /Q";
            Run("icacls.exe", use);
            return use;
        }

        public static Dictionary<string, string> BuildManifest(string folder, IEnumerable<string> relativeFiles)
        {
            // Keys compare case-insensitively, so two relative paths that differ only in case make
            // ToDictionary throw. Every listed file must exist, since hashing opens it.
            return relativeFiles.ToDictionary(r => r, r => Sha256(Path.Combine(folder, r)),
                StringComparer.OrdinalIgnoreCase);
        }

        static string Sha256(string file)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(file))
            {
                // Produces 64 lowercase hex characters without dashes; manifest values must use
                // the same form or ChangedFiles reports every file.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        public static List<string> ChangedFiles(string folder, Dictionary<string, string> manifest)
        {
            var changed = new List<string>();
            foreach (var e in manifest)
            {
                var path = Path.Combine(folder, e.Key);
                try
                {
                    // A missing file or a hash mismatch counts as changed, and so does any read
                    // error, so one locked file does not stop the rest of the check.
                    if (!File.Exists(path) || Sha256(path) != e.Value) { changed.Add(e.Key); }
                }
                catch (Exception) { changed.Add(e.Key); }
            }
            return changed;
        }

        /// <summary>
        /// Logs the changed files, then repairs only with a cached installer
        /// rated safe or system. Returns whether the installer exited with 0.
        /// </summary>
        public bool Repair(List<string> changed, string cachedInstaller)
        {
            Directory.CreateDirectory(StateFolder);
            // The log line is written even when nothing changed or the repair is refused, so every
            // call leaves a record.
            File.AppendAllText(Marker("integrity.log"), Now().ToString("o") + " changed: " + string.Join(", ", changed) + Environment.NewLine);
            if (changed.Count == 0 || string.IsNullOrEmpty(cachedInstaller) || !File.Exists(cachedInstaller)) { return false; }

            // The installer only runs when its trust rating is Safe or System; any other level
            // returns false without running it.
            var trust = Services.TrustRating.TrustRatingService.GetTrustRating(cachedInstaller);
            if (trust.Level != Services.TrustRating.TrustLevel.Safe && trust.Level != Services.TrustRating.TrustLevel.System) { return false; }

            var code = Run(cachedInstaller, "/S /repair");
            return code == 0;
        }

        /// <summary> Test seam so nothing in a test actually sets SCM rights. </summary>
        public Func<string, string, int> Run { get; set; } = (exe, args) =>
        {
            // No window and no shell, so exe must name an executable directly.
            var psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false };
            // Waits at most 30 seconds for the process.
            using (var p = Process.Start(psi)) { if (!p.WaitForExit(30000)) { return -1; } return p.ExitCode; }
        };

        /// <summary>
        /// Stored times all come from here, so tests can replace it to move through the 10-minute
        /// and one-hour windows.
        /// </summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
        public string StateFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "SelfProtection");
    }
}
