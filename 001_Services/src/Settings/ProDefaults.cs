/*
 * Decides from plain values passed in whether and how the one-off setup runs when a paid license
 * is used, so none of the logic touches the settings store or the machine. Decide skips when the
 * stored marker equals the current license's id from LicenseId, so a different license code makes
 * it run again. Otherwise it returns a Plan with the schedule mode, the blocker choice, the update
 * choice and a readable reason. MarkExistingInstall covers machines that were already Pro before
 * any marker existed.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Services.Settings
{
    /// <summary>The condition the one-off Pro setup depends on, kept free of the app's settings and
    /// the machine it changes settings on, so the conditions themselves can be tested.</summary>
    public static class ProDefaults
    {
        public const string MarkerValueName = "ProDefaultsApplied";

        /// <summary>A short id of the license code, so the marker names which license it was
        /// applied for - applying again is automatic once the license changes.</summary>
        public static string LicenseId(string code)
        {
            // Dashes and spaces are dropped before hashing, so ABCD-1234 and ABCD 1234 give the
            // same id. Letter case is kept, so a lowercase code gives a different id. An empty or
            // null code gives the fixed id pc.
            string cleaned = (code ?? "").Replace("-", "").Replace(" ", "").Trim();
            if (cleaned.Length == 0) return "pc";
            using (SHA256 sha = SHA256.Create())
            {
                // The id is the first 8 bytes of the SHA-256 of a fixed prefix plus the cleaned
                // code, written as 16 lowercase hex digits.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("dralerel-pro-defaults:" + cleaned));
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>What the setup changes this time. The schedule mode comes from ScheduleDefaults,
        /// the blocker is turned on only when its switch is on and the user did not turn it off,
        /// and automatic updates a user switched off stay off.</summary>
        public static Plan Decide(string marker, string licenseId,
            string savedScheduleMode, bool userSavedSchedule, bool? blockerEnabledSaved, bool blockerSwitchOn,
            string autoUpdateValue)
        {
            // A marker that matches the id, ignoring case, skips everything; a null or empty
            // marker never matches.
            if (!string.IsNullOrEmpty(marker) && string.Equals(marker, licenseId, StringComparison.OrdinalIgnoreCase))
                return new Plan { Skip = true, Why = "already applied for this license" };

            // The mode comes from ScheduleDefaults with its second argument always true; only the
            // value auto turns on the automatic preset.
            string schedule = ScheduleDefaults.Decide(savedScheduleMode, true, userSavedSchedule);
            Plan p = new Plan
            {
                ScheduleMode = schedule,
                TurnOnBlocker = blockerSwitchOn && blockerEnabledSaved != false,
                KeepAutoUpdateOff = (autoUpdateValue ?? "").Trim() == "0",
            };
            // Why spells out all three decisions, for example: scheduler Automatic; blocker on;
            // automatic updates on.
            p.Why = "scheduler " + (schedule == "auto" ? "Automatic" : "Custom (the user's own schedule, kept)")
                  + "; blocker " + (blockerSwitchOn ? (blockerEnabledSaved == false ? "off by the user (kept off)" : "on")
                                                    : "switched off by features.json (not touched)")
                  + "; automatic updates " + (p.KeepAutoUpdateOff ? "off by the user (kept off)" : "on");
            return p;
        }

        /// <summary>A machine that is already Pro at start and has no marker yet is marked done
        /// without changing a thing.</summary>
        public static bool MarkExistingInstall(string marker, bool isProAtStart)
        {
            // True only when the machine is Pro at start and the marker is null or empty; any
            // existing marker, or a non-Pro start, gives false.
            return isProAtStart && string.IsNullOrEmpty(marker);
        }

        public sealed class Plan
        {
            public bool Skip { get; set; }
            public string ScheduleMode { get; set; }
            /// <summary>true when the schedule mode is the automatic one</summary>
            public bool ApplyAutomaticPreset { get { return ScheduleMode == "auto"; } }
            public bool TurnOnBlocker { get; set; }
            public bool KeepAutoUpdateOff { get; set; }
            public string Why { get; set; }
        }
    }
}
