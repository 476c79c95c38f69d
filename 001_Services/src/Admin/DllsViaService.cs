/*
 * Installs missing Microsoft runtimes machine-wide through the service, with each request naming
 * exactly one redistributable package. On the client, Fix groups fixable rows by package URL and
 * sends their hashed IDs in one InstallRuntime request per group. It then grades each row by
 * checking, in its own process, whether the DLL is still missing. In the service, Handle matches
 * the IDs against its own cached scan and works out the package again. It checks the URL with
 * RuntimeInstaller.IsMicrosoftUrl, writes a Rescue Center record and drops the rows from the
 * cache, and only then installs. The cache and its timestamp are shared under Gate, with the same
 * ten-minute freshness and sixty-second rescan rules as the persistence path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Services.Localization;
using Services.MissingDlls;
using Services.Rescue;
using Services.Utils;

namespace Services.Admin
{
    /// <summary>
    /// Missing-runtime fixes THROUGH the service. Runtimes are a per-machine
    /// concept: what the service installs is what every account on the box runs.
    ///
    /// What crosses below is a list of item IDs that the service scanned
    /// itself. Every download goes through RuntimeInstaller: Microsoft's own
    /// redistributables, and the service refuses anything that does not look
    /// like an official Microsoft address.
    /// </summary>
    public static class DllsViaService
    {
        /// <summary>Asked once per batch, not once per row.</summary>
        public static Func<bool> Active = delegate
        {
            return !AdminChannel.InService && !UacUtils.IsProcessElevated;
        };

        public static Func<AdminRequest, AdminResponse> Send = delegate(AdminRequest r)
        {
            return AdminChannel.Send(r);
        };

        /// <summary>
        /// If this returns null, Handle refuses before anything installs.
        /// </summary>
        public static Func<RescueCenter> MakeRescue = delegate { return new RescueCenter(null); };

        /// <summary>One machine-wide scan, the same one the service keeps.</summary>
        public static Func<List<MissingDll>> ScanItems = delegate
        {
            return MissingDllService.Scan(MissingDllService.ServiceCandidates(), 30);
        };

        /// <summary>Installs the runtime for the given rows.</summary>
        public static Func<List<MissingDll>, List<RuntimeInstaller.Outcome>> Install =
            delegate(List<MissingDll> rows)
        {
            return new RuntimeInstaller().Fix(rows);
        };

        public static Func<DateTime> Now = delegate { return DateTime.UtcNow; };

        private static readonly TimeSpan Fresh = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan MinRescan = TimeSpan.FromSeconds(60);
        private static readonly object Gate = new object();

        private static Dictionary<string, MissingDll> _results;    // ITEM ID -> item
        private static DateTime _scannedAt;

        /// <summary>
        /// What names one row of the missing-runtimes list: the program, the DLL
        /// and the fix kind - never the free text in Problem.
        /// </summary>
        public static string Id(MissingDll d)
        {
            // Bitness and Fix contribute their enum names, so a change in either gives a different
            // ID. The row must not be null; Scan and Fix filter nulls out before calling this.
            string handle = string.Join("\x1F", new string[]
            {
                d.ProgramPath, d.Dll, d.Bitness.ToString(), d.Fix.ToString()
            }.Select(delegate(string s) { return (s ?? "").Trim().ToUpperInvariant(); }).ToArray());
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(handle)).Select(delegate(byte b) { return b.ToString("x2"); }).ToArray());
        }

        /// <summary>Microsoft's official package, or "" for a gap with none.</summary>
        private static string Package(MissingDll d)
        {
            RuntimeInstaller.Package p = RuntimeInstaller.For(d.Fix, d.Bitness);
            // An empty string means no package, and both Fix and Handle read it as having no
            // official installer.
            return p == null ? "" : (p.Url ?? "");
        }

        /// <summary>
        /// One service round trip per distinct package: a missing runtime is one
        /// gap in many binaries, and the second copy of the same runtime is the
        /// first one's re-check. A request for more than one package is refused
        /// by the service, so the grouping keys on the same string it checks.
        /// </summary>
        public static List<Tuple<MissingDll, FixResult>> Fix(IEnumerable<MissingDll> rows,
            Func<MissingDll, bool> stillMissing = null)
        {
            var done = new List<Tuple<MissingDll, FixResult>>();
            // Defaults to RuntimeInstaller.StillMissing; callers can pass their own check.
            Func<MissingDll, bool> missing = stillMissing ?? new RuntimeInstaller().StillMissing;

            // Null rows and rows not marked Fixable are dropped and get no result. For example,
            // five programs missing the same 64-bit runtime share one URL and so make one request.
            foreach (var g in (rows ?? Enumerable.Empty<MissingDll>()).Where(delegate(MissingDll r) { return r != null && r.Fixable; })
                .GroupBy(Package))
            {
                // Rows with no package fail one by one, and no request is sent for them.
                if (g.Key.Length == 0)
                {
                    foreach (MissingDll row in g)
                        done.Add(Tuple.Create(row, FixResult.Not(CleanSkipReason.Failed,
                            "No official installer for this one")));
                    continue;
                }

                AdminResponse r;
                try
                {
                    r = Send(new AdminRequest
                    {
                        Command = "InstallRuntime",
                        Name = string.Join(";", g.Select(Id).Distinct().ToArray())
                    });
                }
                catch (Exception)
                {
                    r = null;
                }

                foreach (MissingDll row in g)
                {
                    // A missing reply or a channel exception is reported as needing admin rather
                    // than as a failure.
                    if (r == null)
                    {
                        done.Add(Tuple.Create(row, FixResult.Not(CleanSkipReason.NeedsAdmin, null)));
                        continue;
                    }
                    // A refusal from the service marks every row in the group as failed with the
                    // same message.
                    if (!r.Ok)
                    {
                        done.Add(Tuple.Create(row, FixResult.Not(CleanSkipReason.Failed, r.Message)));
                        continue;
                    }

                    // Graded by reading the binary back in the user's own process.
                    bool still;
                    // A check that throws counts as still missing, so a row is Ok only when the
                    // check reports the DLL present.
                    try { still = missing(row); }
                    catch (Exception) { still = true; }

                    RuntimeInstaller.Package package = RuntimeInstaller.For(row.Fix, row.Bitness);
                    done.Add(Tuple.Create(row, still
                        ? FixResult.Not(CleanSkipReason.Failed, Loc.F("Engine.Dlls.StillMissing",
                              package == null ? null : package.Name,
                              row.Program, row.Dll))
                        : FixResult.Ok()));
                }
            }
            return done;
        }

        /// <summary>Tests.</summary>
        internal static void ForgetResults()
        {
            lock (Gate)
            {
                _results = null;
            }
        }

        /// <summary>
        /// Skips null rows, keeps the first of any duplicate ID, and runs only under Gate.
        /// </summary>
        private static void Scan()
        {
            var dict = new Dictionary<string, MissingDll>(StringComparer.Ordinal);
            foreach (MissingDll d in (ScanItems() ?? new List<MissingDll>()))
            {
                if (d == null)
                    continue;
                string id = Id(d);
                if (!dict.ContainsKey(id))
                    dict[id] = d;
            }
            _results = dict;
            _scannedAt = Now();
        }

        private static bool IsId(string s)
        {
            // Handle has already trimmed and lowercased the text, so only length and hex digits
            // are checked here.
            return s.Length == 64 && s.All(Uri.IsHexDigit);
        }

        /// <summary>One request, one runtime: the whole batch is verified before anything downloads.</summary>
        public static AdminResponse Handle(string names)
        {
            // Empty pieces, such as one after a trailing ';', are dropped and duplicates merged
            // before counting.
            List<string> ids = (names ?? "").Split(';').Select(delegate(string s) { return s.Trim().ToLowerInvariant(); })
                .Where(delegate(string s) { return s.Length > 0; }).Distinct().ToList();
            // Example: 101 distinct IDs, or a single 63-character ID, are refused before any scan.
            if (ids.Count == 0 || ids.Count > 100 || !ids.All(IsId))
                return AdminResponse.Denied("not an item ID");

            List<MissingDll> rows;
            lock (Gate)
            {
                // An ID is valid only for the scan that produced it.
                bool scanned = false;
                if (_results == null || Now() - _scannedAt >= Fresh)
                {
                    Scan();
                    scanned = true;
                }
                rows = ids.Where(delegate(string id) { return _results.ContainsKey(id); })
                          .Select(delegate(string id) { return _results[id]; }).ToList();
                // A rescan happens only when none of the IDs matched; if some match, the unknown
                // ones are simply ignored.
                if (rows.Count == 0 && !scanned && Now() - _scannedAt >= MinRescan)
                {
                    Scan();
                    rows = ids.Where(delegate(string id) { return _results.ContainsKey(id); })
                              .Select(delegate(string id) { return _results[id]; }).ToList();
                }
            }
            if (rows.Count == 0)
                return AdminResponse.Denied("not in the service's own check");

            // Requested rows that are not fixable or have no package are left out of the install
            // without comment.
            var works = rows.Where(delegate(MissingDll d) { return d.Fixable && Package(d).Length > 0; }).ToList();
            if (works.Count == 0)
                return AdminResponse.Denied("no official Microsoft installer for this one");
            // Example: one x86 row and one x64 row resolve to two URLs and are refused together,
            // which is why Fix groups by the same Package string.
            if (works.Select(Package).Distinct().Count() != 1)
                return AdminResponse.Denied("one runtime per request");

            // p is not null here, because works holds only rows whose Package was non-empty.
            RuntimeInstaller.Package p = RuntimeInstaller.For(works[0].Fix, works[0].Bitness);
            if (!RuntimeInstaller.IsMicrosoftUrl(p.Url))
                return AdminResponse.Denied("not a Microsoft download address");

            // Recorded before the install.
            RescueCenter rc = MakeRescue();
            if (rc == null)
                return AdminResponse.Failed("no Rescue Center record: nothing installed");
            try
            {
                // The record is begun, noted and committed before any download, and any exception
                // here ends the request with nothing installed.
                RescueTransaction tx = rc.Begin("Missing DLLs", p.Name);
                tx.Note(p.Name + ": " + string.Join(", ", works.Select(
                    delegate(MissingDll d) { return d.Program + " (" + d.Dll + ")"; }).ToArray()));
                tx.Commit();
            }
            catch (Exception e)
            {
                return AdminResponse.Failed("no Rescue Center record: nothing installed (" + e.Message + ")");
            }

            // A fixed or failed row changes once; the client asks again.
            lock (Gate)
            {
                // Rows leave the cache before the install runs, whether it succeeds or not, so the
                // same IDs are refused until a later scan finds the rows again.
                foreach (MissingDll d in works)
                    if (_results != null)
                        _results.Remove(Id(d));
            }

            // Success if any outcome fixed something; otherwise the first non-empty message is
            // returned, or "not fixed" when there is none.
            List<RuntimeInstaller.Outcome> outs = Install(works) ?? new List<RuntimeInstaller.Outcome>();
            return outs.Any(delegate(RuntimeInstaller.Outcome o) { return o.Fixed; })
                ? AdminResponse.Success("fixed")
                : AdminResponse.Failed(outs.Select(delegate(RuntimeInstaller.Outcome o) { return o.Message; })
                      .FirstOrDefault(delegate(string m) { return !string.IsNullOrEmpty(m); }) ?? "not fixed");
        }
    }
}
