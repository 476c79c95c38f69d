/*
 * Decides whether a file or directory exists, bounding every question that could reach a remote
 * machine. NetworkRootOf maps a path to the share, server or network drive letter it depends on.
 * Exists asks about local paths directly. For a network path, RootAlive first probes that root
 * once under ProbeLimit, and only then is the real question asked under the same limit. Probe
 * results, skip counts, drive-letter answers and per-category reports sit in static dictionaries
 * shared by all threads until Reset. The question sources are public delegates that tests swap out
 * and ResetForTests restores.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Services.Utils
{
    /// <summary>
    /// Answers "does this path exist?" without hanging on a server that has gone away.
    ///
    /// A local path is just asked about. A path on a network share or a mapped network drive
    /// gets one bounded probe of its root; the answer is remembered for the rest of the scan,
    /// and a root that didn't respond turns every later check on it away immediately (counted
    /// per root and reported once per category). With NoNetwork on, network paths are never
    /// asked about at all.
    /// </summary>
    public static class PathProbe
    {
        /// <summary>
        /// When true, Blocked and Exists refuse every path with a network root, and Blocked also
        /// refuses device paths other than the \\?\X: and \\.\X: forms, all without touching the
        /// file system.
        /// </summary>
        public static bool NoNetwork;

        /// <summary>Per network root: did its probe answer? Asked once per root per scan.</summary>
        private static readonly ConcurrentDictionary<string, bool> _alive =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>One gate per network root, so only one probe of a root runs at a time.</summary>
        private static readonly ConcurrentDictionary<string, object> _probeGates =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How many checks each dead root turned away this scan.</summary>
        private static readonly ConcurrentDictionary<string, int> _skipped =
            new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Answer for "is X: a network drive?" per letter. The probe itself runs OUTSIDE the lock.</summary>
        private static readonly ConcurrentDictionary<char, bool> _remoteDrive = new ConcurrentDictionary<char, bool>();

        private const uint DRIVE_REMOTE = 4;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern uint GetDriveType(string lpRootPathName);

        /// <summary>Forgets every cached answer, e.g. when a scan starts.</summary>
        public static void Reset()
        {
            // _reported is cleared with the rest, so in the next scan each category again reports
            // a dead root once.
            _alive.Clear();
            _skipped.Clear();
            _remoteDrive.Clear();
            _reported.Clear();
        }

        public static IDictionary<string, int> DeadRoots
        {
            // The copy maps each root to its number of turned-away checks, and the first failing
            // check is counted too. Callers can't alter the live counts, and later skips don't
            // appear in a copy already taken.
            get { return new Dictionary<string, int>(_skipped, StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The share/server a path lives on -- what gets probed and remembered -- or null
        /// for anything local. Handled forms:
        /// \\server\share\...      -> \\server\share
        /// \\server\...            -> the server
        /// X:\... (a NETWORK drive) -> "X:\"
        /// \\?\UNC\server\share\.. -> \\server\share
        /// anything else -- local   -> null
        /// </summary>
        public static string NetworkRootOf(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            // Whitespace and quotes are stripped first, so a quoted "\\srv\share\a.exe" still
            // resolves to \\srv\share.
            var p = path.Trim().Trim('"');

            // Verbatim UNC: \\?\UNC\server\share\...
            if (p.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) p = @"\\" + p.Substring(8);
            else if (p.StartsWith(@"\\?\") || p.StartsWith(@"\\.\")) return null;   // e.g. \\?\C:\...

            // A verbatim UNC path has already lost its eight-character \\?\UNC\ prefix here, so
            // \\?\UNC\srv\share\a arrives as \\srv\share\a.
            if (p.StartsWith(@"\\"))
            {
                var bits = p.Substring(2).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (bits.Length == 0) return null;
                return bits.Length == 1 ? @"\\" + bits[0] : @"\\" + bits[0] + @"\" + bits[1];
            }

            // X:\..., and only when X: really is a network drive. The answer is cached per
            // letter; a question that throws counts as local.
            if (p.Length >= 2 && p[1] == ':' && char.IsLetter(p[0]))
            {
                var letter = char.ToUpperInvariant(p[0]);
                // Only the first two characters matter, so C:, C:\x and the drive-relative C:x all
                // ask about C. A lookup that throws is cached as local for that letter until
                // Reset.
                bool remote = _remoteDrive.GetOrAdd(letter, l =>
                {
                    try { return IsRemoteDrive(l); } catch (Exception) { return false; }
                });
                return remote ? (letter + @":\") : null;
            }
            return null;
        }

        /// <summary>Has a probe of this path's server already failed (so: leave it alone)?</summary>
        public static bool IsDeadRoot(string path)
        {
            var root = NetworkRootOf(path);
            // Only a root whose recorded probe result is false counts; an unprobed root or a local
            // path gives false without probing.
            return root != null && _alive.TryGetValue(root, out var ok) && ok == false;
        }

        /// <summary>
        /// The rule every CALLER uses: with NoNetwork on, anything that names a server is
        /// off limits, whatever an earlier check said.
        /// </summary>
        public static bool Blocked(string path)
        {
            if (!NoNetwork || string.IsNullOrWhiteSpace(path)) return false;
            if (NetworkRootOf(path) != null) return true;
            // Device-namespace paths are blocked unless they name a drive. \\?\C:\x passes because
            // index 4 is a letter and index 5 a colon, while \\.\pipe\x fails the colon test.
            var p = path.Trim().Trim('"');
            return (p.StartsWith(@"\\?\", StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal))
                   && (p.Length < 6 || !char.IsLetter(p[4]) || p[5] != ':');   // a device path that isn't a plain drive letter
        }

        // ---- the two questions -------------------------------------------------
        public static bool FileExists(string path) { return Exists(path, FileExistsCore); }
        public static bool DirectoryExists(string path) { return Exists(path, DirectoryExistsCore); }

        /// <summary>
        /// Local paths go straight to the check, with any exception read as "doesn't exist".
        /// Network paths must pass the root probe first, and every refusal adds to that root's skip
        /// count.
        /// </summary>
        private static bool Exists(string path, Func<string, bool> check)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            if (Blocked(path)) return false;                 // NoNetwork: never ask a network path
            var root = NetworkRootOf(path);
            if (root == null) { try { return check(path); } catch (Exception) { return false; } }

            if (NoNetwork) return false;                     // NoNetwork: never ask a network path
            // A dead root never reaches the check again this scan. The refusal is still counted so
            // that DeadRoots and the category report reflect it.
            if (!RootAlive(root)) { CountSkip(root); return false; }

            // The root answered, so this is quick in the common case; bound it anyway, because
            // a share can stop answering between two questions.
            try
            {
                // A false return from Bounded.Run falls through to mark the root dead. An
                // exception from the check only answers false and leaves the root's recorded
                // status as it was.
                if (Bounded.Run(() => check(path), ProbeLimit(), System.Threading.CancellationToken.None, out var answer, "path:" + root))
                    return answer;
            }
            catch (Exception) { return false; }

            _alive[root] = false;                            // it went away: say so, stop asking
            CountSkip(root);
            return false;
        }

        /// <summary>The probe: asked once per root; the only question that's allowed to wait.</summary>
        private static bool RootAlive(string root)
        {
            // The first caller for a root runs the probe, and the stored result answers every
            // later call until Reset.
            if (_alive.TryGetValue(root, out var known)) return known;
            lock (_probeGates.GetOrAdd(root, r => new object()))
            {
                if (_alive.TryGetValue(root, out known)) return known;
                bool ok = false;
                try
                {
                    // Both must hold: the probe finishes within the limit and reports the root
                    // directory as existing. A missing share and a silent server are therefore both
                    // recorded as dead.
                    ok = Bounded.Run(() => ProbeRoot(root), ProbeLimit(), System.Threading.CancellationToken.None,
                                     out var answered, "path:" + root) && answered;
                }
                catch (Exception) { ok = false; }
                ok = _alive.GetOrAdd(root, ok);
                if (!ok) Log("[PathProbe] " + ScanWatchdog.Scrub(root) + " didn't respond (or isn't there): paths on it are skipped for the rest of the scan");
                return ok;
            }
        }

        private static void CountSkip(string root)
        {
            // Every refusal is counted, but reporting is keyed by category plus root. A walk that
            // hits one dead share a thousand times reports it once per category.
            _skipped.AddOrUpdate(root, 1, (k, n) => n + 1);
            // The category running at the moment hears about each dead root once.
            try
            {
                var scope = ScanWatchdog.Current;
                if (scope != null && _reported.TryAdd(scope.Key + "|" + root, true))
                    scope.Skipped(CategoryScope.ShortName(root), "didn't respond");
            }
            catch (Exception) { }
        }
        private static readonly ConcurrentDictionary<string, bool> _reported =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        // ---- the questions themselves (overridable for tests) ----
        /// <summary>X: a network drive? One local question, asked only for X:\-style paths.</summary>
        public static Func<char, bool> IsRemoteDrive = DefaultIsRemoteDrive;
        public static Func<string, bool> ProbeRoot = r => System.IO.Directory.Exists(r);
        public static Func<string, bool> FileExistsCore = System.IO.File.Exists;
        public static Func<string, bool> DirectoryExistsCore = System.IO.Directory.Exists;
        /// <summary>
        /// Read afresh on each bounded call, so a test that replaces it changes the limit for the
        /// very next probe.
        /// </summary>
        public static Func<TimeSpan> ProbeLimit = () => ScanWatchdog.Limits.Item("pathProbe");

        private static bool DefaultIsRemoteDrive(char letter)
        {
            return GetDriveType(letter + @":\") == DRIVE_REMOTE;
        }

        private static void Log(string s) { try { FileWalk.Logger?.Info(s); } catch (Exception) { } }

        /// <summary>TESTS ONLY: back to a clean probe and the real question sources.</summary>
        public static void ResetForTests()
        {
            Reset();
            _reported.Clear();
            IsRemoteDrive = DefaultIsRemoteDrive;
            ProbeRoot = r => System.IO.Directory.Exists(r);
            FileExistsCore = System.IO.File.Exists;
            DirectoryExistsCore = System.IO.Directory.Exists;
            ProbeLimit = () => ScanWatchdog.Limits.Item("pathProbe");
        }
    }
}
