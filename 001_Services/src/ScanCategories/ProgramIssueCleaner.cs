/*
 * Applies the two program fixes the scan offers and reports each result in an Outcome.
 * TurnOffAtStartup works entry by entry: it finds the StartupApproved value through
 * UnusedStartupRules, backs it up in a rescue transaction and calls DisableAtStartup. It then
 * reads the value back and commits only when it now reads as off. CloseExtraCopies takes one
 * snapshot of running programs from ListApps and hands each requested program to CloseExtras. A
 * failure on one item is recorded and the loop moves on, so one bad entry never stops the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Services.Admin;
using Services.BackgroundApps;
using Services.Rescue;

namespace Services.ScanCategories
{
    /// <summary>Carries out the fixes for the program findings: turning the flagged entries off so
    /// Windows no longer opens those programs (the programs stay installed and can still be
    /// opened any time), and closing the leftover copies of programs that are running several
    /// times over.
    ///
    /// The actions are delegates so the logic is testable without enumerating processes or
    /// touching the registry. The constructor wires each one to production services; a null
    /// delegate or provider makes that part simply not run.</summary>
    public class ProgramIssueCleaner
    {
        /// <summary>
        /// Wires the actions to the real startup flags and the running programs.
        /// </summary>
        public ProgramIssueCleaner()
        {
            var apps = new BackgroundAppsService();
            DisableAtStartup = TurnOffApproved;
            ListApps = apps.List;
            CloseExtras = apps.CloseExtras;
        }

        /// <summary>
        /// Writes the entry's StartupApproved value as off, as Task Manager does; a machine-wide
        /// entry goes through the service when this process may not write it.
        /// </summary>
        static void TurnOffApproved(StartupCandidate c)
        {
            var loc = UnusedStartupRules.ApprovedLocation(c);
            if (loc.Item1 == "HKLM" && JunkViaService.Active()) JunkViaService.SetStartupApproved(c.RunKey, c.Name, false);
            else new RealRegistry().Set(loc.Item1, loc.Item2, loc.Item3, MachineStartup.Flag(false, DateTime.UtcNow), RegistryValueKind.Binary);
        }

        /// <summary>Snapshot, backup and journal services for reversible startup changes.</summary>
        public RescueCenter Rescue { get; set; }

        /// <summary>Turn one startup item off so it no longer opens with Windows.</summary>
        public Action<StartupCandidate> DisableAtStartup { get; set; }

        /// <summary>Lists the programs running right now.</summary>
        public Func<List<BackgroundApp>> ListApps { get; set; }

        /// <summary>Closes the leftover copies of one program and reports how many it closed.</summary>
        public Func<BackgroundApp, int> CloseExtras { get; set; }

        /// <summary>
        /// Both fix methods return a fresh one; each program lands in Fixed, NotFixed or Gone, and
        /// being Gone is not a failure.
        /// </summary>
        public class Outcome
        {
            /// <summary>Entries turned off at startup, or copies closed.</summary>
            public int Done;
            /// <summary>
            /// Holds one user-facing line per failed item; programs that were already gone add
            /// nothing here.
            /// </summary>
            public List<string> Problems = new List<string>();
            /// <summary>Name and count for each program put right, for the activity log.</summary>
            public List<KeyValuePair<string, int>> Fixed = new List<KeyValuePair<string, int>>();
            /// <summary>Name and reason for each program left as it was, for the activity log.</summary>
            public List<KeyValuePair<string, string>> NotFixed = new List<KeyValuePair<string, string>>();
            /// <summary>Programs whose copies were gone before the tool got to them.</summary>
            public List<string> Gone = new List<string>();
        }

        public Outcome TurnOffAtStartup(IEnumerable<StartupCandidate> items)
        {
            var outcome = new Outcome();
            foreach (var c in items ?? Enumerable.Empty<StartupCandidate>())
            {
                var loc = UnusedStartupRules.ApprovedLocation(c);
                // With no location there is nothing to back up or check, so the entry is skipped
                // before any transaction starts.
                if (loc == null || DisableAtStartup == null)
                {
                    outcome.Problems.Add((c?.Name ?? "?") + ": couldn't be turned off at startup.");
                    outcome.NotFixed.Add(new KeyValuePair<string, string>(c?.Name ?? "?", "no approved startup location"));
                    continue;
                }
                RescueTransaction tx = null;
                try
                {
                    tx = Rescue?.Begin("Startup", RescueTitle.Of("Engine.Rescue.StartupTurnedOff", c.Name));
                    // The backup is taken before the change so the original value can be restored;
                    // with Rescue null nothing is backed up and nothing is checked afterwards, so
                    // the entry counts as done.
                    tx?.BackupRegistryValue(loc.Item1, loc.Item2, loc.Item3);
                    tx?.Note("The program is still installed; only its start with Windows was turned off.");
                    DisableAtStartup(c);
                    // Reads the live value back: a missing value, or one that IsOffValue doesn't
                    // accept, means the change didn't take, so the entry is reported as still on.
                    if (Rescue != null
                        && (!Rescue.Registry.TryGet(loc.Item1, loc.Item2, loc.Item3, out var live, out _)
                            || !UnusedStartupRules.IsOffValue(live)))
                    {
                        // Clears the recorded steps and skips Commit; the transaction is still
                        // disposed in the finally block.
                        tx?.Entry.Steps.Clear();
                        outcome.Problems.Add(c.Name + ": couldn't be turned off at startup.");
                        outcome.NotFixed.Add(new KeyValuePair<string, string>(c.Name, "still on after the change"));
                        continue;
                    }
                    tx?.Commit();
                    // Each entry counts once, hence the 1 in Fixed.
                    outcome.Done++;
                    outcome.Fixed.Add(new KeyValuePair<string, int>(c.Name, 1));
                }
                catch (Exception ex)
                {
                    // c is never null here, because a null candidate has no location and was
                    // handled above.
                    tx?.Entry.Steps.Clear();
                    outcome.Problems.Add(c.Name + ": couldn't be turned off at startup.");
                    outcome.NotFixed.Add(new KeyValuePair<string, string>(c.Name, ex.Message));
                }
                finally { tx?.Dispose(); }
            }
            return outcome;
        }

        public Outcome CloseExtraCopies(IEnumerable<string> exePaths)
        {
            var outcome = new Outcome();
            // Blank paths are dropped and duplicates differing only in case are merged, so each
            // program is handled once.
            var wanted = (exePaths ?? Enumerable.Empty<string>())
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // A missing delegate returns an empty outcome with no problem recorded.
            if (wanted.Count == 0 || ListApps == null || CloseExtras == null) return outcome;

            List<BackgroundApp> apps;
            try { apps = ListApps() ?? new List<BackgroundApp>(); }
            catch (Exception) { outcome.Problems.Add("Couldn't read the running programs."); return outcome; }

            foreach (var path in wanted)
            {
                // Each path is matched, by full path ignoring case, against one snapshot taken
                // before any closing.
                var match = apps.FirstOrDefault(a => string.Equals(a.ExePath, path, StringComparison.OrdinalIgnoreCase));
                var name = match?.Name ?? System.IO.Path.GetFileName(path);
                // No match, or no leftovers left, means the copies closed on their own; that goes
                // to Gone, not to Problems.
                if (match == null || match.Leftovers == 0) { outcome.Gone.Add(name); continue; }
                // Browsers are refused here as well as in ExtraCopiesRules.Find, whatever the
                // caller passes in.
                if (BackgroundAppsService.IsBrowser(System.IO.Path.GetFileNameWithoutExtension(match.ExePath)))
                {
                    outcome.NotFixed.Add(new KeyValuePair<string, string>(name, "browsers are never closed"));
                    continue;
                }
                try
                {
                    // A negative count is clamped to 0 and counts as a failure; e.g. 2 closed adds
                    // 2 to Done and the name with 2 to Fixed.
                    var closed = Math.Max(0, CloseExtras(match));
                    outcome.Done += closed;
                    if (closed > 0) outcome.Fixed.Add(new KeyValuePair<string, int>(name, closed));
                    else
                    {
                        outcome.Problems.Add(name + ": the extra copies couldn't be closed.");
                        outcome.NotFixed.Add(new KeyValuePair<string, string>(name, null));
                    }
                }
                catch (Exception ex)
                {
                    outcome.Problems.Add(name + ": the extra copies couldn't be closed.");
                    outcome.NotFixed.Add(new KeyValuePair<string, string>(name, ex.Message));
                }
            }
            return outcome;
        }
    }
}
