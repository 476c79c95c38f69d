/*
 * Keeps the list of folders to guard in a JSON settings file under StateFolder, merges each user's
 * folders into it and keeps explicit removals out, then applies the list in two independent ways.
 * EnableCfa drives Defender's controlled folder access through PowerShell commands and records an
 * undo command for each change in a RescueCenter transaction. StartTripwire plants decoys and
 * attaches file watchers whose events go to OnChange. When a decoy is touched or a burst of
 * changes occurs, OnChange asks FindCulprit for a process and passes it to Strike; by default
 * FindCulprit is TopWriter, which compares per-process write counters between looks. Most outside
 * effects are replaceable delegate properties, and event history merges a local JSON file with
 * Defender's own log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Services.Admin;
using Services.Antispyware;
using Services.BackgroundApps;
using Services.Blocker;
using Services.Rescue;
using Services.SecurityChecks;
using Services.TrustRating;
using Services.Utils;

namespace Services.Ransomware
{
    /// <summary>
    /// Ransomware Shield: Windows Defender's controlled folder access on the folders people keep
    /// their documents in, plus a decoy tripwire of our own.
    /// </summary>
    public class RansomwareShield
    {
        /// <summary>
        /// Registry key whose EnableControlledFolderAccess value and ProtectedFolders and
        /// AllowedApplications subkeys are read to learn Defender's current state before any change
        /// is made.
        /// </summary>
        const string CfaKey = @"SOFTWARE\Microsoft\Windows Defender\Windows Defender Exploit Guard\Controlled Folder Access";
        /// <summary>
        /// Access right TopWriter asks OpenProcess for before reading a process's I/O counters.
        /// </summary>
        const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>
        /// Native calls used by Pids and TopWriter to list process ids and read each process's
        /// cumulative I/O counters; TopWriter closes every handle it opens in a finally block.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool GetProcessIoCounters(IntPtr h, out IO_COUNTERS c);

        [DllImport("kernel32.dll")]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        [DllImport("psapi.dll")]
        static extern bool EnumProcesses([Out] int[] ids, int size, out int needed);

        // ----------------------------------------------------------- policy functions
        public static Func<List<SecurityCheckService.AntivirusProduct>> AntivirusProducts = SecurityCheckService.GetAntivirusProducts;

        // Office and creative applications that write into document folders legitimately.
        static readonly Regex Writers = new Regex(
            @"\\(winword|excel|powerpnt|outlook|onenote|msaccess|mspub|photoshop|lightroom|acrobat|illustrator|indesign|afterfx|premiere|gimp-[\d.]+|paintdotnet|affinity\w*|corel\w*|lightroom|darktable|inkscape|audacity|obs64|vlc|itunes)\.exe$",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Decoy names placed in each watched folder; IsDecoy matches only on the file name,
        /// ignoring case and folder, so a file with one of these names anywhere under a watched
        /// tree counts as a decoy.
        /// </summary>
        static readonly string[] DecoyNames =
        {
            "!0000 Tax return.docx~", "!0001 Family photos.jpg~", "!0002 Budget.xlsx~",
            "0003 Passwords.txt~", "!0004 Contract.pdf~", "0005 Invoice.docx~",
        };

        /// <summary>When set, the tripwire only reports; nothing is suspended, killed or quarantined.</summary>
        public static bool AlertOnly = true;

        /// <summary>
        /// The instance Defaults property points here unless it is replaced.
        /// </summary>
        public static List<string> DefaultFolders()
        {
            return ShieldFolders.AllUsers();
        }

        // ----------------------------------------------------------- merge

        /// <summary>
        /// Folders currently being protected: custom, plus defaults, minus removals.
        /// </summary>
        public List<string> EffectiveFolders(ShieldSettings s)
        {
            // A null settings object is treated as empty, so the result is just the defaults.
            s = s ?? new ShieldSettings();
            var removed = new HashSet<string>(
                ShieldFolders.Clean(s.Removed ?? new List<string>()), StringComparer.OrdinalIgnoreCase);
            List<string> defaults;
            // A failing Defaults source, or one that returns null, yields no defaults instead of
            // an exception, which leaves only the custom folders.
            try { defaults = Defaults() ?? new List<string>(); }
            catch (Exception) { defaults = new List<string>(); }
            return ShieldFolders.Clean((s.Folders ?? new List<string>()).Concat(defaults))
                .Where(f => !removed.Contains(f)).ToList();
        }

        /// <summary>
        /// Fold one user's folders into the settings. Removals stay removed; order is kept.
        /// </summary>
        public static bool MergeFolders(ShieldSettings s, IEnumerable<string> userFolders)
        {
            // Returns false for null settings; otherwise it returns true only when at least one
            // folder was appended, and MergeAppUserFolders uses that to decide whether to save.
            if (s == null) return false;
            s.Folders = s.Folders ?? new List<string>();
            s.Removed = s.Removed ?? new List<string>();
            var removed = new HashSet<string>(ShieldFolders.Clean(s.Removed), StringComparer.OrdinalIgnoreCase);
            // have.Add returns false for a folder that is already present, so a folder repeated
            // within userFolders is appended only once.
            var have = new HashSet<string>(ShieldFolders.Clean(s.Folders), StringComparer.OrdinalIgnoreCase);
            var added = false;
            // Example: Folders ["C:\A"], Removed ["C:\B"] and userFolders ["c:\a", "C:\B", "C:\C"]
            // append only "C:\C" and return true.
            foreach (var f in ShieldFolders.Clean(userFolders))
                if (!removed.Contains(f) && have.Add(f)) { s.Folders.Add(f); added = true; }
            return added;
        }

        /// <summary>Merge the current user's folders into the saved settings when running as that user.</summary>
        public static bool MergeAppUserFolders()
        {
            try
            {
                // Any failure while loading, merging or saving returns false instead of throwing.
                if (!ShieldFolders.RunningAsUser()) return false;
                var shield = new RansomwareShield();
                var s = shield.LoadSettings();
                // Saves only when something was added, so an unchanged settings file is not
                // rewritten.
                if (!MergeFolders(s, ShieldFolders.CurrentUser())) return false;
                shield.SaveSettings(s);
                return true;
            }
            catch (Exception) { return false; }
        }

        // ----------------------------------------------------------- folder list edits

        public static void AddFolder(ShieldSettings s, string folder)
        {
            s.Folders = s.Folders ?? new List<string>();
            s.Removed = s.Removed ?? new List<string>();
            // The folder is first taken off the removed list, so a folder removed earlier can be
            // brought back; it is appended only when no equal entry exists.
            s.Removed.RemoveAll(p => SameFolder(p, folder));
            if (!s.Folders.Any(p => SameFolder(p, folder))) s.Folders.Add(folder);
        }

        /// <summary>
        /// Inverse of AddFolder: the folder leaves Folders and is remembered in Removed, so
        /// EffectiveFolders and MergeFolders keep it out even when it is a default.
        /// </summary>
        public static void RemoveFolder(ShieldSettings s, string folder)
        {
            s.Folders = s.Folders ?? new List<string>();
            s.Removed = s.Removed ?? new List<string>();
            s.Folders.RemoveAll(p => SameFolder(p, folder));
            if (!s.Removed.Any(p => SameFolder(p, folder))) s.Removed.Add(folder);
        }

        /// <summary>
        /// Paths count as equal when they match ignoring case and trailing backslashes, for example
        /// "C:\Docs\" and "c:\docs"; null counts as empty.
        /// </summary>
        static bool SameFolder(string a, string b)
        {
            return string.Equals((a ?? "").TrimEnd('\\'), (b ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether a folder is allowed to be protected at all. Drive roots and anything under
        /// Windows, Program Files or ProgramData are refused.
        /// </summary>
        public static bool CanProtect(string folder)
        {
            // Blank input is refused; a path with invalid characters makes GetFullPath throw, and
            // that is not caught here.
            if (string.IsNullOrWhiteSpace(folder)) return false;
            // Normalizes to exactly one trailing backslash so the root check and the prefix checks
            // work on one form.
            var full = Path.GetFullPath(folder).TrimEnd('\\') + "\\";
            // A drive root normalizes to three characters, such as "C:\", so a length of three or
            // less means a root.
            if (full.Length <= 3) return false;
            foreach (var sf in new[]
                {
                    Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                    Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
                })
            {
                var dir = Environment.GetFolderPath(sf);
                // The special folder also gets a trailing backslash, so "C:\Windows" refuses
                // "C:\Windows\Temp" but not "C:\WindowsBackup"; empty special-folder paths are
                // skipped.
                if (!string.IsNullOrEmpty(dir) && full.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        // ----------------------------------------------------------- controlled folder access

        public RescueCenter Rescue { get; set; }

        public static AntivirusStatus GetAntivirus()
        {
            // A null product list counts as no products.
            var products = AntivirusProducts() ?? new List<SecurityCheckService.AntivirusProduct>();
            // An enabled non-Defender product is preferred, so Defender is chosen only when it is
            // the sole enabled product, and only then is DefenderActive true. Example: enabled
            // Defender plus an enabled "Other AV" gives ActiveName "Other AV" and DefenderActive
            // false.
            var active = products.FirstOrDefault(p => p.Enabled && !IsDefender(p.Name))
                         ?? products.FirstOrDefault(p => p.Enabled);
            return new AntivirusStatus
            {
                ActiveName = active == null ? null : active.Name,
                DefenderActive = active != null && IsDefender(active.Name),
            };
        }

        /// <summary>
        /// Any product name containing "Defender", ignoring case, counts as Defender.
        /// </summary>
        static bool IsDefender(string name) { return (name ?? "").IndexOf("Defender", StringComparison.OrdinalIgnoreCase) >= 0; }

        /// <summary>
        /// Registry access can be replaced; RealRegistry is the default.
        /// </summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();

        public int? CfaState()
        {
            object v; Microsoft.Win32.RegistryValueKind k;
            // Returns null when the value is missing; otherwise it returns the raw number, where
            // EnableCfa treats 1 as on and 2 as audit mode.
            if (!Registry.TryGet(@"HKLM", CfaKey, "EnableControlledFolderAccess", out v, out k)) return null;
            return Convert.ToInt32(v);
        }

        /// <summary>
        /// The value names under these subkeys are the folder and program paths Defender currently
        /// holds.
        /// </summary>
        public List<string> CfaProtectedFolders() { return Registry.ValueNames(@"HKLM", CfaKey + @"\ProtectedFolders").ToList(); }
        public List<string> CfaAllowedPrograms() { return Registry.ValueNames(@"HKLM", CfaKey + @"\AllowedApplications").ToList(); }

        /// <summary>
        /// Builds a PowerShell single-quoted literal, doubling each straight or typographic single
        /// quote; for example, O'Brien becomes 'O''Brien'.
        /// </summary>
        static string Q(string s)
        {
            return "'" + Regex.Replace(s ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        /// <summary>
        /// Controlled folder access: switched on, the given folders protected and programs allowed,
        /// each change recorded so it can be undone.
        /// </summary>
        public bool EnableCfa(AntivirusStatus av, IEnumerable<string> folders, IEnumerable<string> allowPrograms)
        {
            // Nothing is changed unless Defender is the active antivirus, and the caller then gets
            // false.
            if (!av.DefenderActive) return false;
            // Without a RescueCenter the changes are still made, but nothing records how to undo
            // them.
            var tx = Rescue?.Begin("Ransomware Shield", RescueTitle.Of("Engine.Rescue.RansomwareFolderProtectionOn"));
            try
            {
                // A missing state counts as 0, meaning off.
                var previous = CfaState() ?? 0;
                if (previous != 1)
                {
                    RunPowerShell("Set-MpPreference -EnableControlledFolderAccess Enabled");
                    // The undo command restores the prior mode: audit mode when the state was 2,
                    // otherwise disabled.
                    tx?.UndoCommand("powershell.exe", "-NoProfile -NonInteractive -Command \"Set-MpPreference -EnableControlledFolderAccess " + (previous == 2 ? "AuditMode" : "Disabled") + "\"", "Folder protection was " + (previous == 2 ? "in audit mode" : "off"));
                }
                var existing = new HashSet<string>(CfaProtectedFolders(), StringComparer.OrdinalIgnoreCase);
                // Only folders that pass CanProtect and are not already listed are added, so the
                // undo entries cover just what this call added, and undoing never removes a folder
                // that was protected beforehand.
                foreach (var f in folders.Where(CanProtect).Where(f => !existing.Contains(f)))
                {
                    RunPowerShell("Add-MpPreference -ControlledFolderAccessProtectedFolders " + Q(f));
                    tx?.UndoCommand("powershell.exe", "-NoProfile -NonInteractive -Command \"Remove-MpPreference -ControlledFolderAccessProtectedFolders " + Q(f) + "\"", "Protected " + f);
                }
                var allowed = new HashSet<string>(CfaAllowedPrograms(), StringComparer.OrdinalIgnoreCase);
                // The same rule applies to allowed programs: existing entries get no undo entry.
                foreach (var p in allowPrograms.Where(p => !allowed.Contains(p)))
                {
                    RunPowerShell("Add-MpPreference -ControlledFolderAccessAllowedApplications " + Q(p));
                    tx?.UndoCommand("powershell.exe", "-NoProfile -NonInteractive -Command \"Remove-MpPreference -ControlledFolderAccessAllowedApplications " + Q(p) + "\"", "Allowed " + Path.GetFileName(p));
                }
                return true;
            }
            finally
            {
                // The transaction is committed even when a command throws, so changes already made
                // keep their undo entries.
                tx?.Commit();
            }
        }

        public void AllowProgram(string exe)
        {
            // Unlike EnableCfa, this adds the program without checking whether it is already
            // allowed and without an antivirus check.
            var tx = Rescue?.Begin("Ransomware Shield", RescueTitle.Of("Engine.Rescue.RansomwareAllowed", Path.GetFileName(exe)));
            try
            {
                RunPowerShell("Add-MpPreference -ControlledFolderAccessAllowedApplications " + Q(exe));
                if (tx == null) return;
                tx.UndoCommand("powershell.exe", "-NoProfile -NonInteractive -Command \"Remove-MpPreference -ControlledFolderAccessAllowedApplications " + Q(exe) + "\"", "Allowed " + Path.GetFileName(exe));
            }
            finally
            {
                tx?.Commit();
            }
        }

        /// <summary>
        /// Trusted tools that write into a protected folder legitimately, and would otherwise get
        /// blocked.
        /// </summary>
        public static List<string> PreAllowCandidates(IEnumerable<string> installedExes, Func<string, TrustResult> trust)
        {
            // Keeps paths whose file name is one of the listed writer programs, matched at the end
            // of the path ignoring case, and whose trust rating is Safe or System; paths differing
            // only in case appear once. Example: "C:\Apps\WINWORD.EXE" rated Safe is kept. Null
            // entries never match.
            return installedExes.Where(e => Writers.IsMatch(e ?? ""))
                .Where(e => { var t = trust(e); return t.Level == TrustLevel.Safe || t.Level == TrustLevel.System; })
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// What Defender itself recorded: event 1123 blocked, 1124 would have blocked (audit mode).
        /// </summary>
        public static List<ShieldEvent> ReadCfaEvents(int days = 30)
        {
            var events = new List<ShieldEvent>();
            try
            {
                // XPath filter on Defender's operational log for the two event ids within the last
                // days; timediff is measured in milliseconds, so 30 days is 2,592,000,000.
                var query = new EventLogQuery("Microsoft-Windows-Windows Defender/Operational", PathType.LogName,
                    "*[System[(EventID=1123 or EventID=1124) and TimeCreated[timediff(@SystemTime) <= "
                    + ((long)TimeSpan.FromDays(days).TotalMilliseconds).ToString() + "]]]");
                // Newest records come first, so the cap below keeps the most recent ones.
                query.ReverseDirection = true;
                using (var reader = new EventLogReader(query))
                {
                    EventRecord record;
                    var count = 0;
                    // At most 200 records are processed.
                    while (count++ < 200 && (record = reader.ReadEvent()) != null)
                    {
                        using (record)
                        {
                            string message = null;
                            // A record whose description cannot be formatted is parsed with an
                            // empty message, which ParseCfaEvent rejects.
                            try { message = record.FormatDescription(); }
                            catch (Exception) { }
                            // Records without a timestamp are dated now.
                            var e = ParseCfaEvent(record.Id, message ?? "", record.TimeCreated ?? DateTime.Now);
                            if (e != null) events.Add(e);
                        }
                    }
                }
            }
            catch (Exception) { }
            // Any failure reading the log returns whatever was collected so far, possibly nothing.
            return events;
        }

        public static ShieldEvent ParseCfaEvent(int id, string message, DateTime @when)
        {
            // Each field is the rest of its line after the label, since the dot does not match
            // newlines; \b requires "Path:" to start a word.
            var program = Regex.Match(message, @"Process Name:\s*(.+)").Groups[1].Value.Trim();
            var target = Regex.Match(message, @"\bPath:\s*(.+)").Groups[1].Value.Trim();
            // Events with no process name yield null, and ReadCfaEvents skips them.
            if (program.Length == 0) return null;
            // Id 1123 reads as blocked and any other id as would have been blocked; Program is the
            // bare file name, Path the full process path, and the time is converted to UTC.
            return new ShieldEvent
            {
                WhenUtc = @when.ToUniversalTime(),
                Program = Path.GetFileName(program),
                Path = program,
                Target = target,
                Source = "Windows folder protection",
                Result = id == 1123 ? "Blocked" : "Would have been blocked",
            };
        }

        // ----------------------------------------------------------- decoys

        public List<string> PlaceDecoys(string folder)
        {
            var placed = new List<string>();
            // Folders that CanProtect refuses or that do not exist get no decoys and an empty
            // result.
            if (!CanProtect(folder) || !Directory.Exists(folder)) return placed;
            // The decoy sizes and content follow from the folder's hash code as the random seed.
            var rnd = new Random(folder.GetHashCode());
            foreach (var name in DecoyNames)
            {
                var file = Path.Combine(folder, name);
                try
                {
                    // An existing decoy is left untouched but still reported as placed, so calling
                    // this again only refills missing ones.
                    if (!File.Exists(file))
                    {
                        // Each decoy holds 2048 to 6143 bytes of random data.
                        var bytes = new byte[2048 + rnd.Next(4096)];
                        rnd.NextBytes(bytes);
                        File.WriteAllBytes(file, bytes);
                        File.SetAttributes(file, FileAttributes.Hidden | FileAttributes.System);
                    }
                    // A file that cannot be written is skipped and left out of the result.
                    placed.Add(file);
                }
                catch (Exception) { }
            }
            return placed;
        }

        public static bool IsDecoy(string path)
        {
            // Null paths are treated as empty and never match.
            return DecoyNames.Contains(Path.GetFileName(path ?? ""), StringComparer.OrdinalIgnoreCase);
        }

        public void RemoveDecoys(IEnumerable<string> folders)
        {
            foreach (var folder in folders)
            {
                foreach (var name in DecoyNames)
                {
                    var file = Path.Combine(folder, name);
                    try
                    {
                        if (File.Exists(file))
                        {
                            // Attributes are reset to normal before deleting; a failure on one
                            // file is ignored so the rest are still tried.
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }

        // ----------------------------------------------------------- tripwire

        public Func<int?> FindCulprit { get; set; }
        /// <summary>
        /// Default folder source used by EffectiveFolders.
        /// </summary>
        public Func<List<string>> Defaults { get; set; } = DefaultFolders;
        /// <summary>
        /// Runs one PowerShell command hidden and returns its exit code; inner double quotes are
        /// escaped with backslashes because the command is wrapped in double quotes on the command
        /// line.
        /// </summary>
        public Func<string, int> RunPowerShell { get; set; } = cmd =>
            RunHidden("powershell.exe", "-NoProfile -NonInteractive -Command \"" + cmd.Replace("\"", "\\\"") + "\"");
        /// <summary>
        /// Holds settings.json and events.json under the machine-wide application data folder.
        /// </summary>
        public string StateFolder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "RansomwareShield");
        /// <summary>
        /// A burst is BurstCount or more file changes within BurstWindow, by default 25 changes
        /// within 5 seconds.
        /// </summary>
        public TimeSpan BurstWindow { get; set; } = TimeSpan.FromSeconds(5);
        public int BurstCount { get; set; } = 25;
        /// <summary>
        /// Clock used by OnChange and for event times; it can be replaced.
        /// </summary>
        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
        /// <summary>
        /// Process actions taken by Strike; with AlertOnly set, Suspend, Kill, Quarantine and
        /// SubmitFile are never called.
        /// </summary>
        public Func<int, bool> Suspend { get; set; } = ProcessControl.Suspend;
        public Func<int, bool> Kill { get; set; } = ProcessControl.Kill;
        public Func<string, string, string> Quarantine { get; set; } = (path, name) =>
            QuarantineService.Default.Add(path, name, "ransomware");
        public Action<string> SubmitFile { get; set; } = p => { };
        public Action<ShieldEvent> Alert { get; set; } = e => { };
        public Func<int, string> ProcessPath { get; set; } = ProcessMonitorService.GetProcessPath;

        /// <summary>
        /// Timestamps of recent changes within the burst window, guarded by _gate together with
        /// _lastStrike, since watcher events arrive on pool threads.
        /// </summary>
        readonly List<DateTime> _changes = new List<DateTime>();
        readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();
        readonly object _gate = new object();
        /// <summary>
        /// Time of the last successful strike, used for a one-second cooldown.
        /// </summary>
        DateTime _lastStrike = DateTime.MinValue;

        /// <summary>
        /// Tripwire events from this run, newest first; inserts happen under _gate.
        /// </summary>
        public List<ShieldEvent> Events { get; } = new List<ShieldEvent>();

        /// <summary>
        /// When true, StartTripwire records a baseline of I/O counters and requests trust ratings
        /// up front.
        /// </summary>
        public bool Prime { get; set; } = true;

        /// <summary>
        /// Last write-operation count seen per process id, so TopWriter can rank processes by
        /// writes since the previous look.
        /// </summary>
        readonly Dictionary<int, ulong> _io = new Dictionary<int, ulong>();

        public RansomwareShield()
        {
            // The default culprit search is TopWriter, set here because it is an instance method.
            FindCulprit = () => TopWriter();
        }

        public void StartTripwire(IEnumerable<string> folders)
        {
            // Previous watchers are disposed first, so calling this again replaces the watched
            // set.
            StopTripwire();
            foreach (var folder in folders.Where(CanProtect).Where(Directory.Exists))
            {
                PlaceDecoys(folder);
                // Watches the whole tree; the 64 KB internal buffer holds more pending
                // notifications than the default.
                var w = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    InternalBufferSize = 65536,
                };
                // Changes, deletions and renames feed OnChange, and creations have no handler; a
                // rename passes both names, so renaming a decoy away still counts.
                w.Changed += (s, e) => OnChange(e.FullPath, null);
                w.Deleted += (s, e) => OnChange(e.FullPath, null);
                w.Renamed += (s, e) => OnChange(e.FullPath, e.OldFullPath);
                w.EnableRaisingEvents = true;
                _watchers.Add(w);
                if (Prime) PrimeIo();
            }
        }

        public void StopTripwire()
        {
            foreach (var w in _watchers)
            {
                // Dispose errors are ignored so every watcher is still released.
                try { w.Dispose(); }
                catch (Exception) { }
            }
            _watchers.Clear();
        }

        public ShieldEvent OnChange(string path, string oldPath)
        {
            // A rename counts as a decoy touch when either the old or the new name is a decoy.
            var decoy = IsDecoy(path) || IsDecoy(oldPath);
            lock (_gate)
            {
                var now = Now();
                _changes.Add(now);
                // Keeps only changes within BurstWindow of now; with the defaults, the 25th change
                // within 5 seconds makes a burst.
                _changes.RemoveAll(t => now - t > BurstWindow);
                var burst = _changes.Count >= BurstCount;
                // Ordinary changes below the burst threshold stop here.
                if (!decoy && !burst) return null;
                // Within one second of the last strike, further triggers are ignored, decoy
                // touches included.
                if (now - _lastStrike < TimeSpan.FromSeconds(1)) return null;
            }
            // Strike runs outside the lock so other watcher events are not held up while processes
            // are enumerated; for a decoy, the new path is preferred over the old one.
            var e = Strike(decoy ? path ?? oldPath : null);
            // Only a strike that produced an event clears the window and starts the cooldown;
            // otherwise the next change can try again.
            if (e != null)
            {
                lock (_gate)
                {
                    _lastStrike = Now();
                    _changes.Clear();
                }
            }
            return e;
        }

        ShieldEvent Strike(string decoyTouched)
        {
            // No culprit means no event and no cooldown.
            var pid = FindCulprit();
            if (!pid.HasValue) return null;
            // The process is suspended while its path and trust are looked up, then either resumed
            // or killed.
            if (!AlertOnly) Suspend(pid.Value);
            var exe = ProcessPath(pid.Value);
            var trust = string.IsNullOrEmpty(exe) ? null : TrustRatingService.GetTrustRating(exe);
            // A process with no known path, or one that is trusted or protected, is resumed and
            // produces no event.
            if (exe == null || IsUntouchable(exe, trust))
            {
                if (!AlertOnly) ProcessControl.Resume(pid.Value);
                return null;
            }
            if (!AlertOnly)
            {
                Kill(pid.Value);
                // Quarantine and submission failures are swallowed so the event is still recorded
                // and the alert still sent.
                try { Quarantine(exe, "Ransomware behavior"); }
                catch (Exception) { }
                try { SubmitFile(exe); }
                catch (Exception) { }
            }
            // In alert-only mode the event reads "Would have been blocked"; Target is null for
            // strikes triggered by a burst.
            var e = new ShieldEvent
            {
                WhenUtc = Now(),
                Program = Path.GetFileName(exe),
                Path = exe,
                Target = decoyTouched,
                Source = "DraleRel tripwire",
                Result = AlertOnly ? "Would have been blocked" : "Stopped",
            };
            lock (_gate) Events.Insert(0, e);
            try { Alert(e); }
            catch (Exception) { }
            // The cooldown starts before the decoys are rewritten, so the watcher events caused by
            // recreating them do not trigger another strike.
            lock (_gate) _lastStrike = Now();
            // Deleted or renamed decoys are recreated in every watched folder, since PlaceDecoys
            // writes only missing ones.
            foreach (var w in _watchers) PlaceDecoys(w.Path);
            return e;
        }

        public static bool IsUntouchable(string exe, TrustResult trust)
        {
            // A Safe or System trust rating always makes a process untouchable; otherwise
            // BackgroundAppsService.IsProtected decides from the name, path and publisher.
            if (trust != null && (trust.Level == TrustLevel.Safe || trust.Level == TrustLevel.System)) return true;
            return BackgroundAppsService.IsProtected(Path.GetFileNameWithoutExtension(exe), exe, trust?.Publisher, null);
        }

        static int[] Pids()
        {
            // Fixed buffer of 4096 ids; EnumProcesses works in bytes at four per id, so needed / 4
            // is the number of ids filled. Example: needed 1200 means 300 processes.
            var ids = new int[4096];
            int needed;
            if (!EnumProcesses(ids, ids.Length * 4, out needed)) return new int[0];
            return ids.Take(needed / 4).ToArray();
        }

        /// <summary>The process with the most write operations since the last look that is not trusted.</summary>
        int? TopWriter()
        {
            var self = Process.GetCurrentProcess().Id;
            var writes = new List<Tuple<int, ulong>>();
            foreach (var pid in Pids())
            {
                // Ids up to 4 cover the idle and System processes; the shield's own process is
                // skipped too.
                if (pid <= 4 || pid == self) continue;
                var h = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
                if (h == IntPtr.Zero) continue;
                try
                {
                    IO_COUNTERS c;
                    // The continue still runs the finally block, so the handle is closed.
                    if (!GetProcessIoCounters(h, out c)) continue;
                    ulong before;
                    // A pid not seen before reads as 0, so its first delta is its whole lifetime
                    // write count; PrimeIo records a baseline to avoid that.
                    lock (_io)
                    {
                        _io.TryGetValue(pid, out before);
                        _io[pid] = c.WriteOps;
                    }
                    // Example: before 100 and now 160 give a delta of 60; Math.Min keeps the delta
                    // at 0 when the counter is lower than the stored value, as when an id is
                    // reused.
                    var delta = c.WriteOps - Math.Min(before, c.WriteOps);
                    if (delta > 0) writes.Add(Tuple.Create(pid, delta));
                }
                finally
                {
                    CloseHandle(h);
                }
            }
            // Of the eight largest deltas, the first process whose path is known and that is not
            // untouchable is the culprit; if all eight are excluded, none is returned.
            foreach (var w in writes.OrderByDescending(x => x.Item2).Take(8))
            {
                var exe = ProcessMonitorService.GetProcessPath(w.Item1);
                if (!string.IsNullOrEmpty(exe) && !IsUntouchable(exe, TrustRatingService.GetTrustRating(exe)))
                    return w.Item1;
            }
            return null;
        }

        void PrimeIo()
        {
            // This first call records the current counters as the baseline, and its result is
            // discarded.
            TopWriter();
            // Trust ratings for running processes' executables are requested on a pool thread with
            // the results discarded; per-process errors are ignored.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                foreach (var p in Process.GetProcesses())
                {
                    using (p)
                    {
                        try
                        {
                            var exe = ProcessMonitorService.GetProcessPath(p.Id);
                            if (!string.IsNullOrEmpty(exe)) TrustRatingService.GetTrustRating(exe);
                        }
                        catch (Exception) { }
                    }
                }
            });
        }

        // ----------------------------------------------------------- settings and events

        string SettingsFile { get { return Path.Combine(StateFolder, "settings.json"); } }

        public ShieldSettings LoadSettings()
        {
            try
            {
                // Settings are read only when the file exists and DataTrust.IsTrusted accepts it;
                // a missing, rejected, unreadable or null-parsing file gives default settings.
                if (File.Exists(SettingsFile) && DataTrust.IsTrusted(SettingsFile))
                    return JsonConvert.DeserializeObject<ShieldSettings>(File.ReadAllText(SettingsFile)) ?? new ShieldSettings();
            }
            catch (Exception) { }
            return new ShieldSettings();
        }

        public void SaveSettings(ShieldSettings s)
        {
            DataFiles.WriteAllText(SettingsFile, JsonConvert.SerializeObject(s, Formatting.Indented));
        }

        string EventsFile { get { return Path.Combine(StateFolder, "events.json"); } }

        public List<ShieldEvent> LoadEvents()
        {
            List<ShieldEvent> events;
            try
            {
                // A missing or unparsable events file gives an empty list; Defender's events from
                // the last 30 days are added without being stored, and the combined list is sorted
                // newest first.
                events = !File.Exists(EventsFile)
                    ? new List<ShieldEvent>()
                    : JsonConvert.DeserializeObject<List<ShieldEvent>>(File.ReadAllText(EventsFile)) ?? new List<ShieldEvent>();
            }
            catch (Exception) { events = new List<ShieldEvent>(); }
            try { events.AddRange(ReadCfaEvents(30)); }
            catch (Exception) { }
            return events.OrderByDescending(e => e.WhenUtc).ToList();
        }

        public void AddEvent(ShieldEvent e)
        {
            List<ShieldEvent> events;
            try
            {
                events = !File.Exists(EventsFile)
                    ? new List<ShieldEvent>()
                    : JsonConvert.DeserializeObject<List<ShieldEvent>>(File.ReadAllText(EventsFile)) ?? new List<ShieldEvent>();
            }
            catch (Exception) { events = new List<ShieldEvent>(); }
            // The new event goes first and the file keeps at most 200 entries; a file that cannot
            // be parsed is replaced by one holding only the new event.
            events.Insert(0, e);
            if (events.Count > 200) events.RemoveRange(200, events.Count - 200);
            // Creates the state folder if needed; write errors are not caught here.
            Directory.CreateDirectory(StateFolder);
            File.WriteAllText(EventsFile, JsonConvert.SerializeObject(events));
        }

        static int RunHidden(string exe, string args)
        {
            // UseShellExecute must be false for CreateNoWindow to take effect.
            var psi = new ProcessStartInfo(exe, args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            using (var p = Process.Start(psi))
            {
                // Waits up to 60 seconds; a process still running then yields -1 and is left
                // running.
                p.WaitForExit(60000);
                return p.HasExited ? p.ExitCode : -1;
            }
        }

        /// <summary>
        /// Mirrors the native IO_COUNTERS layout, six 64-bit counters in this order, so
        /// GetProcessIoCounters can fill it; only WriteOps is read.
        /// </summary>
        struct IO_COUNTERS
        {
            public ulong ReadOps;
            public ulong WriteOps;
            public ulong OtherOps;
            public ulong ReadBytes;
            public ulong WriteBytes;
            public ulong OtherBytes;
        }
    }
}
