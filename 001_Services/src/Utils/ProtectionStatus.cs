/*
 * Turns a snapshot of license, blocker and definitions state into the list of problems shown to
 * the user, each with localized text and the fix to offer. A non-Pro snapshot yields only the
 * upgrade item. Otherwise the license, blocker and definitions checks each add at most one
 * problem, in that order. Some definitions states are only reported through the optional log
 * callback and are not shown.
 */
using System;
using System.Collections.Generic;
using Services.Localization;

namespace Services.Utils
{
    public static class ProtectionStatus
    {
        public enum Fix
        {
            None,
            TurnOnBlocker,
            UpdateDefinitions,
            CheckLicense,
            Upgrade
        }

        public class Problem
        {
            public string Text { get; set; }
            public string Button { get; set; }
            public Fix Action { get; set; }

            public override string ToString()
            {
                return Text + " -> " + Button;
            }
        }

        public class Inputs
        {
            public bool IsPro { get; set; }
            public bool LicenseUnverified { get; set; }
            /// <summary>
            /// Defaults to on; when it is off, a stopped blocker is not reported as a problem.
            /// </summary>
            public bool BlockerKillSwitchOn { get; set; } = true;
            public bool BlockerSettingOn { get; set; }
            public bool BlockerServiceRunning { get; set; }
            public DefinitionsHealth.Record Definitions { get; set; }
            /// <summary>
            /// Taken when the Inputs object is created; set it to check against a fixed time.
            /// </summary>
            public DateTime NowUtc { get; set; } = DateTime.UtcNow;
        }

        /// <summary>
        /// The bound is inclusive: definitions exactly seven days old still count as fresh.
        /// </summary>
        public static readonly TimeSpan MaxDefinitionsAge = TimeSpan.FromDays(7);

        public static List<Problem> Check(Inputs inputs, Action<string> log = null)
        {
            List<Problem> problems = new List<Problem>();
            // Non-Pro users see only the upgrade item, and no other check runs.
            if (!inputs.IsPro)
            {
                problems.Add(new Problem
                {
                    Text = Loc.T("Home.Status.Issue.ProFeature"),
                    Button = Loc.T("Home.Status.Fix.Upgrade"),
                    Action = Fix.Upgrade
                });
                return problems;
            }
            if (inputs.LicenseUnverified)
                problems.Add(new Problem
                {
                    Text = Loc.T("Home.Status.Issue.License"),
                    Button = Loc.T("Home.Status.Fix.CheckAgain"),
                    Action = Fix.CheckLicense
                });

            // Either the setting being off or the service not running is enough to report the
            // blocker as off.
            if (inputs.BlockerKillSwitchOn && (!inputs.BlockerSettingOn || !inputs.BlockerServiceRunning))
                problems.Add(new Problem
                {
                    Text = Loc.T("Home.Status.Issue.BlockerOff"),
                    Button = Loc.T("Home.Status.Fix.TurnOn"),
                    Action = Fix.TurnOnBlocker
                });
            else if (!inputs.BlockerKillSwitchOn && log != null)
                log("[PC Status] Spyware Blocker is switched off remotely (kill switch); not counted against the PC");

            // Missing definitions data is treated as an empty record, which lands in the
            // never-checked case.
            DefinitionsHealth.Record def = inputs.Definitions ?? new DefinitionsHealth.Record();
            DateTime? lastCurrent = def.LastCurrentUtc;
            bool fresh = lastCurrent.HasValue
                         && inputs.NowUtc - lastCurrent.Value <= MaxDefinitionsAge;
            // A failure counts only if it is recent and later than the last success. Example: a
            // success 10 days ago and a failure 2 days ago set cantUpdate, so nothing is shown; a
            // failure 12 days ago would not count.
            bool cantUpdate =
                def.LastFailureUtc.HasValue
                && inputs.NowUtc - def.LastFailureUtc.Value <= MaxDefinitionsAge
                && (!lastCurrent.HasValue || def.LastFailureUtc.Value > lastCurrent.Value);
            bool neverChecked = !lastCurrent.HasValue && !def.LastFailureUtc.HasValue;

            // Stale definitions become a problem only when the cause is neither a recent failed
            // update nor a missing first check; those two cases are only logged.
            if (!fresh && cantUpdate)
            {
                if (log != null)
                    log("[PC Status] definitions couldn't update (server: "
                        + (def.LastFailure ?? "no answer")
                        + "); still shown as Protected");
            }
            else if (!fresh && neverChecked)
            {
                if (log != null)
                    log("[PC Status] definitions not checked yet; a check runs now");
            }
            else if (!fresh)
            {
                // Counts whole days, rounded down: definitions 9.6 days old report 9.
                int days = (int)Math.Floor((inputs.NowUtc - (lastCurrent ?? def.LastFailureUtc.Value)).TotalDays);
                problems.Add(new Problem
                {
                    Text = Loc.P("Home.Status.Issue.DefinitionsOld", days),
                    Button = Loc.T("Home.Status.Fix.UpdateNow"),
                    Action = Fix.UpdateDefinitions
                });
            }
            return problems;
        }
    }
}
