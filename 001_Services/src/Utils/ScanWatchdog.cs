/*
 * Times each scan category against a soft and a hard limit, keeps each category's worst outcome
 * and skipped items, and sends timing reports. Category opens a CategoryScope, adds it to a shared
 * open list under one gate and starts a one-second timer. Each tick reads the active time with
 * held time removed, then calls Check on a copy of the open scopes; Check sends a soft usage
 * record once and, at the hard limit, a report and, when limits are enforced, cancels the scope's
 * token. Results go through RecordFor into a per-scan dictionary, and a generation number bumped
 * by BeginScan, EndScan and ResetForTests makes writes from scopes of another scan drop silently.
 * Disposing a scope files its outcome, removes it and stops the timer once none remain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Utils
{
    /// <summary>
    /// Times each deep-scan category and stops it from holding up the rest of the scan.
    ///
    /// * <see cref="Category"/>   — open a timed scope around one browser / category / disk
    /// * <see cref="CategoryScope"/> — carries its own cancellation token; check Token.IsCancellationRequested in loops
    ///
    /// A category that passes its hard limit answers to the watchdog, not to
    /// the rest of the scan: the user's Stop still reaches it (it is linked to
    /// the same tokens), but only the watchdog can retire it on time.
    /// </summary>
    public static class ScanWatchdog
    {
        // ------------------------------------------------------------------
        // Clocks and recorders. Overridable so tests need no real sleep and no telemetry.
        // ------------------------------------------------------------------
        private static readonly Stopwatch _sw = Stopwatch.StartNew();

        /// <summary>Monotonic time of the current scan. Only ever subtracted, so its origin never matters.</summary>
        public static Func<TimeSpan> Clock = () => _sw.Elapsed;

        /// <summary>
        /// True while the scan is held. Ticks and limit checks read this through
        /// <see cref="ActiveTime"/>, so an open category scope does not charge its
        /// own timer while the scan is held. Overridden by tests.
        /// </summary>
        public static Func<bool> IsPaused = () => ScanPauseGate.IsPaused;

        /// <summary>
        /// Clock minus the time the scan was held. Everything the watchdog
        /// reads — scope start, limit checks, the soft timer — goes through here
        /// rather than through Clock directly.
        /// </summary>
        public static TimeSpan ActiveTime
        {
            // Samples first so any held interval up to this moment is counted before subtracting;
            // with the clock at 30 s and 5 s held so far, this returns 25 s.
            get
            {
                // The gate is needed because Sample changes the shared held-time fields.
                lock (_gate)
                {
                    Sample();
                    return Clock() - _pausedTotal;
                }
            }
        }

        /// <summary>
        /// The total held time, brought up to date by a sample before it is read; EventData sends
        /// it as paused_seconds.
        /// </summary>
        public static TimeSpan PausedTotal
        {
            get
            {
                lock (_gate) { Sample(); return _pausedTotal; }
            }
        }

        // Held-time accounting; guarded by _gate.
        private static TimeSpan _pausedTotal;
        /// <summary>
        /// The clock value at the previous sample, which the next sample measures its interval
        /// from.
        /// </summary>
        private static TimeSpan _lastSample;
        /// <summary>
        /// Whether the scan was held at the previous sample; it decides whether the next interval
        /// counts as held.
        /// </summary>
        private static bool _lastPaused;
        /// <summary>
        /// False until the first sample sets a baseline; ResetForTests sets it back to false.
        /// </summary>
        private static bool _sampled;

        // Locked. Called from every place that reads the clock.
        private static void Sample()
        {
            // Adds held time piecewise: the interval since the last sample counts as held only if
            // the scan was held at that last sample. With samples at 10 s (held), 14 s (running)
            // and 20 s, 4 s is added at the 14 s sample and nothing at 20 s. Accuracy therefore
            // depends on how often samples are taken, and the one-second tick keeps the gaps short
            // while scopes are open.
            var now = Clock();
            bool paused = false;
            // A pause check that throws counts as not held, so reading the clock never fails
            // because of it.
            try { paused = IsPaused(); }
            catch (Exception) { }
            // The first sample only records a baseline; there is no earlier interval to add.
            if (!_sampled) { _sampled = true; _lastSample = now; _lastPaused = paused; return; }
            // Requiring now to be later than the last sample keeps a clock that stands still or
            // runs backwards from shrinking the total.
            if (_lastPaused && now > _lastSample) _pausedTotal += now - _lastSample;
            _lastSample = now;
            _lastPaused = paused;
        }

        // Sends a telemetry event. Tests replace it and inspect what would have been sent.
        public static Func<string, string, IDictionary<string, string>, string, bool> Report = (kind, msg, data, step)
            => Telemetry.Event(kind, msg, data, step);

        // Usage statistics — counts and durations only, never a path.
        // The real recorder can never throw into a scan.
        public static Action<string, IDictionary<string, object>> Usage = DefaultUsage;
        /// <summary>
        /// Swallows any exception from the recorder, so recording statistics can never interrupt a
        /// scan.
        /// </summary>
        private static void DefaultUsage(string name, IDictionary<string, object> f)
        {
            try { UsageStats.Record(name, f); } catch (Exception) { }
        }

        // When off, no timer is started and Tick runs only when called directly (tests).
        public static bool UseTimer = true;

        /// <summary>
        /// RecordFor and MarkAbandoned compare against this; each scope carries the generation it
        /// was created under.
        /// </summary>
        private static int _generation;                       // bumped per scan; stale scopes are ignored
        /// <summary>
        /// Created lazily by Category and disposed by Close when the last open scope leaves.
        /// </summary>
        private static Timer _timer;
        /// <summary>
        /// One gate guards the open list, records, abandoned set, generation, timer and held-time
        /// accounting.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// Scopes not yet disposed; Tick copies this list under the gate and then checks each scope
        /// outside it.
        /// </summary>
        private static readonly List<CategoryScope> _open = new List<CategoryScope>();
        /// <summary>
        /// BeginScan replaces this with a new dictionary rather than clearing it; keys ignore case,
        /// so "Cookies" and "cookies" share one record.
        /// </summary>
        private static Dictionary<string, Outcomes> _records = new Dictionary<string, Outcomes>(StringComparer.OrdinalIgnoreCase);

        // Per-scan budget overrides, read once per scan start.
        private static ScanLimits _limits;

        // Files the scan listed, for slow_step reports.
        private static long _filesListed;

        /// <summary>
        /// What became of a category in this scan, and the items it skipped:
        ///   Complete  — nothing asked to be skipped
        ///   Partial   — an item was deliberately not opened and the status says so
        ///   NotChecked — a profile or browser never got its turn (deadline, stop, restart)
        /// </summary>
        public static CategoryOutcome OutcomeOf(string key, out IReadOnlyList<ScanSkip> skipped)
        {
            // A null or unknown key reads as Complete with no skips; the returned list is a new
            // list taken under the gate, so later additions do not show up in it.
            lock (_gate)
            {
                if (key == null || !_records.TryGetValue(key, out var o))
                { skipped = new ScanSkip[0]; return CategoryOutcome.Complete; }
                skipped = o.Skipped.ToList();
                return o.Outcome;
            }
        }

        /// <summary>
        /// For callers that need only the outcome and not the skipped items.
        /// </summary>
        public static CategoryOutcome OutcomeOf(string key)
        {
            IReadOnlyList<ScanSkip> _;
            return OutcomeOf(key, out _);
        }

        /// <summary>The user asked for this category again — start its record over.</summary>
        public static void Forget(string key)
        {
            // Removes both the record and the abandoned mark, so a rerun starts as Complete and
            // not abandoned; a null key does nothing.
            lock (_gate) { if (key != null) { _records.Remove(key); _abandoned.Remove(key); } }
        }

        /// <summary>True when the current scan gave up on this category.</summary>
        public static bool WasAbandoned(string key)
        {
            // A null key is looked up as "", which is how MarkAbandoned stores a null key.
            lock (_gate) return _abandoned.Contains(key ?? "");
        }

        /// <summary>Notes that a scope of the given scan stopped waiting for its category.</summary>
        internal static void MarkAbandoned(int generation, string key)
        {
            // A mark from a scope of a scan that has already ended is dropped.
            lock (_gate) { if (generation == _generation) _abandoned.Add(key ?? ""); }
        }

        /// <summary>The limits of the current scan; loaded on first use.</summary>
        public static ScanLimits Limits
        {
            // Read without the gate; when no limits are loaded yet, SafeLimits supplies them and
            // they are kept for later reads.
            get { var l = _limits; if (l == null) { l = SafeLimits(); _limits = l; } return l; }
        }

        /// <summary>Starts a scan with these limits, or the configured ones when none are given.</summary>
        public static void BeginScan(string mode = null, ScanLimits limits = null)
        {
            // Everything is reset under one lock: new generation, new records, limits, mode,
            // abandoned set and file counter. Scopes still open are moved onto the new generation,
            // so their later records count for this scan rather than being dropped.
            lock (_gate) { _generation++; _records = new Dictionary<string, Outcomes>(StringComparer.OrdinalIgnoreCase); _limits = limits ?? SafeLimits(); Mode = mode ?? ""; _abandoned.Clear(); Interlocked.Exchange(ref _filesListed, 0); foreach (var h in _open) h.Generation = _generation; }
            // These clean-ups run outside the gate, and their failures are ignored so a scan can
            // always start.
            try { PathProbe.Reset(); } catch (Exception) { }
            try { SQLiteUtils.ClearScanCopies(); } catch (Exception) { }
        }

        /// <summary>Ends the scan: scopes still open answer to no record.</summary>
        public static void EndScan() { lock (_gate) _generation++;   // orphans scopes left open when a scan is torn down
            try { SQLiteUtils.ClearScanCopies(); } catch (Exception) { } }

        /// <summary>
        /// If the configured limits cannot be read, it falls back to Defaults(true) so a scan still
        /// gets limits.
        /// </summary>
        private static ScanLimits SafeLimits()
        { try { return ScanLimits.FromFeatureFlags(); } catch (Exception) { return ScanLimits.Defaults(true); } }

        /// <summary>
        /// AsyncLocal flows the current scope across awaits and into started tasks; each new scope
        /// keeps the previous one as Parent, forming a stack that Close unwinds.
        /// </summary>
        private static readonly AsyncLocal<CategoryScope> _current = new AsyncLocal<CategoryScope>();

        /// <summary>The innermost open scope on this logical thread, if any.</summary>
        public static CategoryScope Current => _current.Value;

        /// <summary>
        /// The level and method of the current scan — "" when no scan is running. Lives here
        /// because telemetry events and usage statistics need it and the watchdog already
        /// carries the scan's state.
        /// </summary>
        public static string Mode { get; private set; } = "";

        /// <summary>Categories the current scan gave up on.</summary>
        private static readonly HashSet<string> _abandoned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Open a timed scope around one scan category. Dispose it when the category
        /// ends. Outer token cancels the whole scan; watchdog cancellation surfaces as
        /// <see cref="OperationCanceledException"/> from every await in the body.
        /// </summary>
        public static CategoryScope Category(string key, CancellationToken outer, ScanLimit limit = null)
        {
            // An explicit limit wins; otherwise the per-key limit from the current scan's limits
            // is used.
            var lim = limit ?? Limits.For(key);
            CategoryScope scope;
            lock (_gate)
            {
                // The start time is taken in held-adjusted time under the same gate that Tick
                // uses, so elapsed values are measured on one scale.
                scope = new CategoryScope(key, lim, outer, ActiveTimeLocked(), _generation, _current.Value);
                _open.Add(scope);
                // The timer fires first after one second and then every second; with UseTimer off,
                // nothing ticks unless Tick is called directly.
                if (UseTimer && _timer == null)
                    _timer = new Timer(_ => SafeTick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
            }
            // Category is a synchronous method, so the value set here is seen by the caller's
            // following code and by work it starts afterwards.
            _current.Value = scope;
            return scope;
        }

        // Caller holds the gate.
        private static TimeSpan ActiveTimeLocked() { Sample(); return Clock() - _pausedTotal; }

        /// <summary>
        /// When the last open scope closes, the timer is disposed so nothing ticks between
        /// categories.
        /// </summary>
        internal static void Close(CategoryScope s)
        {
            lock (_gate)
            {
                // Removal under the gate keeps a concurrent Tick snapshot consistent with the open
                // list.
                _open.Remove(s);
                if (_open.Count == 0 && _timer != null) { _timer.Dispose(); _timer = null; }
            }
            // The parent is restored only if this scope is the innermost one on this flow; closing
            // scopes out of order leaves Current unchanged.
            if (ReferenceEquals(_current.Value, s)) _current.Value = s.Parent;
        }

        /// <summary>
        /// Records a skipped item: against "cookies" while the file walk runs the
        /// Tracking Cookies rule, otherwise against the current scope.
        /// </summary>
        public static void Skip(string item, string why)
        {
            // Any exception is swallowed; with no current scope and no cookie rule running, the
            // skip is not recorded.
            try
            {
                // While the file walk runs this rule, skips are filed under "cookies" whatever
                // scope is current.
                if (FileWalk.RuleCategory == "Tracking Cookies")
                    Record("cookies", CategoryOutcome.Partial, item, why);
                else
                    Current?.Skipped(item, why);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Record what became of a whole category, whether or not a scope existed.
        /// This is how the scan engine files <see cref="CategoryOutcome.NotChecked"/> for a
        /// profile or a browser entry that never got a turn before the deadline.
        /// </summary>
        public static void Record(string key, CategoryOutcome outcome, string item = null, string why = null)
        { RecordFor(_generation, key, outcome, item, why); }

        /// <summary>Record against a specific scan generation (a scope's own creation scan).</summary>
        internal static void RecordFor(int generation, string key, CategoryOutcome outcome, string item, string why)
        {
            // Records with a null or empty key are ignored.
            if (string.IsNullOrEmpty(key)) return;
            lock (_gate)
            {
                // The generation check keeps a scope from an earlier scan from writing into this
                // scan's records.
                if (generation != _generation) return;       // the scan that asked is over
                // A record is created on its first write.
                if (!_records.TryGetValue(key, out var o)) _records[key] = o = new Outcomes();
                // The outcome only ever moves to a larger enum value here; Unskip is the only way
                // back to Complete.
                if (outcome > o.Outcome) o.Outcome = outcome;
                if (!string.IsNullOrEmpty(item))
                {
                    // A repeated item, matched ignoring case, raises its count instead of adding
                    // an entry, and keeps the first reason given.
                    var hit = o.Skipped.FirstOrDefault(x => string.Equals(x.Item, item, StringComparison.OrdinalIgnoreCase));
                    if (hit != null) { hit.Count++; }
                    else if (o.Skipped.Count < 50) o.Skipped.Add(new ScanSkip { Item = item, Why = why });
                    // 50 distinct locked files in one browser is already "partial"; more only buys notes nobody reads
                }
            }
        }

        /// <summary>
        /// Removes an item's skip again; a Partial category with no skips left
        /// becomes Complete.
        /// </summary>
        public static void Unskip(string key, string item)
        {
            // Removes every entry for the item. Only a Partial outcome returns to Complete; a
            // NotChecked outcome stays NotChecked.
            lock (_gate)
            {
                if (key == null || !_records.TryGetValue(key, out var o)) return;
                o.Skipped.RemoveAll(x => string.Equals(x.Item, item, StringComparison.OrdinalIgnoreCase));
                if (o.Skipped.Count == 0 && o.Outcome == CategoryOutcome.Partial)
                    o.Outcome = CategoryOutcome.Complete;
            }
        }
        /// <summary>
        /// How many scopes are still open.
        /// </summary>
        public static int OpenCount { get { lock (_gate) return _open.Count; } }

        /// <summary>
        /// Timer callback. Evaluates both limits for every open scope.
        /// </summary>
        public static void Tick()
        {
            List<CategoryScope> open;
            TimeSpan now;
            // Takes the time and a copy of the open list under the gate, so reports sent from
            // Check run without the gate held and a slow send cannot block scopes from opening or
            // closing.
            lock (_gate) { now = ActiveTimeLocked(); open = _open.ToList(); }
            // Check may run on the timer thread while another thread disposes the same scope;
            // Check returns early once the scope is disposed.
            foreach (var s in open) s.Check(now);
        }

        /// <summary>
        /// Re-entrancy guard for Tick. A timer callback that takes longer than the
        /// interval would otherwise overlap itself and double-send. See <see cref="SafeTick"/>.
        /// </summary>
        private static int _ticking;

        /// <summary>
        /// Timer callbacks must not throw: an unhandled exception on a thread-pool
        /// timer thread ends the process. This is the Tick wrapper the callback
        /// actually calls — it also skips a tick rather than overlapping one, so a
        /// slow tick cannot pile up a second, third and fourth event for the same
        /// over-limit category.
        /// </summary>
        private static void SafeTick()
        {
            // Exchange returns the previous value; 1 means a tick is still running, so this one is
            // skipped rather than run alongside it.
            if (Interlocked.Exchange(ref _ticking, 1) == 1) return;   // previous tick still running
            try { Tick(); } catch (Exception) { }
            finally { Interlocked.Exchange(ref _ticking, 0); }
        }

        // ------------------------------------------------------------------
        // Reports (values read outside the gate; sending runs outside it too)
        // ------------------------------------------------------------------

        private static string _os;

        /// <summary>
        /// A soft overrun produces only a usage record; no telemetry event is sent.
        /// </summary>
        internal static void SendSoft(CategoryScope s, TimeSpan elapsed)
        { SlowStepUsage(s, elapsed, "soft"); }                // usage record only, no event

        internal static void SendHard(CategoryScope s, TimeSpan elapsed, bool enforced)
        {
            // The event data carries the scrubbed step and item, and the message names the key and
            // the hard limit in whole seconds.
            var d = EventData(s, elapsed);
            d["abandoned_step"] = Scrub(s.CurrentStep) ?? "";
            d["enforced"] = enforced ? "true" : "false";
            // Shows how far file listing had got when the limit passed.
            d["files"] = FilesListed.ToString();     // how far file listing had got
            SlowStepUsage(s, elapsed, "hard");
            Report("scan_hard_limit",
                "Scan category '" + s.Key + "' passed its hard limit of " + ((int)s.Limit.Hard.TotalSeconds) + " s" + (enforced ? "; abandoned" : " (not enforced)"),
                d, s.Key);
        }

        /// <summary>
        /// Usage-statistics record: the category, the step and the seconds used,
        /// with rounded file and item counts — never a path.
        /// </summary>
        private static void SlowStepUsage(CategoryScope s, TimeSpan elapsed, string limit)
        {
            // The category and step pass through IdOrOther, and the counts are rounded by Round,
            // so this record holds only known ids and coarse numbers.
            Usage("scan_slow_step", new Dictionary<string, object>
            {
                ["category"] = IdOrOther(s.Key),          // an unknown key never becomes a raw, possibly personal string
                ["step"] = IdOrOther(s.CurrentStep),
                ["seconds"] = (long)elapsed.TotalSeconds,
                ["files"] = Round(FilesListed),
                ["items"] = Round(s.ItemsDone),
                ["limit"] = limit,
                ["kind"] = KindId()
            });
        }

        /// <summary>
        /// How long a category ran; recorded when its scope ends, unless the user
        /// stopped the scan.
        /// </summary>
        internal static void StepTimeUsage(CategoryScope s)
        {
            // Seconds are clamped at zero, so a negative elapsed time is never sent.
            Usage("scan_step_time", new Dictionary<string, object>
            {
                ["category"] = IdOrOther(s.Key),
                ["seconds"] = (long)Math.Max(0, s.Elapsed.TotalSeconds),
                ["kind"] = KindId()
            });
        }

        /// <summary>
        /// A category key as a sent value: only an id the usage statistics recognise
        /// is kept, everything else is "other" — so an unknown key can never push a
        /// raw, possibly personal string into a report.
        /// </summary>
        public static string IdOrOther(string s) => UsageStats.ToId(s) ?? "other";

        /// <summary>
        /// The run's kind, reduced to a fixed id from the level part of Mode
        /// ("level / method").
        /// </summary>
        private static string KindId() => UsageStats.ScanKindId((Mode ?? "").Split('/')[0]);

        /// <summary>Round a count down to 0 or 1/2/5 × 10ⁿ.</summary>
        public static long Round(long n)
        {
            // Zero and negative counts give 0. For 3741, magnitude grows to 100, where the next
            // step would pass 374; lead is 37 and the result is 2 × 100 = 200. For 9, magnitude
            // stays 1 and the result is 5. For 10, the result is 10.
            if (n <= 0) return 0;
            long magnitude = 1;
            while (magnitude <= n / 10) magnitude *= 10;
            long lead = n / magnitude;
            return (lead >= 5 ? 5 : lead >= 2 ? 2 : 1) * magnitude;
        }

        /// <summary>
        /// The category key is sent as it stands, while step and item go through Scrub; limits and
        /// times are whole seconds.
        /// </summary>
        private static Dictionary<string, string> EventData(CategoryScope s, TimeSpan elapsed) => new Dictionary<string, string>
        {
            ["category"] = s.Key,
            ["step"] = Scrub(s.CurrentStep) ?? "",
            ["item"] = Scrub(s.CurrentItem) ?? "",
            ["seconds"] = ((int)elapsed.TotalSeconds).ToString(),
            ["soft"] = ((int)s.Limit.Soft.TotalSeconds).ToString(),
            ["hard"] = ((int)s.Limit.Hard.TotalSeconds).ToString(),
            ["paused_seconds"] = ((int)PausedTotal.TotalSeconds).ToString(),
            ["mode"] = Mode,
            ["os"] = OsText(),
            ["items_done"] = s.ItemsDone.ToString(),
            ["enforce"] = Limits.Enforce ? "true" : "false",
        };

        /// <summary>Files the scan has listed so slow_step can say how far it got.</summary>
        public static long FilesListed => Interlocked.Read(ref _filesListed);

        /// <summary>Adds to the count of files the scan has listed.</summary>
        public static void CountFiles(int n)
        { if (n > 0) Interlocked.Add(ref _filesListed, n); }

        /// <summary>
        /// Remove personal parts from a path before it becomes telemetry. UNC ends at
        /// server/share. A path under this user's profile folder starts with
        /// %USERPROFILE% instead. The result is cut to 200 chars.
        /// </summary>
        public static string Scrub(string item)
        {
            // Null or empty input is returned unchanged. The UNC pattern applies anywhere in the
            // text, so "\\files\team\a.txt" becomes "\\<server>\<share>\a.txt". A lone "\\files"
            // becomes "\\<server>". A path under the profile folder then has that folder replaced
            // by %USERPROFILE%.
            if (string.IsNullOrEmpty(item)) return item;
            var s = item;
            try
            {
                // The replacement text holds no "$", so it is inserted literally.
                s = System.Text.RegularExpressions.Regex.Replace(s, @"\\\\[^\\/\s]+\\[^\\/\s]+", @"\\<server>\<share>");
                s = System.Text.RegularExpressions.Regex.Replace(s, @"^\\\\[^\\/\s]+$", @"\\<server>");
                // If reading the profile folder or a regex fails, the text scrubbed so far is kept
                // and still cut to length.
                var prefix = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrEmpty(prefix) && s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    s = "%USERPROFILE%" + s.Substring(prefix.Length);
            }
            catch (Exception) { }
            // Longer results are cut to their first 200 characters.
            return s.Length > 200 ? s.Substring(0, 200) : s;
        }

        /// <summary>
        /// Cached in _os after the first call. It reads the 64-bit registry view and prefers
        /// DisplayVersion over ReleaseId; if ProductName is missing or reading fails,
        /// Environment.OSVersion.VersionString is used.
        /// </summary>
        private static string OsText()
        {
            if (_os != null) return _os;
            string v = Environment.OSVersion.VersionString;
            try
            {
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (var cur = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var product = cur?.GetValue("ProductName") as string;      // still "Windows 10" on Windows 11
                    var release = (cur?.GetValue("DisplayVersion") as string) ?? cur?.GetValue("ReleaseId") as string;
                    var build = cur?.GetValue("CurrentBuild") as string;
                    // When release or build is missing, the doubled space left behind is collapsed
                    // to one.
                    if (product != null) v = (product + " " + release + " (" + build + ")").Replace("  ", " ");
                }
            }
            catch (Exception) { }
            return _os = v;
        }

        /// <summary>Tests only: clear all state and restore the default clocks/recorders.</summary>
        public static void ResetForTests()
        {
            // Bumping the generation here also makes records from scopes left over from an earlier
            // test drop.
            lock (_gate) { _open.Clear(); _records = new Dictionary<string, Outcomes>(StringComparer.OrdinalIgnoreCase); _abandoned.Clear(); _timer?.Dispose(); _timer = null; _limits = null; _generation++; _pausedTotal = TimeSpan.Zero; _sampled = false; _lastPaused = false; }
            _current.Value = null;
            Clock = () => _sw.Elapsed;
            IsPaused = () => ScanPauseGate.IsPaused;
            Report = (kind, msg, data, step) => Telemetry.Event(kind, msg, data, step);
            Usage = DefaultUsage;
            UseTimer = true;
        }

        /// <summary>A category's worst outcome and the items it skipped.</summary>
        private sealed class Outcomes
        {
            /// <summary>
            /// Starts at the default enum value and is changed only under the gate by RecordFor and
            /// Unskip.
            /// </summary>
            public CategoryOutcome Outcome;
            public readonly List<ScanSkip> Skipped = new List<ScanSkip>();
        }
    }

    /// <summary>
    /// One category's run: its start time, its cancellation token, the items it skipped and the
    /// commit or abandon handshake. Check, called from Tick, moves it across its limits, and
    /// Dispose files its outcome and closes it.
    /// </summary>
    public sealed class CategoryScope : IDisposable
    {
        /// <summary>
        /// Links the outer scan token with _hard, so Token fires for either a user stop or an
        /// enforced hard limit.
        /// </summary>
        private readonly CancellationTokenSource _linked;
        /// <summary>
        /// Only Check cancels this, and only when the hard limit passes while limits are enforced.
        /// </summary>
        private readonly CancellationTokenSource _hard = new CancellationTokenSource();
        private readonly CancellationToken _outer;
        private readonly TimeSpan _started;
        /// <summary>
        /// Guards the local skip list and makes Commit and Abandon mutually exclusive.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<ScanSkip> _skips = new List<ScanSkip>();
        /// <summary>
        /// _softSent and _hardSeen make each limit fire once; _committedAny tells Dispose whether
        /// any result was applied.
        /// </summary>
        private bool _softSent, _hardSeen, _disposed, _committedAny;
        /// <summary>
        /// Volatile so Abandoned, read without the lock, sees the value set inside Abandon.
        /// </summary>
        private volatile bool _abandoned;      // the scope has stopped waiting for the category's worker
        private long _items;
        /// <summary>
        /// Set at creation; BeginScan moves still-open scopes onto the new scan's generation.
        /// </summary>
        internal int Generation;
        internal CategoryScope Parent { get; }   // the scope that was open when this one began

        public string Key { get; }
        public ScanLimit Limit { get; }
        /// <summary>Cancelled by the outer scan token or by the hard limit.</summary>
        public CancellationToken Token { get; }
        public bool HitHardLimit { get; private set; }
        /// <summary>True when the scan was stopped by the user rather than by a watchdog.</summary>
        public bool UserCancelled => _outer.IsCancellationRequested;

        /// <summary>
        /// True once the scope has stopped waiting for this category — whether or not its worker
        /// is still running. Results applied after that point are refused by <see cref="Commit"/>.
        /// </summary>
        public bool Abandoned => _abandoned;
        public string CurrentStep { get; private set; }
        public string CurrentItem { get; private set; }
        public long ItemsDone => Interlocked.Read(ref _items);
        /// <summary>Time this category has been running, excluding time the scan was deliberately held.</summary>
        public TimeSpan Elapsed => ScanWatchdog.ActiveTime - _started;
        /// <summary>
        /// Infinite when limits are not enforced; otherwise the hard limit minus elapsed time,
        /// never below zero. With a hard limit of 60 s and 45 s elapsed, 15 s remains.
        /// </summary>
        public TimeSpan Remaining
        {
            get
            {
                if (!ScanWatchdog.Limits.Enforce) return Timeout.InfiniteTimeSpan;
                var r = Limit.Hard - Elapsed;
                return r < TimeSpan.Zero ? TimeSpan.Zero : r;
            }
        }
        /// <summary>How long an awaited worker gets after the hard limit before the category is abandoned.</summary>
        public static TimeSpan Grace = TimeSpan.FromSeconds(2);

        internal CategoryScope(string key, ScanLimit limit, CancellationToken outer, TimeSpan startedActive, int generation, CategoryScope parent)
        {
            Key = key;
            Limit = limit;
            _outer = outer;
            _started = startedActive;
            Generation = generation;
            Parent = parent;
            // The linked source cancels when either the outer token or _hard does.
            _linked = CancellationTokenSource.CreateLinkedTokenSource(outer, _hard.Token);
            Token = _linked.Token;
        }

        public void Step(string step) => CurrentStep = step;

        /// <summary>
        /// The item count is incremented atomically, while CurrentItem just keeps the last value
        /// written.
        /// </summary>
        public void Heartbeat(string item)
        {
            CurrentItem = item;
            Interlocked.Increment(ref _items);
        }

        /// <summary>
        /// Record an item this category could not examine, and why. Overall outcome
        /// drops to Partial.
        /// </summary>
        public void Skipped(string item, string why)
        {
            // Keeps its own skip list with no size cap, then files the item in the scan record,
            // which holds at most 50 distinct items.
            lock (_lock)
            {
                var hit = _skips.FirstOrDefault(x => string.Equals(x.Item, item, StringComparison.OrdinalIgnoreCase));
                if (hit != null) { hit.Count++; }
                else _skips.Add(new ScanSkip { Item = item, Why = why });
            }
            ScanWatchdog.RecordFor(Generation, Key, CategoryOutcome.Partial, item, why);
        }

        /// <summary>Category could not run at all (tool missing, access denied at start).</summary>
        public void Failed(string why) => ScanWatchdog.RecordFor(Generation, Key, CategoryOutcome.NotChecked, null, why);

        /// <summary>
        /// Run <paramref name="apply"/> inside a lock that serialises writing this category's
        /// results against the category being declared abandoned. Applies it if — and only if —
        /// the category has not already been retired; returns whether it applied.
        /// </summary>
        public bool Commit(Action apply)
        {
            // Because Abandon sets the flag under this same lock, an apply already running
            // finishes before the category is abandoned, and none starts afterwards. A null apply
            // still counts as a commit.
            lock (_lock)
            {
                if (_abandoned) return false;
                apply?.Invoke();
                _committedAny = true;
                return true;
            }
        }

        /// <summary>
        /// Sets the flag under the lock so it cannot land in the middle of a Commit, then marks the
        /// key as abandoned for this scope's scan.
        /// </summary>
        private void Abandon()
        {
            lock (_lock) _abandoned = true;
            ScanWatchdog.MarkAbandoned(Generation, Key);
        }

        /// <summary>Await a task, but let the outer cancel or this category's hard limit win.</summary>
        public async Task<T> Await<T>(Task<T> t)
        {
            // By this point AwaitCore has returned normally, so t ran to completion and reading
            // Result does not block.
            await AwaitCore(t).ConfigureAwait(false);
            return t.Result;
        }
        public Task Await(Task t) { return AwaitCore(t); }

        private async Task AwaitCore(Task t)
        {
            // A null task is treated as already finished.
            if (t == null) return;
            if (!t.IsCompleted)
            {
                // A Delay of -1 never finishes unless its token is cancelled, so each of these
                // tasks stands for one token firing.
                var outerWait = Task.Delay(-1, _outer);
                var hardWait = Task.Delay(-1, _hard.Token);
                // Whichever finishes first decides: the work, a user stop or the hard limit.
                var winner = await Task.WhenAny(t, outerWait, hardWait).ConfigureAwait(false);
                // On a user stop, the scope stops waiting and throws with the outer token.
                if (winner == outerWait) { Abandon(); throw new OperationCanceledException(_outer); }
                if (winner == hardWait)
                {
                    // give the worker a moment if it ignores the cancel
                    var grace = Task.Delay(Grace, _outer);
                    // After the hard limit the worker gets Grace, two seconds by default, to
                    // finish; a user stop during that time also ends the wait.
                    var won = await Task.WhenAny(t, grace, outerWait).ConfigureAwait(false);
                    // If grace ran out or the user stopped first, the category is abandoned while
                    // the worker may still be running.
                    if (!ReferenceEquals(won, t))
                    {
                        Abandon();
                        // Keeps an abandoned worker's later fault from going unobserved.
                        ObserveLater(t);
                        throw new OperationCanceledException(Token);
                    }
                }
            }
            // A worker that ended cancelled, or faulted with an OperationCanceledException,
            // surfaces as cancellation on Token; the category is abandoned only when the watchdog
            // caused it, not the user.
            if (t.IsCanceled || (t.IsFaulted && t.Exception?.InnerException is OperationCanceledException))
            {
                if (HitHardLimit && !UserCancelled) Abandon();
                throw new OperationCanceledException(Token);
            }
            // Awaiting the finished task returns on success and rethrows the worker's exception on
            // any other fault.
            await t.ConfigureAwait(false);
        }

        /// <summary>Run workers that take a cancellation token, honouring the category limit.</summary>
        public Task<T> RunBounded<T>(Func<CancellationToken, T> f)
            => Await(Task.Run(() => f(Token)));

        /// <summary>Attach an observer so an abandoned worker's eventual fault is always seen.</summary>
        private static void ObserveLater(Task t)
        {
            // Reading Exception marks the fault as observed, and the continuation runs only if the
            // task faults.
            t.ContinueWith(x => { _ = x.Exception; },
                           TaskContinuationOptions.OnlyOnFaulted);
        }

        // ------------------------------------------------------------------

        internal void Check(TimeSpan now)
        {
            // A disposed scope sends nothing more.
            if (_disposed) return;
            var elapsed = now - _started;
            // With a 30 s soft and 90 s hard limit, a check at 31 s sends the soft record once,
            // and one at 91 s handles the hard limit.
            if (!_softSent && elapsed > Limit.Soft)
            {
                _softSent = true;
                try { ScanWatchdog.SendSoft(this, elapsed); } catch (Exception) { }
            }
            if (!_hardSeen && elapsed > Limit.Hard)
            {
                _hardSeen = true;
                // Enforced or not, the event is the same: the report says which
                // category overran and where the code was.
                bool enforced = ScanWatchdog.Limits.Enforce;
                try { ScanWatchdog.SendHard(this, elapsed, enforced); } catch (Exception) { }
                // When limits are not enforced, only the report goes out: the token stays live and
                // HitHardLimit stays false, so Dispose files no outcome.
                if (enforced)
                {
                    HitHardLimit = true;
                    // Cancelling _hard fires the linked Token and ends the hardWait race in
                    // AwaitCore; any exception from a callback is swallowed.
                    try { _hard.Cancel(); } catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            try
            {
                // An outcome is filed only when the watchdog enforced the hard limit and the user
                // did not stop the scan.
                if (HitHardLimit && !UserCancelled)
                {
                    // If the scope was abandoned or nothing was committed, the whole category is
                    // NotChecked; otherwise it is Partial, named by its last item or step.
                    if (_abandoned || !_committedAny)
                        // Abandoned, or nothing applied: the category counts as not checked.
                        ScanWatchdog.RecordFor(Generation, Key, CategoryOutcome.NotChecked, null, "didn't respond");
                    else
                        ScanWatchdog.RecordFor(Generation, Key, CategoryOutcome.Partial,
                            ShortName(CurrentItem) ?? ShortName(CurrentStep), "didn't respond");
                }
            }
            catch (Exception) { }
            try
            {
                // Time is not recorded on a user stop.
                if (!UserCancelled) ScanWatchdog.StepTimeUsage(this);
            }
            catch (Exception) { }
            // Close runs whether or not filing above failed, so the scope always leaves the open
            // list.
            ScanWatchdog.Close(this);
            try { _linked.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// The last path segment an item detail was built from — "C:\Program Files\Tool"
        /// is Tool, "\\server\share\Audit\Report.docx" is \\server. Scan details name
        /// what the scan was reading rather than carrying the whole path around.
        /// </summary>
        public static string ShortName(string pathOrName)
        {
            // Blank input gives null. Trailing separators are trimmed first, so "C:\Tools\" gives
            // Tools and "C:\" gives "C:"; a name with no separator comes back whole.
            if (string.IsNullOrWhiteSpace(pathOrName)) return null;
            var s = pathOrName.Trim().TrimEnd('\\', '/');
            if (s.StartsWith("\\\\"))
            {
                // UNC: the server is name enough
                var parts = s.Substring(2).Split('\\');
                // For a UNC path only the server part is kept.
                return @"\\" + parts[0];
            }
            if (s.Length == 2 && s[1] == ':') return s;   // a bare drive root is name enough
            int cut = s.LastIndexOfAny(new[] { '\\', '/' });
            return cut < 0 || cut >= s.Length - 1 ? s : s.Substring(cut + 1);
        }
    }
}
