/*
 * Decides on each call which background programs to put to sleep or wake, and keeps per-program
 * state between calls. Tick reads the list through List and screens each awake program through
 * NeverSleep. It times quiet spells in _quietSince and sleeps a program through Apply once
 * QuietFor has passed, recording it in SleptByAuto so that only those programs are ever woken.
 * Both collections are keyed by exe path, falling back to the name, with case ignored. Nothing is
 * locked, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Services.Utils;

namespace Services.BackgroundApps
{
    /// <summary>
    /// Puts background programs to sleep once they have stayed quiet for a while,
    /// and wakes the ones it put to sleep when they become active again.
    ///
    /// One job, no thread of its own: the caller calls Tick (or Run) on whatever drives upkeep.
    /// Nothing protected by the rules (NeverSleep) is ever put to sleep, and a program with an
    /// open window is never counted as quiet.
    /// </summary>
    public class AutoSleep
    {
        /// <summary>
        /// Ticks when the feature is allowed and switched on; otherwise wakes everything Auto put to sleep.
        /// Returns (put to sleep, woken).
        /// </summary>
        public Tuple<int, int> Run(bool pro, bool switchOn)
        {
            // Both flags must be true to tick. Otherwise WakeAll runs only while something is on
            // record, so an idle pass with nothing asleep never lists programs.
            if (pro && switchOn) return Tick();
            return Tuple.Create(0, SleptByAuto.Count == 0 ? 0 : WakeAll());
        }

        public Func<List<BackgroundApp>> List { get; set; }
        /// <summary>
        /// Returns how many changes took effect. Apply passes the value back, and a program is
        /// counted only when it is above zero.
        /// </summary>
        public Func<BackgroundApp, bool, int> SetSleeping { get; set; }

        // DryRun means make no change: Decided records what would have been done but no change is made (Apply).
        public bool DryRun { get; set; }

        /// <summary>Called for every decision on a candidate: the candidate, the kind of decision and, for a skip, the reason.</summary>
        public Action<BackgroundApp, string, string> Decided { get; set; }

        private int Apply(BackgroundApp a, bool sleep)
        {
            // Decided hears the would- kind in both modes, before the change is tried, so a failed
            // change still appears as a decision. In a dry run 1 stands in for success, so counts
            // and SleptByAuto move as if it had worked.
            Decided?.Invoke(a, sleep ? "would-sleep" : "would-wake", null);
            if (!DryRun) return SetSleeping(a, sleep);
            return 1;
        }

        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        // "Quiet" means no window and less CPU than QuietCpuPercent, for at least QuietFor.
        public TimeSpan QuietFor { get; set; } = TimeSpan.FromMinutes(15);
        public float QuietCpuPercent { get; set; } = 1f;
        /// <summary>
        /// Waking needs far more than quiet allows: a program slept at 0.5% that rises to 5% with
        /// no window stays asleep, and it is woken only at 10% or once it opens a window.
        /// </summary>
        public float WakeCpuPercent { get; set; } = 10f;

        /// <summary>Why a candidate must not be put to sleep, or null when it may.</summary>
        public Func<BackgroundApp, string> NeverSleep { get; set; } = AutoSleepRules.NeverReason;

        /// <summary>
        /// Start of each program's unbroken quiet run, dropped as soon as the program stops being
        /// quiet, turns out protected, is woken or stops running.
        /// </summary>
        private readonly Dictionary<string, DateTime> _quietSince =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What Auto itself put to sleep, by exe path (or name).</summary>
        public HashSet<string> SleptByAuto { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public AutoSleep(BackgroundAppsService svc = null)
        {
            svc = svc ?? new BackgroundAppsService();
            List = svc.List;
            SetSleeping = svc.SetSleeping;
        }

        /// <summary>One pass over the background programs. Returns (put to sleep, woken).</summary>
        public Tuple<int, int> Tick()
        {
            int slept = 0;
            int woken = 0;
            if (!FeatureFlags.IsOn("autosleep"))
                return Tuple.Create(0, SleptByAuto.Count == 0 ? 0 : WakeAll());

            var now = Now();
            var apps = List() ?? new List<BackgroundApp>();
            foreach (var app in apps)
            {
                var key = app.ExePath ?? app.Name;
                var quiet = !app.HasWindow && app.CpuPercent < QuietCpuPercent;
                // In a dry run nothing really sleeps, so asleep comes from Auto's own record.
                var asleep = DryRun ? SleptByAuto.Contains(key) : app.Sleeping;

                if (!asleep)
                {
                    string reason = null;
                    // Rules are checked only for awake programs, and a rule that throws counts as
                    // Protected, so a failure never lets a program be slept.
                    try { reason = NeverSleep?.Invoke(app); }
                    catch (Exception) { reason = AutoSleepRules.Protected; }
                    if (reason != null)
                    {
                        Decided?.Invoke(app, "skip", reason);
                        _quietSince.Remove(key);
                        continue;
                    }
                }

                if (asleep)
                {
                    // A program asleep for any other reason is left alone. Both records are
                    // dropped even when the wake reports nothing done.
                    if (SleptByAuto.Contains(key) && (app.HasWindow || app.CpuPercent >= WakeCpuPercent))
                    {
                        if (Apply(app, false) > 0) woken++;
                        SleptByAuto.Remove(key);
                        _quietSince.Remove(key);
                    }
                }
                else if (!quiet)
                {
                    _quietSince.Remove(key);
                }
                else if (!_quietSince.TryGetValue(key, out var since))
                {
                    // The first quiet tick only starts the clock. With QuietFor at 15 minutes, a
                    // program quiet at minutes 0, 10 and 15 sleeps on the third tick.
                    _quietSince[key] = now;
                }
                else if (now - since >= QuietFor && Apply(app, true) > 0)
                {
                    // When Apply reports nothing done, the clock is kept, so the next tick tries
                    // again.
                    slept++;
                    SleptByAuto.Add(key);
                }
            }

            // Forget programs that are no longer running.
            foreach (var stale in _quietSince.Keys
                         .Where(k => !apps.Any(a => string.Equals(a.ExePath ?? a.Name, k, StringComparison.OrdinalIgnoreCase)))
                         .ToList())
                _quietSince.Remove(stale);

            return Tuple.Create(slept, woken);
        }

        /// <summary>Wakes everything Auto put to sleep and forgets what it was tracking.</summary>
        public int WakeAll()
        {
            int woken = 0;
            // Only running programs on record are woken, and Sleeping is ignored in a dry run.
            // Both records are cleared whatever the results, so a failed wake is not retried.
            foreach (var app in (List() ?? new List<BackgroundApp>())
                         .Where(a => (DryRun || a.Sleeping) && SleptByAuto.Contains(a.ExePath ?? a.Name)))
            {
                if (Apply(app, false) > 0) woken++;
            }
            SleptByAuto.Clear();
            _quietSince.Clear();
            return woken;
        }
    }
}
