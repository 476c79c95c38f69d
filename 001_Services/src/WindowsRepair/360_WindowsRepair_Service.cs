/*
 * Runs a guided Windows repair and turns event-log records into plain crash reports. RunAsync
 * builds a five-step plan and works through it on a worker thread: it creates a restore point,
 * runs sfc, DISM and an online chkdsk scan through Run, then resets the Windows Update cache. Each
 * tool's output and exit code is mapped to a step state and a localized message, and the whole
 * plan is pushed to the caller after every change. Cancellation is checked between steps and
 * inside Run. GetRecentCrashes filters the Application and System logs with XPath queries, and
 * Describe maps each matching record to a CrashEvent with an explanation and a suggested action.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Services.Localization;
using Services.Interfaces;

namespace Services.WindowsRepair
{
    /// <summary>One plain-English step of the guided repair.</summary>
    public class RepairStep
    {
        /// <summary>
        /// Localized label assigned by NewPlan.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Holds the enum's default value until RunAsync first sets the step.
        /// </summary>
        public RepairStepState State { get; set; }
        /// <summary>
        /// Null while the step is running; afterwards it holds the message produced by that step.
        /// </summary>
        public string Result { get; set; }
    }

    /// <summary>One crash or hang found in the Windows event logs, already
    /// translated for humans.</summary>
    public class CrashEvent
    {
        /// <summary>
        /// DateTime.MinValue when the log record carries no creation time.
        /// </summary>
        public DateTime When { get; set; }
        public string Kind { get; set; }        // "App crash", "Blue screen"...
        /// <summary>
        /// Executable name, stop-code name or raw code, or a fixed label for unexpected shutdowns.
        /// </summary>
        public string What { get; set; }        // exe name or stop code
        public string PlainEnglish { get; set; }
        /// <summary>What the app suggests doing about it: "Try Repair",
        /// "Check Drivers" or "Update or reinstall ...".</summary>
        public string SuggestedFix { get; set; }
        /// <summary>
        /// Null for app events whose module text has no backslash; for Explorer the raw property is
        /// kept even when it is empty.
        /// </summary>
        public string Path { get; set; }        // faulting module location
    }

    /// <summary>A collapsed crash or freeze item for presenting many logged
    /// events as a request to fix, not a postmortem.</summary>
    public class CrashGroup
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string ExePath { get; set; }
        public int Count { get; set; }
        public DateTime Last { get; set; }
        public bool IsWindows { get; set; }
        /// <summary>Specific catalog response for this App, if any.</summary>
        public CrashFix Fix { get; set; }
        /// <summary>Manual Start button label, or null for no write action.</summary>
        public string Button { get; set; }
        public CrashEvent Newest { get; set; }
    }

    public class WindowsRepairService
    {
        /// <summary>
        /// May be null; its only use goes through the null-conditional operator.
        /// </summary>
        readonly ILog _logger;
        public WindowsRepairService(ILog logger) { _logger = logger; }

        static string TL(string key)
        {
            return Localization.Loc.T(key);
        }

        static string TLF(string key, params object[] args)
        {
            return Localization.Loc.F(key, args);
        }

        /// <summary>
        /// Written by CreateRestorePoint on every path and read by RunAsync as the step's result;
        /// because it is static, it always holds the message of the most recent call from any
        /// instance.
        /// </summary>
        public static string CreateRestorePoint_LastMessage;

        /// <summary>
        /// RunAsync addresses steps by position 0 to 4, so reordering this list changes which label
        /// each result lands on.
        /// </summary>
        public static List<RepairStep> NewPlan()
        {
            return new List<RepairStep>
            {
                new RepairStep { Name = TL("Engine.Repair.Step.RestorePoint") },
                new RepairStep { Name = TL("Engine.Repair.Step.Sfc") },
                new RepairStep { Name = TL("Engine.Repair.Step.Dism") },
                new RepairStep { Name = TL("Engine.Repair.Step.Disk") },
                new RepairStep { Name = TL("Engine.Repair.Step.WindowsUpdate") },
            };
        }

        /// <summary>Runs the guided repair sequentially. The order follows
        /// Microsoft's repair order so each step stands on what the previous
        /// one already fixed. Progress is pushed after every step so the
        /// wizard can show real state instead of a spinner.</summary>
        public async Task<List<RepairStep>> RunAsync(Action<List<RepairStep>> progress, CancellationToken ct)
        {
            var plan = NewPlan();
            // Updates one step and then passes the same list instance to the callback each time,
            // so the caller also sees every earlier result.
            Func<int, RepairStepState, string, bool> set = (i, s, r) =>
            {
                plan[i].State = s; plan[i].Result = r; if (progress != null) progress(plan);
                return true;
            };

            // Passing ct to Task.Run means a token already cancelled prevents the work from
            // starting at all.
            await Task.Run(() =>
            {
                // 0 - restore point: the safety net for everything after it
                set(0, RepairStepState.Running, null);
                set(0, CreateRestorePoint("DraleRel Windows Repair")
                    ? RepairStepState.Done : RepairStepState.Skipped,
                    CreateRestorePoint_LastMessage);
                // When cancellation is observed here, later steps keep their initial state and the
                // awaited task ends cancelled, so RunAsync throws instead of returning the plan.
                ct.ThrowIfCancellationRequested();

                // 1 - sfc
                set(1, RepairStepState.Running, null);
                // Gets up to an hour; on timeout or cancel Run kills the process, and the exit
                // code is -1 unless the tool had already exited.
                var sfc = Run("sfc.exe", "/scannow", TimeSpan.FromMinutes(60), ct);
                var sfcState = InterpretSfc(sfc.Output, sfc.ExitCode);
                set(1, sfcState.Item1, sfcState.Item2);
                ct.ThrowIfCancellationRequested();

                // 2 - dism
                set(2, RepairStepState.Running, null);
                var dism = Run("dism.exe", "/Online /Cleanup-Image /RestoreHealth",
                    TimeSpan.FromMinutes(90), ct);
                var dismState = InterpretDism(dism.Output, dism.ExitCode);
                set(2, dismState.Item1, dismState.Item2);
                ct.ThrowIfCancellationRequested();

                // 3 - disk. Full chkdsk self-locks on a mounted volume, so
                // scan online; when the scan finds corruption, schedule the
                // repair for the next restart.
                set(3, RepairStepState.Running, null);
                // The system directory's root without its trailing backslash, e.g.
                // C:\Windows\System32 gives C:\ and then C:, the drive form chkdsk takes.
                var drive = Path.GetPathRoot(Environment.SystemDirectory).TrimEnd('\\');
                // The scan's output and exit code alone decide whether a repair is scheduled for
                // the next restart.
                var scan = Run("chkdsk.exe", drive + " /scan", TimeSpan.FromMinutes(60), ct);
                if (InterpretChkdskScanFoundErrors(scan.Output, scan.ExitCode))
                {
                    // "Y" answers chkdsk's schedule-on-restart prompt, so
                    // this service stays UI-free.
                    var fix = Run("cmd.exe", "/c echo Y| chkdsk " + drive + " /f",
                        TimeSpan.FromMinutes(2), ct);
                    if (fix.ExitCode == -1)
                        set(3, RepairStepState.Failed, "Problems found, but the disk repair could not be scheduled.");
                    else
                        set(3, RepairStepState.Fixed, "Problems found. A disk repair will run the next time you restart your PC.");
                }
                else set(3, RepairStepState.NothingToFix,
                    "No disk errors found.");
                // The update reset below does not check the token, so once it starts it always
                // runs to completion.
                ct.ThrowIfCancellationRequested();

                // 4 - Windows Update cache reset. The update services are
                // stopped, SoftwareDistribution and catroot2 are renamed aside,
                // then the services come back.
                set(4, RepairStepState.Running, null);
                set(4, ResetWindowsUpdate() ? RepairStepState.Done : RepairStepState.Failed,
                    ResetWindowsUpdate_LastMessage);
            }, ct);
            // The same list the callback received, so its contents match the last progress report.
            return plan;
        }

        /// <summary>Creates a system restore point so the repairs that follow
        /// are reversible from System Restore. Returns false on machines with
        /// System Restore disabled.</summary>
        public static bool CreateRestorePoint(string description)
        {
            try
            {
                // Uses the WMI SystemRestore class in root\default; the type and event codes set
                // below are the parameters of its CreateRestorePoint method.
                using (var klass = new ManagementClass(@"\\.\root\default", "SystemRestore",
                    new System.Management.ObjectGetOptions()))
                {
                    var inParams = klass.GetMethodParameters("CreateRestorePoint");
                    inParams["Description"] = description;
                    inParams["RestorePointType"] = 12; // MODIFY_SETTINGS
                    inParams["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
                    var ret = klass.InvokeMethod("CreateRestorePoint", inParams, null);
                    // A return value of 0 means success; any other value produces the failure
                    // message and false, and an exception such as a missing class does the same
                    // through the catch.
                    uint code = Convert.ToUInt32(ret["ReturnValue"]);
                    CreateRestorePoint_LastMessage = code == 0
                        ? TL("Engine.Repair.RestorePointCreated")
                        : TL("Engine.Repair.RestorePointFailed");
                    return code == 0;
                }
            }
            catch (Exception)
            {
                CreateRestorePoint_LastMessage = TL("Engine.Repair.RestorePointFailed");
                return false;
            }
        }

        /// <summary>
        /// Set on both outcomes of ResetWindowsUpdate and read by RunAsync right after the call; it
        /// is static, so every instance shares it.
        /// </summary>
        static string ResetWindowsUpdate_LastMessage;

        bool ResetWindowsUpdate()
        {
            // These are stopped in this order and started again in reverse order by the finally
            // block.
            var services = new[] { "wuauserv", "bits", "cryptsvc", "msiserver" };
            try
            {
                // Stop in dependency order, then release the locked folders.
                foreach (var s in services) Run("net.exe", "stop " + s + " /y",
                    TimeSpan.FromMinutes(2), CancellationToken.None);
                // The services are stopped first so that their folders can be moved.
                var windir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // A 14-digit local timestamp appended to each renamed folder, so repeated resets
                // never collide with earlier backups.
                var stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                var targets = new[]
                {
                    Path.Combine(windir, "SoftwareDistribution"),
                    Path.Combine(windir, "System32", "catroot2")
                };
                // Folders are renamed rather than deleted and a missing folder is skipped; if the
                // second move throws, the first rename stays and the failure message is reported.
                foreach (var target in targets)
                    if (Directory.Exists(target))
                        Directory.Move(target, target + ".dralerel-" + stamp);
                ResetWindowsUpdate_LastMessage = TL("Engine.Repair.WuReset");
                return true;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and shown to the user; the failure message
                // embeds it through TLF.
                _logger?.Error("[WindowsRepair] Windows Update reset: " + ex.Message);
                ResetWindowsUpdate_LastMessage = TLF("Engine.Repair.WuResetFailed", ex.Message);
                return false;
            }
            finally
            {
                // Runs on success and failure alike, with no cancellation token, so every service
                // is sent a start command whatever happened above.
                foreach (var s in services.Reverse())
                    Run("net.exe", "start " + s, TimeSpan.FromMinutes(2), CancellationToken.None);
            }
        }

        /// <summary>
        /// ExitCode -1 means the process did not finish or could not be started; on a start failure
        /// Output holds the exception message.
        /// </summary>
        class RunResult { public int ExitCode; public string Output = ""; }

        /// <summary>Runs a Windows servicing tool hidden, draining its output
        /// so a chatty DISM never deadlocks on a full pipe.</summary>
        static RunResult Run(string exe, string args, TimeSpan timeout, CancellationToken ct)
        {
            // Starts at -1 so any path that never reads a real exit code still reports failure.
            var r = new RunResult { ExitCode = -1 };
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                // sfc writes UTF-16LE, so its captions arrive as NUL-interleaved
                // ASCII ("Windows Resource Protection did not find any..."),
                // which defeats every substring match below. Decode its stream
                // as Unicode instead of guessing bytes after the fact.
                psi.StandardOutputEncoding = exe.Equals("sfc.exe", StringComparison.OrdinalIgnoreCase)
                    ? Encoding.Unicode : null;
                using (var p = Process.Start(psi))
                {
                    // Reading starts before the wait so the pipe keeps draining while the tool
                    // runs.
                    var readTask = p.StandardOutput.ReadToEndAsync();
                    var deadline = DateTime.UtcNow + timeout;
                    // Polls every 500 ms, so cancellation and the deadline take effect within
                    // about half a second.
                    while (!p.WaitForExit(500))
                    {
                        if (ct.IsCancellationRequested || DateTime.UtcNow > deadline)
                        {
                            try { p.Kill(); } catch (Exception) { }
                            break;
                        }
                    }
                    // Output that has not finished within 5 seconds after exit or kill is replaced
                    // by an empty string.
                    r.Output = readTask.Wait(5000) ? readTask.Result : "";
                    // A process that is still running after a kill attempt reports -1 rather than
                    // throwing.
                    r.ExitCode = p.HasExited ? p.ExitCode : -1;
                }
            }
            catch (Exception ex) { r.Output = ex.Message; }
            return r;
        }

        /// <summary>sfc.exe prints Microsoft's own captions; these are its
        /// English outcomes.</summary>
        public static Tuple<RepairStepState, string> InterpretSfc(string output, int exitCode)
        {
            // Whitespace is collapsed and the text lowercased so captions wrapped across lines
            // still match; checks run top to bottom and the first match decides.
            var text = Regex.Replace(output ?? "", "\\s+", " ").ToLowerInvariant();
            if (text.Contains("did not find any integrity violations"))
                return Tuple.Create(RepairStepState.NothingToFix, TL("Engine.Repair.Sfc.Clean"));
            if (text.Contains("successfully repaired"))
                return Tuple.Create(RepairStepState.Fixed, TL("Engine.Repair.Sfc.Fixed"));
            if (text.Contains("unable to fix some of them"))
                return Tuple.Create(RepairStepState.Failed, TL("Engine.Repair.Sfc.Partial"));
            // The bare word "pending" matches anywhere in the output and reports that sfc could
            // not run.
            if (text.Contains("could not perform the requested operation") ||
                text.Contains("pending"))
                return Tuple.Create(RepairStepState.Failed, TL("Engine.Repair.Sfc.CouldNotRun"));
            // When no caption is recognized, the exit code alone decides: 0 gives Done, anything
            // else gives Failed.
            return Tuple.Create(exitCode == 0 ? RepairStepState.Done : RepairStepState.Failed,
                exitCode == 0 ? TL("Engine.Repair.Sfc.Done") : TL("Engine.Repair.Sfc.NotDone"));
        }

        public static Tuple<RepairStepState, string> InterpretDism(string output, int exitCode)
        {
            var text = (output ?? "").ToLowerInvariant();
            // Success needs both exit code 0 and the completion caption; the repaired sentence
            // then chooses Fixed over NothingToFix.
            if (exitCode == 0 && text.Contains("restore operation completed successfully"))
            {
                bool repaired = text.Contains("component store corruption was repaired");
                return Tuple.Create(repaired ? RepairStepState.Fixed : RepairStepState.NothingToFix,
                    repaired ? TL("Engine.Repair.Dism.Fixed") : TL("Engine.Repair.Dism.Healthy"));
            }
            // Exit code 0 without the expected caption is still counted as completed.
            if (exitCode == 0)
                return Tuple.Create(RepairStepState.Done, TL("Engine.Repair.Dism.Done"));
            // The source-files failure is matched on either its caption or its code string, so
            // both spellings give the same message.
            if (text.Contains("source files could not be found") || text.Contains("0x800f081f"))
                return Tuple.Create(RepairStepState.Failed, TL("Engine.Repair.Dism.NoSource"));
            // The numeric exit code is passed into the localized failure text.
            return Tuple.Create(RepairStepState.Failed, TLF("Engine.Repair.Dism.Failed", exitCode));
        }

        /// <summary>chkdsk /scan findings that mean "a real repair is
        /// needed": "Found problems", "Errors found", "needs to be repaired",
        /// "Run CHKDSK /F". Clean drives return false.</summary>
        public static bool InterpretChkdskScanFoundErrors(string output, int exitCode)
        {
            string t = (output ?? "").ToLowerInvariant();
            // A clean report is checked first, so it returns false even if other phrases also
            // appear.
            if (t.Contains("found no problems")) return false;
            // Any one of these phrases is enough to schedule a repair, whatever the exit code.
            if (t.Contains("found problems") || t.Contains("errors found") ||
                t.Contains("needs to be repaired") || t.Contains("run chkdsk /f"))
                return true;
            // Unknown phrasing: fall back to the exit code (2 and above).
            return exitCode >= 2;
        }

        // ---------------------------------------------------------------
        // Crash patterns: parse the Windows event logs into plain English.

        public static List<CrashEvent> GetRecentCrashes(int days = 30, int max = 50)
        {
            var list = new List<CrashEvent>();
            // Event XPath timediff works in milliseconds; 30 days gives 2,592,000,000.
            long ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            // Application log: 1000 = application error, 1002 = application hang
            Read(list, "Application",
                "*[System[((EventID=1000 and Provider[@Name='Application Error']) or " +
                "(EventID=1002 and Provider[@Name='Application Hang'])) and " +
                "TimeCreated[timediff(@SystemTime) <= " + ms + "]]]", max);
            // System log: 1001 = bugcheck (blue screen), 41 = unexpected shutdown
            Read(list, "System",
                "*[System[((EventID=1001 and Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting']) or " +
                "(EventID=41 and Provider[@Name='Microsoft-Windows-Kernel-Power'])) and " +
                "TimeCreated[timediff(@SystemTime) <= " + ms + "]]]", max);
            // Each log contributes up to max events; they are merged newest first and cut to max
            // overall, so 50 from each log still yields 50.
            return list.OrderByDescending(c => c.When).Take(max).ToList();
        }

        /// <summary>Pulls EventData row by row instead of the formatted
        /// message. EventData and the System context are always present and
        /// are all the parser needs.</summary>
        static void Read(List<CrashEvent> list, string log, string xpath, int max)
        {
            // An exception ends reading this log, but events already added to the list stay.
            try
            {
                // Reading newest first means the per-log cap keeps the most recent events.
                var query = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true };
                using (var reader = new EventLogReader(query))
                {
                    EventRecord rec; int n = 0;
                    // Stops when the log is exhausted or once max records have been counted.
                    while (n++ < max && (rec = reader.ReadEvent()) != null)
                    using (rec)
                    {
                        // Properties are flattened to strings with nulls as empty text, so
                        // Describe can index plain positions.
                        var props = rec.Properties.Select(p => p.Value?.ToString() ?? "").ToList();
                        var describedEvent = Describe(rec.Id, rec.ProviderName, props,
                            rec.TimeCreated ?? DateTime.MinValue);
                        // Records Describe does not recognize come back null and are skipped.
                        if (describedEvent != null) list.Add(describedEvent);
                    }
                }
            }
            catch { }
        }

        /// <summary>Stop codes that point at a driver, with their names.</summary>
        static readonly Dictionary<string, string> DriverStopCodes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                {"0x000000d1","DRIVER_IRQL_NOT_LESS_OR_EQUAL"},
                {"0x0000009f","DRIVER_POWER_STATE_FAILURE"},
                {"0x00000116","VIDEO_TDR_FAILURE"},
                {"0x00000117","VIDEO_TDR_TIMEOUT_DETECTED"},
                {"0x0000010d","WDF_VIOLATION"},
                {"0x000000c4","DRIVER_VERIFIER_DETECTED_VIOLATION"},
                {"0x000000d5","DRIVER_PAGE_FAULT_IN_FREED_SPECIAL_POOL"},
                {"0x000000ea","THREAD_STUCK_IN_DEVICE_DRIVER"},
                {"0x0000007e","SYSTEM_THREAD_EXCEPTION_NOT_HANDLED"},
                {"0x00000133","DPC_WATCHDOG_VIOLATION"},
                {"0x000000fe","BUGCODE_USB_DRIVER"},
            };

        public static CrashEvent Describe(int id, string provider, IList<string> props, DateTime when)
        {
            // Returns an empty string for null properties or an out-of-range index, so short
            // records never throw.
            string P(int i) { return props != null && i < props.Count ? props[i] : ""; }
            // Application errors and hangs share this branch; the module path is property 10 for
            // errors and property 5 for hangs.
            if (id == 1000 || id == 1002)
            {
                string exe = P(0);
                // Explorer gets its own kind and message, and the path is kept as-is without the
                // backslash check.
                if (exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase))
                    return new CrashEvent { When = when, Kind = "Explorer restarted",
                        What = "explorer.exe", Path = P(id == 1000 ? 10 : 5),
                        PlainEnglish = TL("Engine.Crash.Explorer"),
                        SuggestedFix = "Try Repair" };
                // The name shown to the user has no extension; a.exe gives a.
                string app = Path.GetFileNameWithoutExtension(exe);
                string module = P(id == 1000 ? 10 : 5);
                return new CrashEvent
                {
                    When = when,
                    Kind = id == 1000 ? "App crash" : "App stopped responding",
                    What = exe,
                    Path = module.IndexOf('\\') >= 0 ? module : null,
                    PlainEnglish = id == 1000 ? TLF("Engine.Crash.AppCrash", app) : TLF("Engine.Crash.AppHang", app),
                    SuggestedFix = "Update or reinstall " + app
                };
            }
            if (id == 1001)
            {
                // WER-SystemErrorReporting params vary across builds; find the
                // 0x... code wherever it sits and label it from the table.
                var code = Regex.Match(string.Join(" ", props ?? new string[0]), "0x[0-9a-fA-F]{8}");
                // The code is lowercased to match the table; without a code the first property is
                // used instead.
                string key = code.Success ? code.Value.ToLowerInvariant() : P(0);
                // Known codes get the driver message and "Check Drivers"; for unknown codes named
                // stays null, so What shows the raw key.
                string named; bool known = DriverStopCodes.TryGetValue(key, out named);
                return new CrashEvent
                {
                    When = when,
                    Kind = "Blue screen",
                    What = named ?? key,
                    PlainEnglish = known ? TLF("Engine.Crash.BlueScreenDriver", named) : TLF("Engine.Crash.BlueScreen", named ?? key),
                    SuggestedFix = known ? "Check Drivers" : "Try Repair"
                };
            }
            if (id == 41)
                return new CrashEvent { When = when, Kind = "Unexpected shutdown",
                    What = "Kernel-Power 41",
                    PlainEnglish = TL("Engine.Crash.Shutdown"),
                    SuggestedFix = "Try Repair" };
            // Any other event ID gives null, which Read skips.
            return null;
        }

    }
}
