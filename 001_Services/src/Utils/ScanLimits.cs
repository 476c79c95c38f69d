/*
 * Holds a soft and a hard time limit for each scan category and a single number for each named
 * work item, starting from built-in defaults and then overridden by a JSON object. Parse runs the
 * defaults through the clamps, then applies each JSON category or item on top of the value already
 * present, so a partial object changes only the keys it names. For resolves older category names
 * through the alias table and falls back to the default pair, while ItemValue falls back to 30.
 * ScanSkip records one skipped item, its reason and a count.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Services.Utils
{
    /// <summary>
    /// A soft deadline and a hard one.
    /// </summary>
    public sealed class ScanLimit
    {
        public TimeSpan Soft { get; private set; }
        public TimeSpan Hard { get; private set; }
        public ScanLimit(TimeSpan soft, TimeSpan hard) { Soft = soft; Hard = hard; }
        /// <summary>
        /// Truncates to whole seconds; for example, 120 and 600 s print as "120/600 s".
        /// </summary>
        public override string ToString() { return ((int)Soft.TotalSeconds) + "/" + ((int)Hard.TotalSeconds) + " s"; }
    }

    /// <summary>
    /// How long each scan category is allowed to run, and how long one work item is allowed to run.
    ///
    /// Values are SECONDS in the "scanLimits" setting (per category: {"soft":120,"hard":600}, and
    /// an "items" object for the work items), with the defaults below where a key is missing.
    /// </summary>
    public sealed class ScanLimits
    {
        public const int Version = 1;

        /// <summary>
        /// Reads the "scanLimits" setting and the "scanwatchdog" flag.
        /// </summary>
        public static ScanLimits FromFeatureFlags()
        {
            JToken cfg = null;
            bool enforce = true;
            // If reading the setting throws, enforce stays true and the defaults are used; if only
            // the flag read throws, the setting read before it is kept.
            try { cfg = FeatureFlags.Setting("scanLimits"); enforce = FeatureFlags.IsOn("scanwatchdog"); }
            catch (Exception) { }
            return ScanLimits.Parse(cfg, enforce);
        }

        private ScanLimits(bool enforce) { Enforce = enforce; }

        /// <summary>The limit for a category. Unknown categories get the default pair.</summary>
        public ScanLimit For(string category)
        {
            string alias;
            ScanLimit limit;
            // A null category becomes "", which matches nothing and so gets the default pair.
            string key = category ?? "";
            // Example: "sysopt" is looked up as "optimizations", giving 30/120 s.
            if (Aliases.TryGetValue(key, out alias)) key = alias;
            return _cats.TryGetValue(key, out limit) ? limit : _cats["default"];
        }

        /// <summary>Whether the deadlines have teeth.</summary>
        public bool Enforce { get; private set; }

        /// <summary>
        /// One named work item's limit, as a TimeSpan.
        /// </summary>
        public TimeSpan Item(string kind)
        {
            return TimeSpan.FromSeconds(ItemValue(kind));
        }

        /// <summary>The number behind a named item; 30 when it is unknown.</summary>
        public int ItemValue(string kind)
        {
            int seconds;
            // Names are matched case-insensitively; an unknown or null kind gets 30.
            return _items.TryGetValue(kind ?? "", out seconds) ? seconds : 30;
        }

        private readonly Dictionary<string, ScanLimit> _cats = new Dictionary<string, ScanLimit>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _items = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public static ScanLimits Defaults(bool enforce = true) { return Parse(null, enforce); }

        /// <summary>
        /// The defaults, overridden by whatever the JSON object sets. Properties starting with "_"
        /// are ignored; "items" holds the work items; every other object is a category.
        /// </summary>
        public static ScanLimits Parse(JToken scanLimits, bool enforce)
        {
            var l = new ScanLimits(enforce);
            // Defaults go through the same clamps as JSON values, so every stored limit is already
            // inside its range.
            foreach (var p in DefaultCategories)
                l._cats[p.Key] = Clamp(p.Value[0], p.Value[1]);
            foreach (var p in DefaultItems)
                l._items[p.Key] = ClampItem(p.Key, p.Value);

            JObject o = scanLimits as JObject;
            if (o == null) return l;
            // An exception partway through keeps every override applied so far and drops the rest.
            try
            {
                foreach (JProperty prop in o.Properties())
                {
                    if (prop.Name.StartsWith("_")) continue; // documentation, not a category
                    if (string.Equals(prop.Name, "items", StringComparison.OrdinalIgnoreCase))
                    {
                        JObject items = prop.Value as JObject;
                        if (items != null)
                            foreach (JProperty it in items.Properties())
                            {
                                double sec;
                                // Non-numeric values, including numbers written as strings, are
                                // ignored, and the default for that item stays.
                                if (ScanLimits.Number(it.Value, out sec)) l._items[it.Name] = ScanLimits.ClampItem(it.Name, sec);
                            }
                        continue;
                    }
                    JObject cat = prop.Value as JObject;
                    if (cat == null) continue;
                    ScanLimit old;
                    // A partial override starts from the category's current pair, or from
                    // "default" for a new name. Example: {"junk":{"hard":900}} keeps soft 120 and
                    // gives Clamp(120, 900), which is 120/900 s.
                    if (!l._cats.TryGetValue(prop.Name, out old)) old = l._cats["default"];
                    double soft = old.Soft.TotalSeconds, hard = old.Hard.TotalSeconds;
                    double n;
                    if (ScanLimits.Number(cat["soft"], out n)) soft = n;
                    if (ScanLimits.Number(cat["hard"], out n)) hard = n;
                    // The entry is stored under the name exactly as written in the JSON, and For
                    // finds it case-insensitively.
                    l._cats[prop.Name] = Clamp(soft, hard);
                }
            }
            catch (Exception) { }
            return l;
        }

        /// <summary>A JSON number, or false if it is missing or not a number.</summary>
        private static bool Number(JToken t, out double v)
        {
            v = 0;
            // Only JSON Integer and Float tokens count; NaN and infinities are rejected after
            // conversion, and v stays 0 on failure.
            if (t == null || (t.Type != JTokenType.Integer && t.Type != JTokenType.Float)) return false;
            try { v = (double)t; return !double.IsNaN(v) && !double.IsInfinity(v); }
            catch (Exception) { return false; }
        }

        public static ScanLimit Clamp(double softSeconds, double hardSeconds)
        {
            // Soft 10 s-24 h, Hard Soft-24 h, regardless of what the field or the package says.
            double hardMax = MaxHard.TotalSeconds;
            // Soft is held between 10 s and 10 s below the 24-hour cap, so a hard value at least
            // 10 s above it always fits.
            double soft = Math.Min(Math.Max(softSeconds, 10), hardMax - 10);
            // Hard is at least soft + 10 and at most 24 h. Example: Clamp(5, 8) gives 10/20 s;
            // Clamp(100000, 0) gives 86390/86400 s.
            double hard = Math.Min(Math.Max(hardSeconds, soft + 10), hardMax);
            return new ScanLimit(TimeSpan.FromSeconds(soft), TimeSpan.FromSeconds(hard));
        }

        private static int ClampItem(string kind, double seconds)
        {
            // sqliteMaxMB is a size in MB, not a wait: 16 MB to 64 GB.
            if (string.Equals(kind, "sqliteMaxMB", StringComparison.OrdinalIgnoreCase))
            {
                // The value is cast without rounding, so 100.7 becomes 100; 10 becomes 16 and
                // 100000 becomes 65536.
                return (int)Math.Min(Math.Max(seconds, 16), 64 * 1024);
            }
            // 1 s to 10 minutes.
            return (int)Math.Min(Math.Max(Math.Round(seconds), 1), 600);
        }

        private static readonly TimeSpan MaxHard = TimeSpan.FromHours(24);

        /// <summary>
        /// Limits per scan category, in seconds: soft, hard.
        /// </summary>
        public static readonly Dictionary<string, int[]> DefaultCategories = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase)
        {
            // Soft, Hard, in seconds.
            { "default",        new[] { 120, 600 } },
            { "junk",           new[] { 120, 480 } },
            { "cookies",        new[] { 60, 240 } },
            { "appjunk",        new[] { 60, 300 } },
            { "registry",       new[] { 120, 600 } },
            { "wincleanup",     new[] { 30, 150 } },
            { "moreclean",      new[] { 60, 240 } },
            { "software",       new[] { 240, 480 } },
            { "drivers",        new[] { 60, 180 } },
            { "optionaldrivers",new[] { 90, 120 } },
            { "dlls",           new[] { 60, 180 } },
            { "unusedstartup",  new[] { 30, 120 } },
            { "extracopies",    new[] { 20, 60 } },
            { "optimizations",  new[] { 30, 120 } },
            { "holes",          new[] { 30, 90 } },
            { "antivirus",      new[] { 20, 60 } },
            { "firewall",       new[] { 20, 60 } },
            { "quickcheck",     new[] { 120, 600 } },
            { "spywareextras",  new[] { 120, 600 } },
            { "spyware",        new[] { 900, 7200 } },
            { "spywaredrives",  new[] { 3600, 28800 } },
        };

        /// <summary>
        /// Default item timeouts, in seconds.
        /// </summary>
        public static readonly Dictionary<string, int> DefaultItems = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "folderList",       30  },
            { "file",             2   },
            { "pathProbe",        5   },
            { "registryKey",      3   },
            { "shellLink",        3   },
            { "wmi",              30  },
            { "wua",              90  },
            { "winget",           180 },
            { "sqliteCopy",       20  },
            { "sqliteMaxMB",      512 }, // size cap in MB, not a wait
            { "process",          10  },
            { "clipboard",        2   },
            { "eventLog",         20  },
            { "uninstallKeys",    20  },
        };
        /// <summary>
        /// For applies these before the category lookup; Parse stores JSON names without applying
        /// them.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Older names for categories.
            { "sysopt",          "optimizations" },
            { "netopt",          "optimizations" },
            { "driversopt",      "optionaldrivers" },
        };
    }

    /// <summary>
    /// An item the scan skipped, and why.
    /// </summary>
    public sealed class ScanSkip
    {
        public string Item { get; set; }   // the path that was asked for
        public string Why { get; set; }    // the reason it was skipped
        /// <summary>
        /// Starts at 1, so a newly created entry already stands for one skip.
        /// </summary>
        public int Count { get; set; } = 1;
    }
}
