/*
 * Reads the current Windows optimisation settings once and turns them into advisory rows.
 * ReadState gathers registry values, the page file layout, installed RAM, service start modes, the
 * system drive's media type and the netsh TCP auto-tuning level into an OptimizationState. Any
 * probe that throws is swallowed, so its field stays null, zero or false. Evaluate then maps that
 * state to SecurityCheckItem rows without touching the machine again, and RunAll chains the two.
 * The row Ids are the keys SecurityFixService.Fix switches on, so an Id here must match a case
 * there.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Services.Localization;

namespace Services.SecurityChecks
{
    /// <summary>
    /// Advisory checks for common Windows optimisation settings. Every row shows current vs
    /// recommended and the user decides. The recommendations for prefetch (SysMain) and search
    /// indexing depend on whether the system drive is an SSD.
    /// </summary>
    public static class OptimizationCheckService
    {
        /// <summary>
        /// Category names stamped on every row, splitting system rows from internet rows.
        /// </summary>
        public const string SystemCategory   = "System Optimizations";
        public const string InternetCategory = "Internet Optimizations";

        /// <summary>Reads every current setting we check. Separate step so a state can be fed
        /// straight into <see cref="Evaluate"/>.</summary>
        public static OptimizationState ReadState()
        {
            OptimizationState s = new OptimizationState
            {
                VisualFXSetting = ReadInt(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting"),
                AllowTelemetryPolicy = ReadInt(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry"),
                DeliveryOptimizationMode = ReadInt(Registry.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode")
            };
            // Each probe below has its own try, so one failing source leaves its fields at their
            // defaults while the others still fill in.
            try
            {
                using (RegistryKey mm = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management"))
                {
                    string[] pf = mm?.GetValue("PagingFiles") as string[];
                    // An "?:" / all-zero PagingFiles entry means "system managed"; otherwise the
                    // fields are: "path size maximum" in MB.
                    if (pf != null && pf.Length > 0)
                    {
                        // Only the first PagingFiles entry is read. For example "C:\pagefile.sys
                        // 1024 4096" splits into three parts and gives a maximum of 4096 MB.
                        string[] parts = pf[0].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        // "C:\pagefile.sys 0 0", a bare path with fewer than three parts, or any
                        // "?:" entry all count as system managed. A custom size is recorded only
                        // when the third field parses.
                        bool systemManaged = pf[0].StartsWith("?:") || parts.Length < 3 || (parts[1] == "0" && parts[2] == "0");
                        s.PageFileSystemManaged = systemManaged;
                        if (!systemManaged && parts.Length >= 3 && long.TryParse(parts[2], out long maxMb)) s.PageFileMaxMB = maxMb;
                    }
                }
            }
            catch { }
            try
            {
                // A null query result is replaced by an empty list, so the loop simply does
                // nothing. If several rows come back, the last one wins.
                foreach (Dictionary<string, object> row in Utils.Wmi.Query(@"root\cimv2",
                    "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem") ?? new List<Dictionary<string, object>>())
                {
                    // Bytes to whole MB: 17179869184 bytes / 1048576 = 16384 MB.
                    s.InstalledRamMB = (long)(Convert.ToUInt64(Utils.Wmi.Val(row, "TotalPhysicalMemory")) / (1024UL * 1024));
                }
            }
            catch { }
            try
            {
                // Names are pasted into the WQL text inside single quotes, so empty names and
                // names containing a quote are dropped before the OR filter is built.
                List<string> names = ServicesOfInterest.Where(n => !string.IsNullOrEmpty(n) && n.IndexOf('\'') < 0).ToList();
                if (names.Count > 0)
                {
                    foreach (Dictionary<string, object> row in Utils.Wmi.Query(@"root\cimv2",
                        "SELECT Name, StartMode FROM Win32_Service WHERE " + string.Join(" OR ", names.Select(n => "Name='" + n + "'"))) ?? new List<Dictionary<string, object>>())
                    {
                        // Maps the returned name back to the list's own spelling, so dictionary
                        // keys match the literals Evaluate looks up. Rows that match no name are
                        // ignored.
                        string name = names.FirstOrDefault(x => string.Equals(x, Utils.Wmi.Str(row, "Name"), StringComparison.OrdinalIgnoreCase));
                        if (name != null) s.ServiceStartModes[name] = Utils.Wmi.Val(row, "StartMode") as string;
                    }
                }
            }
            catch { }
            s.SystemDriveIsSsd = SystemDriveIsSsd();
            s.TcpAutotuningLevel = ReadTcpAutotuning();
            return s;
        }

        /// <summary>
        /// Returns null when the key or value is missing, or when the value can't be converted to
        /// Int32. Evaluate treats null as "Windows default".
        /// </summary>
        private static int? ReadInt(RegistryKey hive, string path, string name)
        {
            try { using (RegistryKey k = hive.OpenSubKey(path)) { object v = k?.GetValue(name); return v == null ? (int?)null : Convert.ToInt32(v); } } catch { return null; }
        }

        /// <summary>
        /// The service names queried by ReadState. Evaluate looks up these same literals, so the
        /// two lists must stay in step.
        /// </summary>
        private static readonly string[] ServicesOfInterest = { "DiagTrack", "dmwappushservice", "SysMain", "WSearch" };

        /// <summary>
        /// Defaults to false on any failure or when no matching partition or disk is found. SysMain
        /// and Windows Search are then never recommended Manual.
        /// </summary>
        private static bool SystemDriveIsSsd()
        {
            try
            {
                // The drive letter alone, e.g. "C" taken from "C:\" for the WQL DriveLetter
                // filter.
                string drive = Path.GetPathRoot(Environment.SystemDirectory).Substring(0, 1);
                foreach (Dictionary<string, object> part in Utils.Wmi.Query(@"\\.\root\Microsoft\Windows\Storage",
                    "SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='" + drive + "'") ?? new List<Dictionary<string, object>>())
                {
                    // Only the first partition and the first disk returned decide the answer,
                    // because the inner loop returns on its first row.
                    uint num = Convert.ToUInt32(Utils.Wmi.Val(part, "DiskNumber"));
                    foreach (Dictionary<string, object> disk in Utils.Wmi.Query(@"\\.\root\Microsoft\Windows\Storage",
                        "SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId='" + num + "'") ?? new List<Dictionary<string, object>>())
                        return Convert.ToUInt16(Utils.Wmi.Val(disk, "MediaType")) == 4; // 4 = SSD (3 = HDD, 5 = SCM)
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the lower-cased auto-tuning level taken from netsh's global TCP output, or null
        /// if netsh can't be run, times out or prints no matching line.
        /// </summary>
        private static string ReadTcpAutotuning()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
                    "interface tcp show global") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    // Stdout is read asynchronously before waiting, so the child can't block on a
                    // full pipe while this thread waits for it to exit.
                    var output = p.StandardOutput.ReadToEndAsync();
                    // A positive delay from Utils.TestStall is slept here, before the timeouts
                    // start.
                    TimeSpan stall = Utils.TestStall.For("netsh");
                    if (stall > TimeSpan.Zero) System.Threading.Thread.Sleep(stall);
                    // Allows 5 s for exit and then 2 s for the output read. If either runs out,
                    // the process is killed and null is returned.
                    if (!p.WaitForExit(5000) || !output.Wait(2000))
                    {
                        try { p.Kill(); } catch { }
                        return null;
                    }
                    // The text after the last colon on the first line mentioning Auto-Tuning is
                    // the level, e.g. a line "Receive Window Auto-Tuning Level : Normal" gives
                    // "normal".
                    foreach (string line in output.Result.Split('\n'))
                        if (line.IndexOf("Auto-Tuning", StringComparison.OrdinalIgnoreCase) >= 0 && line.Contains(":"))
                            return line.Substring(line.LastIndexOf(':') + 1).Trim().ToLowerInvariant();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Plain snapshot passed from ReadState to Evaluate. Null ints mean the registry value was
        /// absent or unreadable, and zero sizes mean unknown.
        /// </summary>
        public class OptimizationState
        {
            public int? VisualFXSetting;
            /// <summary>
            /// Null when PagingFiles couldn't be read. Only an explicit false lets Evaluate judge
            /// the custom size.
            /// </summary>
            public bool? PageFileSystemManaged;
            public long PageFileMaxMB;
            public long InstalledRamMB;
            public bool SystemDriveIsSsd;
            /// <summary>
            /// Case-insensitive, and holds only services WMI returned. A missing key is shown as
            /// "not installed".
            /// </summary>
            public Dictionary<string, string> ServiceStartModes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public int? AllowTelemetryPolicy;
            public string TcpAutotuningLevel;
            public int? DeliveryOptimizationMode;
        }

        #region Evaluation

        /// <summary>
        /// Builds one row, localising only the display name. Id stays the fixed English key used
        /// for fixing.
        /// </summary>
        private static SecurityCheckItem Item(string cat, string id, string nameKey, string current, string recommended, SecuritySeverity sev)
        {
            return new SecurityCheckItem { Category = cat, Id = id, Name = Loc.T(nameKey), CurrentStatus = current, RecommendedStatus = recommended, Severity = sev };
        }

        /// <summary>
        /// Always yields the same ten rows in a fixed order, whatever the state. Only the texts and
        /// severities change. Info rows are the ones SecurityFixService lists as fixable.
        /// </summary>
        public static List<SecurityCheckItem> Evaluate(OptimizationState s)
        {
            var items = new List<SecurityCheckItem>();
            string notChecked = Loc.T("Engine.Security.Status.CouldNotCheck");
            string windowsDefault = Loc.T("Engine.Optimize.WindowsDefault");

            // Visual effects: best appearance (1), best performance (2), custom (3), anything else lets Windows choose.
            items.Add(s.VisualFXSetting == 1 ? Item(SystemCategory, "Visual effects", "Engine.Optimize.VisualFx.Name", Loc.T("Engine.Optimize.VisualFx.BestAppearance"), Loc.T("Engine.Optimize.VisualFx.Recommended"), SecuritySeverity.Info)
                : Item(SystemCategory, "Visual effects", "Engine.Optimize.VisualFx.Name", s.VisualFXSetting == 2 ? Loc.T("Engine.Optimize.VisualFx.BestPerformance") : s.VisualFXSetting == 3 ? Loc.T("Engine.Optimize.VisualFx.Custom") : Loc.T("Engine.Optimize.VisualFx.LetWindows"), Loc.T("Engine.Optimize.VisualFx.Recommended"), SecuritySeverity.Ok));

            // Page file: only a custom size that is too small (below 1 GB, or below RAM capped at 16 GB) is flagged.
            if (s.PageFileSystemManaged == false && s.PageFileMaxMB > 0 && s.InstalledRamMB > 0 && (s.PageFileMaxMB < Math.Min(s.InstalledRamMB, 16 * 1024L) || s.PageFileMaxMB < 1024))
                items.Add(Item(SystemCategory, "Virtual memory", "Engine.Optimize.PageFile.Name", Loc.F("Engine.Optimize.PageFile.TooSmall", s.PageFileMaxMB, s.InstalledRamMB / 1024.0), Loc.T("Engine.Optimize.PageFile.SystemManaged"), SecuritySeverity.Warning));
            else items.Add(Item(SystemCategory, "Virtual memory", "Engine.Optimize.PageFile.Name", s.PageFileSystemManaged == false ? Loc.T("Engine.Optimize.PageFile.Custom") : Loc.T("Engine.Optimize.PageFile.SystemManaged"), Loc.T("Engine.Optimize.PageFile.SystemManaged"), SecuritySeverity.Ok));

            // Services: the telemetry ones are always recommended Manual; SysMain and Windows Search only when the system drive is an SSD.
            Action<string, string, string, bool> svc = (name, id, nameKey, recommendManual) =>
            {
                // A missing entry leaves mode null. That is not "Auto", so the row stays Ok and
                // shows "not installed".
                s.ServiceStartModes.TryGetValue(name, out string mode);
                bool automatic = string.Equals(mode, "Auto", StringComparison.OrdinalIgnoreCase);
                // Only an Automatic service that should be Manual becomes an Info row. Every other
                // combination is Ok.
                items.Add(automatic && recommendManual
                    ? Item(SystemCategory, id, nameKey, Loc.T("Engine.Optimize.Service.Automatic"), Loc.T("Engine.Optimize.Service.Manual"), SecuritySeverity.Info)
                    : Item(SystemCategory, id, nameKey, mode ?? Loc.T("Engine.Optimize.Service.NotInstalled"), recommendManual ? Loc.T("Engine.Optimize.Service.Manual") : Loc.T("Engine.Optimize.Service.LeaveAsIs"), SecuritySeverity.Ok));
            };
            svc("DiagTrack", "Telemetry service (DiagTrack)", "Engine.Optimize.Service.DiagTrack", true);
            svc("dmwappushservice", "WAP push service (dmwappushservice)", "Engine.Optimize.Service.WapPush", true);
            // For SysMain and WSearch the SSD flag decides whether Manual is recommended. On a
            // non-SSD system drive both rows say leave as is.
            svc("SysMain", "SysMain (Superfetch)", "Engine.Optimize.Service.SysMain", s.SystemDriveIsSsd);
            svc("WSearch", "Windows Search indexing", "Engine.Optimize.Service.Search", s.SystemDriveIsSsd);

            // Telemetry policy: 0 (Security) is the minimal level.
            items.Add(s.AllowTelemetryPolicy == 0 ? Item(SystemCategory, "Windows telemetry", "Engine.Optimize.Telemetry.Name", Loc.T("Engine.Optimize.Telemetry.Minimal"), Loc.T("Engine.Optimize.Telemetry.Recommended"), SecuritySeverity.Ok)
                : Item(SystemCategory, "Windows telemetry", "Engine.Optimize.Telemetry.Name", s.AllowTelemetryPolicy == null ? windowsDefault : Loc.F("Engine.Optimize.Telemetry.Level", s.AllowTelemetryPolicy), Loc.T("Engine.Optimize.Telemetry.Recommended"), SecuritySeverity.Info));

            // Clearing the cache is info only.
            items.Add(Item(SystemCategory, "DNS cache", "Engine.Optimize.DnsCache.Name", Loc.T("Engine.Optimize.CanBeCleared"), Loc.T("Engine.Optimize.DnsCache.Recommended"), SecuritySeverity.Info));

            // Internet optimisations.
            if (s.TcpAutotuningLevel == null) items.Add(Item(InternetCategory, "TCP receive window auto-tuning", "Engine.Optimize.Tcp.Name", notChecked, "normal", SecuritySeverity.Ok));
            else items.Add(s.TcpAutotuningLevel == "normal" ? Item(InternetCategory, "TCP receive window auto-tuning", "Engine.Optimize.Tcp.Name", "normal", "normal", SecuritySeverity.Ok)
                : Item(InternetCategory, "TCP receive window auto-tuning", "Engine.Optimize.Tcp.Name", s.TcpAutotuningLevel, "normal", SecuritySeverity.Warning));
            // Mode 3 is the only value flagged. Null or any other mode is Ok.
            items.Add(s.DeliveryOptimizationMode == 3 ? Item(InternetCategory, "Delivery Optimization", "Engine.Optimize.DeliveryOpt.Name", Loc.T("Engine.Optimize.DeliveryOpt.Internet"), Loc.T("Engine.Optimize.DeliveryOpt.Recommended"), SecuritySeverity.Info)
                : Item(InternetCategory, "Delivery Optimization", "Engine.Optimize.DeliveryOpt.Name", s.DeliveryOptimizationMode == null ? windowsDefault : Loc.F("Engine.Optimize.DeliveryOpt.Mode", s.DeliveryOptimizationMode), Loc.T("Engine.Optimize.DeliveryOpt.Recommended"), SecuritySeverity.Ok));
            // Winsock catalog reset and resolver cache flush are offered as info rows.
            items.Add(Item(InternetCategory, "Winsock catalog", "Engine.Optimize.Winsock.Name", Loc.T("Engine.Optimize.Winsock.Current"), Loc.T("Engine.Optimize.Winsock.Recommended"), SecuritySeverity.Info));
            // The DNS cache and DNS resolver cache rows share the CanBeCleared text but keep
            // separate Ids; both map to the same flush in SecurityFixService.
            items.Add(Item(InternetCategory, "DNS resolver cache", "Engine.Optimize.DnsResolver.Name", Loc.T("Engine.Optimize.CanBeCleared"), Loc.T("Engine.Optimize.DnsResolver.Recommended"), SecuritySeverity.Info));
            return items;
        }

        #endregion

        /// <summary>
        /// Reads live settings and evaluates them in one call. Each call queries the system afresh.
        /// </summary>
        public static List<SecurityCheckItem> RunAll()
        {
            OptimizationState s = ReadState();
            return Evaluate(s);
        }
    }
}
