/*
 * Applies one-click repairs for the check rows, keyed by each row's Id (or Name when Id is null).
 * Fix opens a rescue transaction, backs up each registry value before changing it, records undo
 * commands or notes for command-based steps, and commits in a finally. Scope splits a repair into
 * a machine run (HKLM writes and commands) and a user run (HKCU writes, opening Settings and the
 * DNS flush), so each part can run in the matching context. Registry, Run, RunExit and
 * GuestAccountName are swappable delegates and interfaces; the defaults touch the real system.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;
using Services.Localization;
using Services.Rescue;

namespace Services.SecurityChecks
{
    /// <summary>
    /// One-click repair for the security and optimisation rows. Every change is backed up in a rescue
    /// transaction first, so it can be rolled back.
    /// </summary>
    public class SecurityFixService
    {
        /// <summary>
        /// Every registry write and delete goes through this interface after the rescue backup.
        /// </summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();
        /// <summary>runs a command, waits, returns stdout (or null) — replaced by tests.</summary>
        public Func<string, string, string> Run { get; set; } = RunCapture;
        /// <summary>runs a command, waits, returns the exit code — replaced by tests.</summary>
        public Func<string, string, int> RunExit { get; set; }
        /// <summary>the built-in Guest account's name, by its well-known SID ("S-1-5-...-501"); null when it can't be found — replaced by tests.</summary>
        public Func<string> GuestAccountName { get; set; } = FindGuestName;
        /// <summary>
        /// When null, Fix still applies changes but records no backup, undo command or note.
        /// </summary>
        public Services.Rescue.RescueCenter Rescue { get; set; }
        private int Exec(string exe, string args)
        {
            // Commands are machine-side, except the resolver cache flush, which belongs to the user run.
            if (Scope == FixScope.User && exe != "ipconfig.exe") return 0;
            // Order of preference: RunExit if set; otherwise a replaced Run, whose output is
            // ignored and counted as success (0); otherwise the real process with its exit code.
            if (RunExit != null) return RunExit(exe, args);
            if (Run != null && Run.Method.Name != nameof(RunCapture)) { Run(exe, args); return 0; }
            return RunCaptureExit(exe, args);
        }

        /// <summary>
        /// Fixed stays false for refusals and failures, which carry only a Message.
        /// </summary>
        public class Result
        {
            public bool Fixed;
            /// <summary>True when the change only takes effect after a restart.</summary>
            public bool NeedsRestart;
            public string Message;
        }

        /// <summary>
        /// All runs both parts, as Skip and the scope checks in Fix test only for Machine and User.
        /// </summary>
        public enum FixScope
        {
            All = 0,
            Machine = 1,
            User = 2,
        }

        /// <summary>Which part of a fix runs: the machine part, the user part, or both.</summary>
        public FixScope Scope { get; set; } = FixScope.All;
        /// <summary>
        /// "AutoPlay for drives" is in both sets because its repair writes both HKLM and HKCU.
        /// </summary>
        public static bool HasMachinePart(string id) => id != null && MachineIds.Contains(id);
        public static bool HasUserPart(string id) => id != null && UserIds.Contains(id);
        /// <summary>The checks shown as security holes.</summary>
        public static bool IsSecurityHole(string id) => id != null && HoleIds.Contains(id);

        /// <summary>
        /// Ids whose repair writes HKLM or runs a command other than ipconfig.
        /// </summary>
        private static readonly HashSet<string> MachineIds = new HashSet<string> { "User Account Control (UAC)", "Windows Update", "Remote Desktop", "AutoPlay for drives", "Guest account", "Virtual memory", "Telemetry service (DiagTrack)", "WAP push service (dmwappushservice)", "SysMain (Superfetch)", "Windows Search indexing", "Windows telemetry", "TCP receive window auto-tuning", "Delivery Optimization", "Winsock catalog" };
        /// <summary>
        /// Ids whose repair writes HKCU, opens Settings or flushes the DNS cache.
        /// </summary>
        private static readonly HashSet<string> UserIds = new HashSet<string> { "AutoPlay for drives", "Visual effects", "Last Windows update", "DNS cache", "DNS resolver cache" };
        private static readonly HashSet<string> HoleIds = new HashSet<string> { "User Account Control (UAC)", "Windows Update", "Last Windows update", "Remote Desktop", "AutoPlay for drives", "Guest account" };

        #region Registry

        // Machine-hive writes are skipped in the user run and user-hive writes in the machine run.
        private bool Skip(string root) => Scope == FixScope.User && root == "HKLM" || Scope == FixScope.Machine && root == "HKCU";

        /// <summary>Issues can always be fixed; of the info rows, only those listed in <see cref="InfoFixes"/>.</summary>
        public static bool CanFix(SecurityCheckItem i) => i.IsIssue ? true : i.Severity == SecuritySeverity.Info && Array.IndexOf(InfoFixes, i.Id ?? i.Name) >= 0;
        /// <summary>
        /// Exactly the Ids that Evaluate can emit with Info severity. An Info row with any other Id
        /// is never offered a Fix.
        /// </summary>
        private static readonly string[] InfoFixes = new[] { "Visual effects", "Telemetry service (DiagTrack)", "WAP push service (dmwappushservice)", "SysMain (Superfetch)", "Windows Search indexing", "Windows telemetry", "DNS cache", "Delivery Optimization", "Winsock catalog", "DNS resolver cache" };

        /// <summary>
        /// The backup is taken before the write, so rollback restores the earlier value. A root
        /// skipped for this scope records no backup, because nothing changes.
        /// </summary>
        private void SetValue(Services.Rescue.RescueTransaction tx, string root, string key, string name, object value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            if (Skip(root)) return;
            tx?.BackupRegistryValue(root, key, name);
            Registry.Set(root, key, name, value, kind);
        }
        private void DeleteValue(Services.Rescue.RescueTransaction tx, string root, string key, string name)
        {
            if (Skip(root)) return;
            tx?.BackupRegistryValue(root, key, name);
            Registry.Delete(root, key, name);
        }

        #endregion

        /// <summary>
        /// Every return path, and any exception thrown by the registry layer, passes through the
        /// finally, so the transaction is committed even for failed or no-op repairs.
        /// </summary>
        public Result Fix(SecurityCheckItem item)
        {
            // One rescue transaction per repair, committed when the repair returns.
            var tx = Rescue?.Begin(item.Category == "Security Holes" ? "Security fixes" : "Optimizations",
                RescueTitle.Of("Engine.Rescue.Fixed", item.Name));
            try
            {
                string id = item.Id ?? item.Name;
                switch (id)
                {
                    case "User Account Control (UAC)":
                        SetValue(tx, "HKLM",@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System","EnableLUA",1);
                        SetValue(tx, "HKLM",@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System","ConsentPromptBehaviorAdmin",5);
                        // A restart is requested only when the UAC row was rated Critical.
                        return Ok(Loc.T("Engine.SecurityFix.Uac"), item.Severity == SecuritySeverity.Critical);
                    case "Windows Update":
                        DeleteValue(tx, "HKLM",@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU","AUOptions");
                        DeleteValue(tx, "HKLM",@"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU","NoAutoUpdate");
                        DeleteValue(tx, "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update", "AUOptions");
                        return Ok(Loc.T("Engine.SecurityFix.WindowsUpdate"), restart: false);
                    case "Last Windows update":
                        // In the machine run this returns without Fixed, leaving Settings to be
                        // opened by the user run.
                        if (Scope == FixScope.Machine) return new Result { Message = "user part only" };
                        Run("explorer.exe", "ms-settings:windowsupdate");
                        return new Result { Message = Loc.T("Engine.SecurityFix.WindowsUpdateOpened") };
                    case "Remote Desktop":
                        SetValue(tx, "HKLM",@"SYSTEM\CurrentControlSet\Control\Terminal Server","fDenyTSConnections",1);
                        return Ok(Loc.T("Engine.SecurityFix.RemoteDesktop"));
                    case "AutoPlay for drives":
                        SetValue(tx, "HKLM",@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\Explorer","NoDriveTypeAutoRun",255);
                        SetValue(tx, "HKCU",@"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer","NoDriveTypeAutoRun",255);
                        return Ok(Loc.T("Engine.SecurityFix.AutoPlay"));
                    case "Guest account":
                        // Null or empty means no account with a SID ending in -501 was found, and
                        // nothing is run.
                        string guest = GuestAccountName();
                        if (string.IsNullOrEmpty(guest)) return new Result { Message = Loc.T("Engine.SecurityFix.GuestNotFound") };
                        int rc = Exec("net.exe", "user \"" + guest + "\" /active:no");
                        if (rc != 0) return Failed(rc);
                        // The undo command is recorded only after the disable succeeded, so a
                        // failed command leaves no undo step.
                        tx?.UndoCommand("net.exe", "user \"" + guest + "\" /active:yes", Loc.T("Engine.SecurityFix.GuestStep"));
                        return Ok(Loc.T("Engine.SecurityFix.Guest"));
                    case "Visual effects":
                        // 2 = "adjust for best performance"
                        SetValue(tx, "HKCU", @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 2);
                        return Ok(Loc.T("Engine.SecurityFix.VisualFx"), restart: true);
                    case "Virtual memory":
                        // "?:\pagefile.sys" asks Windows for a system-managed page file
                        SetValue(tx, "HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management", "PagingFiles", new[] { "?:\\pagefile.sys" }, RegistryValueKind.MultiString);
                        return Ok(Loc.T("Engine.SecurityFix.PageFile"), restart: true);
                    case "Telemetry service (DiagTrack)": return ServiceManual(tx, "DiagTrack");
                    case "WAP push service (dmwappushservice)": return ServiceManual(tx, "dmwappushservice");
                    case "SysMain (Superfetch)":          return ServiceManual(tx, "SysMain");
                    case "Windows Search indexing":       return ServiceManual(tx, "WSearch");
                    case "Windows telemetry":
                        SetValue(tx, "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 0);
                        return Ok(Loc.T("Engine.SecurityFix.Telemetry"));
                    case "DNS cache":
                    case "DNS resolver cache":
                        // The flush runs only in the user or All run. The machine run reports
                        // "user part only" without Fixed.
                        if (Scope == FixScope.Machine) return new Result { Message = "user part only" };
                        int rcFlush = Exec("ipconfig.exe", "/flushdns");
                        if (rcFlush != 0) return Failed(rcFlush);
                        tx?.Note(Loc.T("Engine.SecurityFix.DnsStep"));
                        return Ok(Loc.T("Engine.SecurityFix.Dns"));
                    case "TCP receive window auto-tuning":
                        // The undo restores the level shown on the row, e.g. CurrentStatus
                        // "disabled" records "autotuninglevel=disabled". A null status falls back
                        // to "normal".
                        string current = (item.CurrentStatus ?? "normal").Trim();
                        int rcTcp = Exec("netsh.exe", "int tcp set global autotuninglevel=normal");
                        if (rcTcp != 0) return Failed(rcTcp);
                        tx?.UndoCommand("netsh.exe", "int tcp set global autotuninglevel=" + current, Loc.T("Engine.SecurityFix.TcpStep"));
                        return Ok(Loc.T("Engine.SecurityFix.Tcp"));
                    case "Delivery Optimization":
                        SetValue(tx, "HKLM", @"SOFTWARE\Policies\Microsoft\Windows\DeliveryOptimization", "DODownloadMode", 1);
                        return Ok(Loc.T("Engine.SecurityFix.DeliveryOpt"));
                    case "Winsock catalog":
                        // Like the other commands, a nonzero exit returns Failed before any note
                        // is recorded.
                        int rcWinsock = Exec("netsh.exe", "winsock reset");
                        if (rcWinsock != 0) return Failed(rcWinsock);
                        tx?.Note(Loc.T("Engine.SecurityFix.WinsockStep"));
                        return Ok(Loc.T("Engine.SecurityFix.Winsock"), restart: true);
                    default:
                        return new Result { Message = Loc.T("Engine.SecurityFix.None") };
                }
            }
            finally { tx?.Commit(); }
        }

        /// <summary>
        /// Carries the exit code in the message. A -1 from RunCaptureExit also lands here.
        /// </summary>
        private Result Failed(int code) => new Result { Message = Loc.F("Engine.SecurityFix.CommandFailed", code) };
        /// <summary>
        /// Writes Start = 3 under the service's key and always asks for a restart, since the
        /// running service isn't touched.
        /// </summary>
        private Result ServiceManual(Services.Rescue.RescueTransaction tx, string service)
        {
            SetValue(tx, "HKLM", @"SYSTEM\CurrentControlSet\Services\" + service, "Start", 3);
            return Ok(Loc.F("Engine.SecurityFix.ServiceManual", service), restart: true);
        }
        private static Result Ok(string msg, bool restart = false) => new Result { Fixed = true, Message = msg, NeedsRestart = restart };

        /// <summary>Runs the command without a shell and returns its exit code, or -1.</summary>
        private static int RunCaptureExit(string exe, string args)
        {
            // Stdout is redirected only so it can be drained below. Its content is discarded.
            ProcessStartInfo si = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            using (Process p = Process.Start(si))
            {
                if (p == null) return -1;
                p.StandardOutput.ReadToEnd();            // drained before waiting, or a chatty child blocks forever
                // -1 means either no process started or no exit within 60 s. Both count as failure
                // in Fix.
                return p.WaitForExit(60000) ? p.ExitCode : -1;
            }
        }

        private static string RunCapture(string exe, string args)
        {
            // explorer.exe is started through the shell with no redirect, so an ms-settings:
            // argument is handed to the shell. Every other command runs directly with stdout
            // captured.
            ProcessStartInfo si = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = exe == "explorer.exe", RedirectStandardOutput = exe != "explorer.exe" };
            using (Process p = Process.Start(si))
            {
                // Returns an empty string, not null, when no process object comes back.
                if (p == null) return "";
                string output = si.RedirectStandardOutput ? p.StandardOutput.ReadToEnd() : "";
                // The 60 s wait's result is ignored, so a slow command still returns whatever
                // output was read.
                p.WaitForExit(60000);
                return output;
            }
        }

        /// <summary>The built-in Guest account may be renamed; its SID ends in -501 in every language.</summary>
        private static string FindGuestName()
        {
            try
            {
                using (ManagementObjectSearcher s = new ManagementObjectSearcher("SELECT Name, SID FROM Win32_UserAccount WHERE LocalAccount = TRUE"))
                    foreach (ManagementObject u in s.Get())
                        using (u)   // ManagementObject wraps an unmanaged WMI handle
                            if ((u["SID"] as string ?? "").EndsWith("-501")) return u["Name"] as string;
            }
            catch (Exception) { }
            // Any WMI failure, or no local account ending in -501, gives null, which Fix reports
            // as Guest not found.
            return null;
        }
    }
}
