/*
 * Runs the network monitor inside a long-lived host. A timer calls Check, which starts, restarts
 * or stops a real-time kernel network trace feeding a TrafficCounter, depending on Wanted, and
 * then prunes counts for processes that have ended. Snapshot combines those counts with the
 * connection table, firewall rules, trust ratings and saved state. A process's first send to a
 * non-local address runs OnFirstSent on a pool thread, which may start the app in the user's
 * session to ask about it. Handle carries out user actions. _gate serializes Check and Dispose;
 * the state file is read and written without a lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Services.Blocker;
using NetProgram = Services.NetworkMonitor.NetProgram;
using ProgramTraffic = Services.NetworkMonitor.ProgramTraffic;
using Services.Etw;
using Services.Interfaces;
using Services.Rescue;
using Services.Settings;
using Services.Startup;
using Services.TrustRating;
using Services.Utils;

namespace Services.NetworkMonitor
{
    public class NetMonHost : IDisposable
    {
        public const string Feature = "networkmonitor";

        /// <summary>
        /// Set by the most recent constructor and never cleared by Dispose.
        /// </summary>
        public static NetMonHost Current { get; private set; }

        public static string StateFile
        {
            // State is always saved here. OldStateFile is only read, as a fallback when this file
            // does not exist.
            get { return DataTrust.ProtectedFile("netmon-state.json"); }
        }

        public static string OldStateFile
        {
            get { return Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "DraleRel","netmon-state.json"); }
        }

        /// <summary>
        /// Guards swapping _etw and _counter in Check and Dispose. Snapshot reads both fields
        /// without taking it.
        /// </summary>
        private readonly object _gate = new object();
        private static readonly object StateLock = new object();
        private bool _disposed;
        private readonly Func<bool> _isPro;
        private readonly Func<string> _appPath;
        private readonly ILog _log;
        private Timer _timer;
        private EtwRealtime _etw;
        private TrafficCounter _counter;

        public NetMonHost(Func<bool> isPro, Func<string> appPath, ILog log)
        {
            _isPro = isPro;
            _appPath = appPath;
            _log = log;
            Current = this;
        }

        public void Start()
        {
            // First check after 50 seconds, then every 2 minutes on pool threads. The lock in
            // Check keeps overlapping ticks from running together.
            _timer = new Timer(_ => Check(), null,
                TimeSpan.FromSeconds(50), TimeSpan.FromMinutes(2));
        }

        public bool Wanted()
        {
            // Pro, the feature flag and no safe mode are all required. When this turns false, the
            // next check tears the trace down.
            return _isPro() && FeatureFlags.IsOn(Feature) && !SafeModeFlag.IsOn();
        }

        public void Check()
        {
            lock (_gate)
            {
                if (_disposed)
                {
                    return;
                }

                try
                {
                    // Errors are logged and never thrown, so one failed check does not stop later
                    // ticks.
                    EvaluateData();
                }
                catch (Exception ex)
                {
                    _log?.Error("[Network Monitor] check failed", ex);
                }
            }
        }

        private void EvaluateData()
        {
            if (!Wanted())
            {
                if (_etw != null)
                {
                    _etw.Dispose();
                    _etw = null;
                    // The counter is dropped with the trace, so all counts reset. After a restart,
                    // a process's first non-local send can reach OnFirstSent again, though
                    // ShouldAlert's 30-day record still applies.
                    _counter = null;
                    _log?.Info("[Network Monitor] off");
                }

                return;
            }

            if (_etw == null || !_etw.Running)
            {
                if (_etw != null)
                {
                    _log?.Info("[Network Monitor] data counter stopped by itself (" + _etw.LastError +
                               "): starting it again");
                }

                _etw?.Dispose();
                TrafficCounter counter = new TrafficCounter();
                // The handler only queues OnFirstSent, so the trace callback returns at once, and
                // the lookups, file reads and process start run elsewhere.
                counter.FirstSentOutside += pid => ThreadPool.QueueUserWorkItem(_ => OnFirstSent(pid));
                EtwRealtime e = new EtwRealtime("DraleRel-NetMon");
                // Start, Enable and Listen must all succeed, in that order, before _etw and
                // _counter are replaced. On failure the new session is disposed and the method
                // returns.
                if (!e.Start() || !e.Enable(EtwProviders.KernelNetwork, 4, 48UL) ||
                    !e.Listen(counter.OnEvent))
                {
                    _log?.Info("[Network Monitor] data counter not started: " + e.LastError);
                    e.Dispose();
                    return;
                }

                _etw = e;
                _counter = counter;
                _log?.Info("[Network Monitor] on");
            }

            // The finally disposes every Process object even when reading its Id throws.
            var running = new HashSet<int>(Process.GetProcesses().Select(p => { try { return p.Id; } finally { p.Dispose(); } }));
            _counter?.Prune(running);
        }

        public NetMonSnapshot Snapshot()
        {
            NetMonState state = LoadState();
            List<Tuple<string, string>> blocked = FirewallBlock.Blocked();
            var blockedPaths = new HashSet<string>(blocked.Select(b => b.Item1), StringComparer.OrdinalIgnoreCase);

            // _counter is null when the monitor is off, and Group treats null traffic as empty, so
            // only connections are listed.
            List<NetProgram> programs = NetMonRules.Group(
                ConnectionTable.List(), _counter?.Snapshot(),
                ProcessLookup.PathOf,
                TrustRatingService.GetTrustRating,
                blockedPaths,
                state.Allowed);
            // Countries are looked up only for each program's top five remotes; addresses whose
            // lookup returns null get no entry.
            IpCountry country = IpCountry.Current;
            if (country != null)
            {
                foreach (NetProgram p in programs)
                {
                    foreach (string r in p.Remotes)
                    {
                        string code = country.Lookup(r);
                        if (code != null)
                        {
                            p.Countries[r] = code;
                        }
                    }
                }
            }

            // Means listed in programs because of traffic or connections, not that a process is
            // running. Blocked paths absent from that list become BlockedNotRunning entries.
            var running = new HashSet<string>(programs.Select(p => p.Path), StringComparer.OrdinalIgnoreCase);
            return new NetMonSnapshot
            {
                TakenUtc = DateTime.UtcNow,
                Counting = _etw != null && _etw.Running,
                Programs = programs.Take(150).ToList(),
                BlockedNotRunning = blocked.Where(b => !running.Contains(b.Item1)).Select(
                    b => new NetProgram { Path = b.Item1, Name = Path.GetFileName(b.Item1), Blocked = true, Trust = "" }).ToList()
            };
        }

        /// <summary>
        /// Runs on a pool thread. The alert time is saved before the prompt is launched, so the
        /// 30-day quiet period holds even if starting the app fails.
        /// </summary>
        private void OnFirstSent(int pid)
        {
            try
            {
                string path = ProcessLookup.PathOf(pid);
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                TrustResult trust = TrustRatingService.GetTrustRating(path);
                lock (StateLock)
                {
                    NetMonState state = LoadState();
                    // Logged separately so the log explains why no prompt appeared.
                    bool asked = BlockerAsked(path);
                    if (asked)
                    {
                        _log?.Info("[Network Monitor] not asking about " + path + ": the Spyware Blocker already asked");
                    }

                    if (!NetMonRules.ShouldAlert(path, trust != null ? trust.Level : TrustLevel.Unknown,
                            NetMonSettings.Load().Alerts, state, FirewallBlock.IsBlocked(path),
                            DateTime.UtcNow, asked))
                    {
                        return;
                    }

                    // With Protection notifications off, nothing is recorded in Alerted, so the path
                    // can be asked about later.
                    if (!NotifySettings.Load().Protection)
                    {
                        return;
                    }

                    state.Alerted[path] = DateTime.UtcNow;
                    SaveState(state);
                }
                _log?.Info("[Network Monitor] asking about " + path + " (" +
                           (trust != null ? trust.Level.ToString() : "?") + ")");
                try
                {
                    AlertReports.Record("firewall", path, trust, null);
                }
                catch (Exception)
                {
                }

                string country = null;
                try
                {
                    IpCountry cc = IpCountry.Current;
                    // The country comes from the first non-local connection that the process still
                    // has open; if none is open, no country is passed.
                    string ip = cc == null
                        ? null
                        : ConnectionTable.List().FirstOrDefault(
                            c => c.ProcessId == pid && c.IsOutside)?.RemoteAddress;
                    if (ip != null)
                    {
                        country = cc.Lookup(ip);
                    }
                }
                catch (Exception)
                {
                }

                string exe = _appPath();
                if (!string.IsNullOrEmpty(exe) && File.Exists(exe))
                {
                    // The path is wrapped in quotes, and a country is appended only when it is
                    // exactly two letters.
                    ProcessExtensions.StartProcessAsCurrentUser(
                        exe,
                        "\"" + exe + "\" --netmonalert \"" + path + "\"" +
                        (country != null && Regex.IsMatch(country, "^[A-Za-z]{2}$") ? " --country " + country : ""),
                        null, true);
                }
            }
            catch (Exception ex)
            {
                _log?.Error("[Network Monitor] alert failed", ex);
            }
        }
        /// <summary>
        /// Returns true if the blocker store lists the path as allowed, blocked, in its activity,
        /// or in a pending request, compared case-insensitively. Any exception gives false. A store
        /// can be passed in; otherwise one is created with null.
        /// </summary>
        public static bool BlockerAsked(string path, Services.Blocker.BlockerStore store = null)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            try
            {
                store = store ?? new Services.Blocker.BlockerStore(null);
                Func<string, bool> same = p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase);
                if (store.LoadAllowed().Any(same) || store.LoadBlocked().Any(same))
                {
                    return true;
                }

                if (store.LoadActivity().Any(a => same(a.Path)))
                {
                    return true;
                }

                if (Directory.Exists(store.PendingDir))
                {
                    foreach (string f in Directory.GetFiles(store.PendingDir, "*.json"))
                    {
                        // Each pending file's name without its extension is the key ReadRequest
                        // takes.
                        Services.Blocker.BlockerAlertRequest req = store.ReadRequest(Path.GetFileNameWithoutExtension(f));
                        if (req != null && same(req.Path))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        public static NetMonState LoadState()
        {
            try
            {
                foreach (string f in new[] { StateFile, OldStateFile })
                {
                    if (File.Exists(f))
                    {
                        // The first file that exists decides the result. If it is untrusted, an
                        // empty state is returned even when the other file exists.
                        return DataTrust.IsTrusted(f) ? JsonConvert.DeserializeObject<NetMonState>(File.ReadAllText(f)) ?? new NetMonState() : new NetMonState();
                    }
                }

                return new NetMonState();
            }
            catch (Exception)
            {
                return new NetMonState();
            }
        }

        private static void SaveState(NetMonState s)
        {
            // Prepares the folder and removes a planted file before writing. Because saving always
            // targets StateFile, the old file is no longer read once a save has happened.
            DataTrust.PrepareFolder(Path.GetDirectoryName(StateFile));
            DataTrust.RemoveIfPlanted(StateFile);
            File.WriteAllText(StateFile, JsonConvert.SerializeObject(s, Formatting.Indented));
        }

        /// <summary>
        /// Returns success plus text. "snapshot" skips the Pro and feature checks; every other
        /// action needs both, plus a rooted path ending in .exe.
        /// </summary>
        public Tuple<bool, string> Handle(string action, string path)
        {
            if (action == "snapshot")
            {
                return Tuple.Create(true, JsonConvert.SerializeObject(Snapshot()));
            }

            if (!_isPro() || !FeatureFlags.IsOn(Feature))
            {
                return Tuple.Create(false, "Outgoing Firewall is off");
            }

            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                return Tuple.Create(false, "not a program");
            }

            if (action == "block")
            {
                if (IsWindowsCritical(path))
                {
                    return Tuple.Create(false, "Windows needs this program");
                }

                // FirewallBlock.Block returns the rule name, or null when the rule could not be
                // added.
                string rule = FirewallBlock.Block(path);
                if (rule == null)
                {
                    return Tuple.Create(false, "could not add the firewall rule");
                }

                lock (StateLock)
                {
                    NetMonState st = LoadState();
                    // Blocking removes the path from Allowed, so a program is never both blocked and
                    // allowed in saved state.
                    st.Allowed.RemoveAll(a => string.Equals(a, path, StringComparison.OrdinalIgnoreCase));
                    SaveState(st);
                }
                try
                {
                    AlertReports.Answer("firewall", path, "block");
                }
                catch (Exception)
                {
                }

                try
                {
                    // The undo entry deletes the rule by name with netsh. A failure here is only
                    // logged, because the rule is already in place.
                    RescueCenter rescue = new RescueCenter((string)null);
                    using (RescueTransaction t = rescue.Begin("Outgoing Firewall",
                        RescueTitle.Of("Secure.NetMon.Rescue.Blocked", Path.GetFileName(path))))
                    {
                        t.UndoCommand(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                            "netsh.exe"), "advfirewall firewall delete rule name=\"" + rule + "\"",
                            "unblock " + Path.GetFileName(path));
                        t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    _log?.Error("[Network Monitor] rescue entry failed", ex);
                }
                _log?.Info("[Network Monitor] blocked " + path + " (" + rule + ")");
                return Tuple.Create(true, rule);
            }

            if (action == "unblock")
            {
                // Returns the number of rules removed; 0 still counts as success. State and undo
                // entries are left untouched.
                int removed = FirewallBlock.Unblock(path);
                _log?.Info("[Network Monitor] unblocked " + path + " (" + removed + " rules)");
                return Tuple.Create(true, removed.ToString());
            }

            if (action == "allow")
            {
                lock (StateLock)
                {
                    NetMonState st = LoadState();
                    // Adds the path at most once, ignoring case. Allowing does not remove an existing
                    // firewall block.
                    if (!st.Allowed.Contains(path, StringComparer.OrdinalIgnoreCase))
                    {
                        st.Allowed.Add(path);
                    }

                    SaveState(st);
                }
                try
                {
                    AlertReports.Answer("firewall", path, "allow");
                }
                catch (Exception)
                {
                }

                return Tuple.Create(true, "");
            }

            return Tuple.Create(false, "unknown action");
        }

        public static bool IsWindowsCritical(string path)
        {
            string name = Path.GetFileName(path ?? "").ToLowerInvariant();
            if (name.StartsWith("dralerel"))
            {
                return true;
            }

            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Only a listed name under the Windows folder counts. With Windows at C:\Windows,
            // C:\Windows\System32\svchost.exe is critical but D:\Tools\svchost.exe is not.
            return (path ?? "").StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase) &&
                   new[] { "svchost.exe", "lsass.exe", "services.exe", "wininit.exe", "csrss.exe", "smss.exe", "system", "dns.exe", "msmpeng.exe", "wuauclt.exe", "explorer.exe" }.Contains(name);
        }

        public void Dispose()
        {
            try
            {
                // The timer is disposed outside the lock; if a check is running, it holds _gate,
                // so disposing _etw waits for it to finish.
                _timer?.Dispose();
            }
            catch (Exception)
            {
            }

            lock (_gate)
            {
                try
                {
                    _etw?.Dispose();
                }
                catch (Exception)
                {
                }

                _etw = null;
                _disposed = true;
            }
        }
    }
}
