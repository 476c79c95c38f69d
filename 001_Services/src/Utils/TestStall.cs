/*
 * Delays labelled operations in test builds only. For looks up labels such as the "wmi:..." and
 * "path:..." strings that Wmi and PathProbe build. The first lookup runs Entries, which checks the
 * build gate, reads the spec and parses it into a list that stays cached until Reset. GateOverride
 * and SpecSource let tests set the gate and the spec without files or environment variables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Services.Utils
{
    /// <summary>
    /// The built-in stall simulator for the deadline and watchdog tests. A TEST-BUILD feature:
    /// it does nothing unless the build commit stamp sits next to the running executable and
    /// the assembly is not signed.
    ///
    /// - The spec is read once per process, when the first stall is asked about; Reset
    ///   makes the next question read it again.
    /// - Entries are FIRST-MATCH wins: a query the entry wasn't written against is simply
    ///   not matched.
    /// SPEC (the environment variable wins over the file):
    ///   DRALEREL_TEST_STALL or the first non-empty line of C:\Test\dralerel-stall.txt: "wmi:MSFT_Partition:15" --
    ///     <kind>:<match>:<seconds> -- several entries separated by commas, first match
    ///     wins, unparseable entries mean "no stall".
    /// </summary>
    public static class TestStall
    {
        public const string EnvVar = "DRALEREL_TEST_STALL";
        public const string SpecFile = @"C:\Test\dralerel-stall.txt";

        private static readonly object _gate = new object();
        private static List<Entry> _entries;

        /// <summary>The delay of the first entry matching <paramref name="what"/>; zero when none matches.</summary>
        public static TimeSpan For(string what)
        {
            if (string.IsNullOrEmpty(what)) return TimeSpan.Zero;
            var entries = Entries();
            if (entries.Count == 0) return TimeSpan.Zero;      // the common path: nothing configured
            // Entries are tried in spec order. With "wmi:MSFT_Partition:15,wmi:5", a partition
            // query waits 15 s and any other WMI query waits 5 s.
            foreach (var e in entries)
                if (Matches(e.Kind, e.Match, what)) return e.Delay;
            return TimeSpan.Zero;
        }

        public static bool IsActive { get { return Entries().Count > 0; } }

        private static List<Entry> Entries()
        {
            // Once a list is cached, readers take it without locking. The second check inside the
            // lock stops a waiting thread from parsing again after another thread has filled the
            // cache.
            var cached = _entries;
            if (cached != null) return cached;
            lock (_gate)
            {
                if (_entries != null) return _entries;
                var parsed = new List<Entry>();
                try
                {
                    // The overrides are consulted only on a fresh read, so a test sets them and
                    // then calls Reset.
                    bool active = GateOverride != null ? GateOverride() : RealGate();
                    if (active)
                    {
                        var spec = SpecSource != null ? SpecSource() : RealSpec();
                        parsed = Parse(spec);
                        if (parsed.Count > 0)
                        {
                            try { FileWalk.Logger?.Info("[TestStall] test build: stall hook active: " + spec); }
                            catch (Exception) { }
                        }
                    }
                }
                catch (Exception) { parsed = new List<Entry>(); }
                // Whatever was parsed is cached, including an empty list after a failure, so a
                // failed read means no stalls until Reset.
                _entries = parsed;
                return parsed;
            }
        }

        private sealed class Entry
        {
            public string Kind;
            public string Match;
            public TimeSpan Delay;
        }

        public static void Reset()
        {
            // Only the cache is dropped; GateOverride and SpecSource stay as set.
            lock (_gate) _entries = null;
        }

        private static List<Entry> Parse(string spec)
        {
            var entries = new List<Entry>();
            if (string.IsNullOrWhiteSpace(spec)) return entries;
            foreach (var part in spec.Split(','))
            {
                var trimmed = part.Trim();
                // "<kind>:<match>:<seconds>" -- the seconds are ALWAYS the last colon chunk;
                // one without a positive number is not a valid entry (no stall).
                int lastColon = trimmed.LastIndexOf(':');
                // With no colon, or only one at position 0, there is no kind, so entries like
                // "wmi" or ":5" are skipped.
                if (lastColon <= 0) continue;
                double seconds;
                // Splitting at the last colon lets the match itself contain colons: "path:C:\x:3"
                // gives 3 seconds, kind path and match C:\x.
                if (!double.TryParse(trimmed.Substring(lastColon + 1),
                                     NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) continue;
                // Zero or negative seconds drop the entry, just as an unparseable number did
                // above.
                if (seconds <= 0.0) continue;
                var kindAndMatch = trimmed.Substring(0, lastColon);
                int firstColon = kindAndMatch.IndexOf(':');
                // "wmi:5" gives kind wmi and an empty match, and an empty match accepts every WMI
                // label.
                var kind = firstColon < 0 ? kindAndMatch : kindAndMatch.Substring(0, firstColon);
                var match = firstColon < 0 ? "" : kindAndMatch.Substring(firstColon + 1);
                entries.Add(new Entry
                {
                    Kind = kind.Trim(),
                    Match = match.Trim(),
                    Delay = TimeSpan.FromSeconds(Math.Min(seconds, 3600.0))   // clamp: a typo can't wedge a runner for longer than an hour
                });
            }
            return entries;
        }

        /// <summary>
        /// True when the kind of <paramref name="what"/> (up to its first colon) equals
        /// <paramref name="kind"/> and, if a match is given, <paramref name="what"/> contains it.
        /// </summary>
        public static bool Matches(string kind, string match, string what)
        {
            // E.g. kind wmi with match MSFT_Partition accepts "wmi:root\cimv2:SELECT * FROM
            // MSFT_Partition" but rejects any "path:..." label, since kinds must be equal apart
            // from case.
            if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(what)) return false;
            int firstColon = what.IndexOf(':');
            var whatKind = firstColon < 0 ? what : what.Substring(0, firstColon);
            if (!string.Equals(whatKind, kind, StringComparison.OrdinalIgnoreCase)) return false;
            return string.IsNullOrEmpty(match) || what.IndexOf(match, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>THE SPEC SOURCE, for tests: replaces the environment variable and the file.</summary>
        public static Func<string> SpecSource;

        /// <summary>Parse-only view (tests): compact "kind|match|seconds" strings.</summary>
        public static List<string> Describe(string spec)
        {
            var list = new List<string>();
            foreach (var e in Parse(spec))
                list.Add(e.Kind + "|" + e.Match + "|" + e.Delay.TotalSeconds.ToString(CultureInfo.InvariantCulture));
            return list;
        }

        /// <summary>THE GATE FLIP, for tests: whatever the test fixture decides the build is.</summary>
        public static Func<bool> GateOverride;

        private static bool RealGate()
        {
            // A test build carries the build commit stamp next to the executable; without it
            // the hooks stay off.
            bool stamped;
            try
            {
                // Only whether a stamp is found matters; its value is never examined.
                stamped = Services.Support.GetHelpReport.ReadBuildCommit(AppDomain.CurrentDomain.BaseDirectory) != null;
            }
            catch (Exception) { stamped = false; }
            if (!stamped) return false;
            // A signed assembly is never treated as a test build.
            return !IsSigned(typeof(TestStall).Assembly.Location);
        }

        private static bool IsSigned(string file)
        {
            // A missing or empty assembly location is treated as signed, which keeps the hooks
            // off.
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return true;   // no file: treated as signed
            // Any failure to read a signature counts as unsigned, so with the stamp present such a
            // file opens the gate.
            try { return System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file) != null; }
            catch (Exception) { return false; }
        }

        private static string RealSpec()
        {
            try
            {
                var env = Environment.GetEnvironmentVariable(EnvVar);
                // An all-whitespace variable counts as unset and falls through to the file.
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
            }
            catch (Exception) { }
            try
            {
                if (File.Exists(SpecFile))
                    foreach (var line in File.ReadAllLines(SpecFile))
                        if (!string.IsNullOrWhiteSpace(line)) return line.Trim();   // first non-empty line
            }
            catch (Exception) { }
            return null;
        }
    }
}
