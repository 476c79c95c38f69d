/*
 * Schedules deletion at the next restart for files that another process holds open, then reports
 * afterwards which of them are gone. ScheduleForRemovalAtRestart checks each file with
 * IsFileInUse, marks locked ones through MoveFileEx, merges them into a JSON state file and
 * registers a per-user RunOnce entry. After boot, CheckAfterRestart reads that state, uses the
 * boot time derived from GetTickCount64 to confirm a restart has happened, and counts the removed
 * files. It then deletes the state file and the RunOnce value, so each batch is reported only
 * once.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Services.Utils
{
    public static class RebootRemovalUtils
    {
        /// <summary>
        /// Win32 error codes, matched against the low 16 bits of an IOException's HResult.
        /// </summary>
        private const int ERROR_SHARING_VIOLATION = 32;
        private const int ERROR_LOCK_VIOLATION = 33;
        public const string AfterRebootArgument = "--afterreboot";
        private const string RunOnceKey = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
        private const string RunOnceValueName = "SpyZookaAfterReboot";

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Milliseconds since boot. Unlike Environment.TickCount, which is a signed 32-bit value and wraps after
        /// roughly 24.9 days, this one does not - which matters, because machines are left running far longer than
        /// that between reboots.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        [Flags]
        private enum MoveFileFlags : int
        {
            DelayUntilReboot = 0x4
        }

        /// <summary>
        /// The state file sits under the current user's local app data and the RunOnce value under
        /// HKCU, so scheduling and reporting only work for the same user.
        /// </summary>
        private static string StatePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SpyZooka",
            "pending-reboot-removal.json");

        /// <summary>
        /// Opening with FileShare.None fails if any other handle is open on the file. A missing
        /// file, or any error other than a sharing or lock violation (for example, access denied),
        /// counts as not in use.
        /// </summary>
        public static bool IsFileInUse(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                }

                return false;
            }
            catch (IOException e)
            {
                return IsLockError(e);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when the error is a sharing or lock violation. For Win32 failures the HResult is
        /// 0x8007xxxx, so masking gives the plain error code: 0x80070020 gives 32.
        /// </summary>
        public static bool IsLockError(Exception e)
        {
            int code = e.HResult & 0xFFFF;
            return code == ERROR_SHARING_VIOLATION || code == ERROR_LOCK_VIOLATION;
        }

        /// <summary>
        /// Marks files that are in use by another process for deletion at the next restart, and records them so
        /// CheckAfterRestart can report on them. Returns the files that were actually scheduled.
        /// </summary>
        public static List<string> ScheduleForRemovalAtRestart(IEnumerable<string> files, ILog logger = null)
        {
            var scheduled = new List<string>();

            // Windows paths are case-insensitive, so duplicates that differ only in case are
            // collapsed, and null or empty entries are dropped.
            foreach (string file in files.Where(f => !string.IsNullOrEmpty(f)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Files that are not locked are left alone and are not returned.
                if (!IsFileInUse(file))
                {
                    continue;
                }

                // A null target with DelayUntilReboot asks the system to delete the file at the
                // next restart rather than move it.
                if (MoveFileEx(file, null, MoveFileFlags.DelayUntilReboot))
                {
                    scheduled.Add(file);
                }
                else
                {
                    Log(logger, $"could not schedule '{file}' for removal at restart, Win32 error {Marshal.GetLastWin32Error()}");
                }
            }

            // Returning early leaves the state file and the RunOnce entry untouched when nothing
            // was scheduled.
            if (scheduled.Count == 0)
            {
                return scheduled;
            }

            // A missing or unreadable state file starts a new record. A new record's
            // ScheduledAtUtc is DateTime.MinValue, so HasRestartedSince is true and Clear runs on
            // an empty list.
            var state = Load() ?? new PendingRemoval();

            // If the PC has already been restarted since the last run, start a fresh list.
            if (HasRestartedSince(state.ScheduledAtUtc))
            {
                state.Files.Clear();
            }

            state.ScheduledAtUtc = DateTime.UtcNow;
            // Within one boot session, earlier files are kept and the timestamp moves forward, so
            // a later report covers every batch.
            state.Files = state.Files.Union(scheduled, StringComparer.OrdinalIgnoreCase).ToList();

            // The state is saved before the RunOnce entry is written, so the run after boot can
            // find the list.
            Save(state, logger);
            RegisterRunOnce(logger);

            return scheduled;
        }

        /// <summary>
        /// Reports on the files recorded by ScheduleForRemovalAtRestart once the PC has restarted. Any file that
        /// still exists could not be deleted even after the restart.
        /// </summary>
        public static AfterRebootResult CheckAfterRestart(ILog logger = null)
        {
            PendingRemoval state = Load();

            if (state == null || state.Files.Count == 0)
            {
                return null;
            }

            // Only report once a restart has happened after the files were last scheduled.
            if (!HasRestartedSince(state.ScheduledAtUtc))
            {
                // The RunOnce value was consumed by this logon, so register it again for the restart.
                RegisterRunOnce(logger);
                return null;
            }

            // Example: three recorded files, two gone and one still present, gives Scheduled 3,
            // Removed 2 and one entry in StillPresent.
            var result = new AfterRebootResult { Scheduled = state.Files.Count };

            foreach (string file in state.Files)
            {
                if (File.Exists(file))
                {
                    result.StillPresent.Add(file);
                }
                else
                {
                    result.Removed++;
                }
            }

            try
            {
                File.Delete(StatePath);
            }
            catch (Exception e)
            {
                Log(logger, $"could not delete state file: {e.Message}");
            }

            // Removes the RunOnce value in case it is still present, so the run after boot happens
            // only once per batch.
            UnregisterRunOnce();

            return result;
        }

        /// <summary>
        /// Restarts the PC after 10 seconds rather than immediately, so the user can save anything.
        /// </summary>
        public static void RestartComputer()
        {
            // /r restarts, /t 10 waits ten seconds and /c shows the quoted message; the call does
            // not wait for shutdown.exe to finish.
            Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 10 /c \"SpyZooka is restarting your PC to finish removing files.\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        /// <summary>
        /// Boot time is now minus uptime. If the boot came after the recorded UTC time, a restart
        /// has occurred since then.
        /// </summary>
        private static bool HasRestartedSince(DateTime utc)
        {
            return (DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64())) > utc;
        }

        private static void RegisterRunOnce(ILog logger)
        {
            try
            {
                string exe = FileUtils.GetPathOfFileInSameDirectory(Constants.FennoLinAppFileName);

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunOnceKey))
                {
                    // SetValue overwrites any earlier value, so repeated scheduling leaves one
                    // entry. The exe path is quoted so a path with spaces stays one argument.
                    key?.SetValue(RunOnceValueName, $"\"{exe}\" {AfterRebootArgument}");
                }
            }
            catch (Exception e)
            {
                Log(logger, $"could not register RunOnce: {e.Message}");
            }
        }

        private static void UnregisterRunOnce()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunOnceKey, writable: true))
                {
                    key?.DeleteValue(RunOnceValueName, throwOnMissingValue: false);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any read or parse failure returns null. Callers treat null as no pending removals, and
        /// the next Save overwrites the file.
        /// </summary>
        private static PendingRemoval Load()
        {
            try
            {
                if (!File.Exists(StatePath))
                {
                    return null;
                }

                return JsonConvert.DeserializeObject<PendingRemoval>(File.ReadAllText(StatePath));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Save(PendingRemoval state, ILog logger)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists; it is needed on first
                // use.
                Directory.CreateDirectory(Path.GetDirectoryName(StatePath));
                File.WriteAllText(StatePath, JsonConvert.SerializeObject(state));
            }
            catch (Exception e)
            {
                Log(logger, $"could not save state file: {e.Message}");
            }
        }

        /// <summary>
        /// Exceptions from the logger are swallowed so that logging can never break scheduling or
        /// reporting. A null logger means no output.
        /// </summary>
        private static void Log(ILog logger, string message)
        {
            try
            {
                logger?.Warn($"[{nameof(RebootRemovalUtils)}] {message}");
            }
            catch (Exception)
            {
            }
        }

        public class PendingRemoval
        {
            public DateTime ScheduledAtUtc { get; set; }
            /// <summary>
            /// Initialised so that a new record can be merged and cleared without null checks.
            /// </summary>
            public List<string> Files { get; set; } = new List<string>();
        }

        public class AfterRebootResult
        {
            public int Scheduled { get; set; }
            public int Removed { get; set; }
            public List<string> StillPresent { get; set; } = new List<string>();
        }
    }
}
