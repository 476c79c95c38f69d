/*
 * Defines the data shown to the user and the two decisions the monitor makes. ShouldAlert decides
 * whether a program that just sent data to a non-local address should prompt the user. Group
 * merges per-process traffic and live connections into one entry per executable path, ranked by
 * risk and then by volume. NetMonSettings reads the alert switch from a JSON file, falling back to
 * defaults on any problem. NetMonState holds the paths the user allowed and the last alert time
 * for each path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Services.TrustRating;

namespace Services.NetworkMonitor
{
    /// <summary>
    /// One entry per executable path; its counts are summed over all the process IDs that map to
    /// that path.
    /// </summary>
    public class NetProgram
    {
        public string Name { get; set; }

        public string Path { get; set; }

        /// <summary>
        /// Holds the TrustLevel name as text; Group's ordering compares it against "Suspicious" and
        /// "Unknown".
        /// </summary>
        public string Trust { get; set; }

        public string Publisher { get; set; }

        public int Connections { get; set; }

        public long Sent { get; set; }
        public long Received { get; set; }

        public bool Blocked { get; set; }

        public bool Allowed { get; set; }

        /// <summary>
        /// Up to five remote addresses, with the most bytes sent first.
        /// </summary>
        public List<string> Remotes { get; set; } = new List<string>();
        

        public List<int> Pids { get; set; } = new List<int>();

        /// <summary>
        /// Remote address to country code; filled in by callers after Group, never by Group itself.
        /// </summary>
        public Dictionary<string, string> Countries { get; set; } = new Dictionary<string, string>();
    }

    public class NetMonSnapshot
    {
        public DateTime TakenUtc { get; set; }

        public bool Counting { get; set; }

        public List<NetProgram> Programs { get; set; } = new List<NetProgram>();

        public List<NetProgram> BlockedNotRunning { get; set; } = new List<NetProgram>();
    }

    public class NetMonState
    {
        public List<string> Allowed { get; set; } = new List<string>();

        /// <summary>
        /// Path to the UTC time of its last alert; ShouldAlert stays silent for 30 days after that
        /// time.
        /// </summary>
        public Dictionary<string, DateTime> Alerted { get; set; } =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    }

    public class NetMonSettings
    {
        public bool Alerts { get; set; } = true;

        public static string File
        {
            get { return System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "DraleRel", "netmon-settings.json"); }
        }

        public static NetMonSettings Load()
        {
            try
            {
                // The file is read only when it exists and DataTrust.IsTrusted accepts it. An
                // untrusted file, JSON that yields null, or any read or parse error all give
                // defaults, with Alerts on.
                return System.IO.File.Exists(File) && Utils.DataTrust.IsTrusted(File)
                    ? Newtonsoft.Json.JsonConvert.DeserializeObject<NetMonSettings>(
                        System.IO.File.ReadAllText(File)) ?? new NetMonSettings()
                    : new NetMonSettings();
            }
            catch (Exception)
            {
                return new NetMonSettings();
            }
        }
    }
    public static class NetMonRules
    {
        /// <summary>
        /// Returns true only if every check passes, in this order: alerts on, path non-empty, not
        /// blocked, not already asked by the blocker, trust Unknown or Suspicious, not skipped by
        /// AlertSafelist, file name without the fixed prefix, not in Allowed, and not alerted
        /// within 30 days. A null state skips the last two checks.
        /// </summary>
        public static bool ShouldAlert(string path, TrustLevel trust, bool alertsOn, NetMonState state, bool blocked, DateTime nowUtc, bool blockerAsked = false)
        {
            if (!alertsOn || string.IsNullOrEmpty(path) || blocked || blockerAsked)
            {
                return false;
            }

            if (trust != TrustLevel.Unknown && trust != TrustLevel.Suspicious)
            {
                return false;
            }

            if (Services.Utils.AlertSafelist.Skip(path, trust))
            {
                return false;
            }

            if (Path.GetFileName(path).StartsWith("DraleRel", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            

            if (state != null)
            {
                if (state.Allowed.Contains(path, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }

                DateTime last;
                // Worked example: a path last alerted 29 days ago returns false; at exactly 30
                // days the difference is no longer under the limit, so it alerts again.
                if (state.Alerted.TryGetValue(path, out last) && nowUtc - last < TimeSpan.FromDays(30))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The lambda of maps a process ID to its path's entry, creating the entry on first sight,
        /// and returns null when pathOf gives no path. Trust is looked up once per path. Blocked
        /// and Allowed use each collection's own Contains, so the comparer the caller chose decides
        /// case handling.
        /// </summary>
        public static List<NetProgram> Group(
            IEnumerable<NetConnection> conns, IEnumerable<ProgramTraffic> traffic,
            Func<int, string> pathOf, Func<string, TrustResult> trustOf,
            ICollection<string> blockedPaths, ICollection<string> allowedPaths)
        {
            Dictionary<string, NetProgram> byPath = new Dictionary<string, NetProgram>(StringComparer.OrdinalIgnoreCase);
            Func<int, NetProgram> of = (pid) =>
            {
                string path = pathOf(pid);
                if (string.IsNullOrEmpty(path))
                {
                    return null;
                }

                NetProgram p;
                if (!byPath.TryGetValue(path, out p))
                {
                    TrustResult r = trustOf(path);
                    byPath[path] = p = new NetProgram
                    {
                        Path = path,
                        Name = System.IO.Path.GetFileName(path),
                        Trust = (r != null ? r.Level : TrustLevel.Unknown).ToString(),
                        Publisher = r != null ? r.Publisher : null,
                        Blocked = blockedPaths != null && blockedPaths.Contains(path),
                        Allowed = allowedPaths != null && allowedPaths.Contains(path)
                    };
                }

                if (!p.Pids.Contains(pid))
                {
                    p.Pids.Add(pid);
                }

                return p;
            };

            // Adds up bytes per remote address for each program across all its process IDs; this
            // feeds Remotes.
            var remoteBytes = new Dictionary<NetProgram, Dictionary<string, long>>();
            foreach (ProgramTraffic t in traffic ?? Enumerable.Empty<ProgramTraffic>())
            {
                NetProgram p = of(t.ProcessId);
                if (p == null)
                {
                    continue;
                }

                p.Sent += t.Sent;
                p.Received += t.Received;
                Dictionary<string, long> per;
                if (!remoteBytes.TryGetValue(p, out per))
                {
                    remoteBytes[p] = per = new Dictionary<string, long>();
                }

                foreach (var kv in t.SentTo)
                {
                    long at;
                    per.TryGetValue(kv.Key, out at);
                    per[kv.Key] = at + kv.Value;
                }
            }
            

            foreach (NetConnection c in conns ?? Enumerable.Empty<NetConnection>())
            {
                // Counts only non-local connections from process IDs above 4, matching the filter
                // in TrafficCounter.Add.
                if (!c.IsOutside || c.ProcessId <= 4)
                {
                    continue;
                }

                NetProgram p = of(c.ProcessId);
                if (p == null)
                {
                    continue;
                }

                p.Connections++;
                Dictionary<string, long> per;
                if (!remoteBytes.TryGetValue(p, out per))
                {
                    remoteBytes[p] = per = new Dictionary<string, long>();
                }

                // A remote seen only as an open connection gets 0 bytes, so it can still appear in
                // Remotes, ranked below addresses with counted bytes.
                if (!per.ContainsKey(c.RemoteAddress))
                {
                    per[c.RemoteAddress] = 0;
                }
            }

            foreach (var kv in remoteBytes)
            {
                // OrderByDescending is stable, so addresses with equal byte counts keep their
                // insertion order, and traffic addresses come before connection-only ones.
                kv.Key.Remotes = kv.Value.OrderByDescending(x => x.Value)
                    .Select(x => x.Key).Take(5).ToList();
            }

            // Programs with no connections and no bytes are dropped. The rest are ordered
            // Suspicious first, then Unknown, then by bytes sent, then by connections, so a
            // Suspicious program that sent 10 bytes ranks above a trusted one that sent a
            // megabyte.
            return byPath.Values
                .Where(p => p.Connections > 0 || p.Sent > 0 || p.Received > 0)
                .OrderByDescending(p => p.Trust == "Suspicious")
                .ThenByDescending(p => p.Trust == "Unknown")
                .ThenByDescending(p => p.Sent)
                .ThenByDescending(p => p.Connections)
                .ToList();
        }
    }
}
