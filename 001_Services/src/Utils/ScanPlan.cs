/*
 * Decides how many scan steps may run at once and which step kinds may share a slot, then hands
 * out waitable slots that enforce that limit. A plan is loaded from a JSON file only when the
 * build counts as a test build; otherwise the built-in default is used. Values read from the file
 * are clamped and normalised before use. Begin installs a plan as Current and builds the shared
 * semaphore, and Slot then blocks callers against it until the returned handle is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Services.AppUpdate;

namespace Services.Utils
{
    /// <summary>
    /// The plan for how a scan works: how many scan bits run at once, how many
    /// junk sweeps run, and which kinds of work can share one slot.
    ///
    /// A test build reads the plan from one file (scan-plan.json); any other build,
    /// or a box with no plan file, uses the default plan.
    /// </summary>
    public sealed class ScanPlan
    {
        /// <summary>
        /// Load reads this path every time it runs, so changing it affects the next Load only.
        /// </summary>
        public static string FilePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SpyZooka", "scan-plan.json");

        /// <summary>True while this is a test build: only then does a plan file get read.</summary>
        public static Func<bool> IsTestBuild = () =>
        {
            // Any exception from the check counts as not a test build, so Load falls back to
            // Default.
            try { return DefinitionKeys.IsTestBuild(); }
            catch { return false; }
        };

        /// <summary>The plan's name; when the file leaves it empty, its description.</summary>
        public string Name { get; set; }

        /// <summary>
        /// The slot limiter: no more than this many scan bits running at once.
        /// 0 means no limit.
        /// </summary>
        public int MaxAtOnce { get; set; } = 0;

        /// <summary>
        /// How many extras run at once (1..16).
        /// </summary>
        public int ExtrasAtOnce { get; set; } = 1;

        /// <summary>
        /// Scan work steps that may share one slot.
        ///
        /// A group is a list of steps that can run at the same time. The default plan
        /// groups registry with junk.
        /// </summary>
        public List<List<string>> Together { get; set; } = new List<List<string>>();

        /// <summary>
        /// How many junk sweeps run at once (1..16).
        /// </summary>
        public int JunkFolders { get; set; } = 1;

        /// <summary>
        /// The plain default: no limit on scan bits, 3 extras at once, one junk sweep,
        /// and junk sharing with registry.
        /// </summary>
        public static ScanPlan Default => new ScanPlan
        {
            Name = "default", MaxAtOnce = 0, ExtrasAtOnce = 3, JunkFolders = 1,
            Together = new List<List<string>> { new List<string> { "junk", "registry" } }
        };

        /// <summary>The plan this box scans by.</summary>
        public static ScanPlan Current { get; private set; } = Default;

        /// <summary>The test-build box's plan file, if it has one.</summary>
        public static ScanPlan Load()
        {
            if (!IsTestBuild()) { return Default; }
            try
            {
                if (!File.Exists(FilePath)) { return Default; }
                ScanPlan p = JsonConvert.DeserializeObject<ScanPlan>(File.ReadAllText(FilePath));
                // Newtonsoft keeps the property initialisers for fields missing from the file, so
                // an absent ExtrasAtOnce stays 1, not 3. A file holding just null gives Default.
                return p == null ? Default : p.Clean();
            }
            catch
            {
                // Unreadable or malformed JSON never stops a scan; it just yields Default, which
                // is a fresh instance each call, so cleaning a loaded plan never changes it.
                return Default;
            }
        }

        /// <summary>
        /// Fix what the file has that it shouldn't: values out of range, groups with
        /// fewer than two steps, step names with stray case or spaces, duplicated steps.
        /// </summary>
        ScanPlan Clean()
        {
            if (MaxAtOnce < 0) { MaxAtOnce = 0; }
            // Clamps to 1..16: for example, 40 becomes Min(16,40)=16, and 0 becomes Max(1,0)=1.
            ExtrasAtOnce = Math.Max(1, Math.Min(16, ExtrasAtOnce));
            JunkFolders = Math.Max(1, Math.Min(16, JunkFolders));
            // Names become trimmed and lower case, and RunTogether matches exactly, so callers
            // must pass names in that form.
            Together = (Together ?? new List<List<string>>()).Where(g => g != null && g.Count > 1)
                .Select(g => g.Select(x => (x ?? "").Trim().ToLowerInvariant()).Distinct().ToList()).ToList();
            // For example, MaxAtOnce 4, extras 3, one group junk+registry and 1 junk folder gives
            // "max 4, extras 3, together junk+registry, junk folders 1".
            if (string.IsNullOrWhiteSpace(Name)) { Name = Describe(); }
            return this;
        }

        /// <summary>True when both names are in one of the plan's groups — may share a slot.</summary>
        public bool RunTogether(string a, string b) =>
            Together.Any(g => g.Contains(a) && g.Contains(b));

        /// <summary>What the scan log says about this plan.</summary>
        public string Describe() => "max " + (MaxAtOnce == 0 ? "all" : MaxAtOnce.ToString())
            + ", extras " + ExtrasAtOnce + ", together "
            + (Together.Count == 0 ? "none" : string.Join(" ", Together.Select(g => string.Join("+", g))))
            + ", junk folders " + JunkFolders;

        // ---- the slots this box runs its scan work in.

        static SemaphoreSlim _slots;

        /// <summary>A scan starting sets the plan and this box's slots.</summary>
        public static void Begin(ScanPlan p)
        {
            Current = p ?? Default;
            // Starts with all MaxAtOnce slots free. A limit of 0 leaves no semaphore, which Slot
            // treats as unlimited.
            _slots = Current.MaxAtOnce > 0 ? new SemaphoreSlim(Current.MaxAtOnce, Current.MaxAtOnce) : null;
        }

        /// <summary>Wait for a slot when a limit is set; with no limit there is nothing to wait for.</summary>
        public static IDisposable Slot(CancellationToken t)
        {
            // Reading _slots once means a Begin running at the same time cannot make this call
            // wait on one semaphore and release another.
            SemaphoreSlim s = _slots;
            if (s == null) { return new Done(null); }
            // When cancelled no slot was taken, so the wait throws and no handle is handed out.
            s.Wait(t);
            return new Done(s);
        }

        sealed class Done : IDisposable
        {
            SemaphoreSlim _s;
            /// <summary>
            /// The handle keeps its own semaphore, so a slot from an earlier plan is released back
            /// to that plan's semaphore even after Begin replaces _slots.
            /// </summary>
            public Done(SemaphoreSlim s) { _s = s; }
            public void Dispose()
            {
                // Swapping in null makes a second Dispose release nothing, so one slot is never
                // returned twice.
                SemaphoreSlim s = Interlocked.Exchange(ref _s, null);
                try { s?.Release(); } catch { }
            }
        }
    }
}
