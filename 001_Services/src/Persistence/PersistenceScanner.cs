/*
 * Gathers autostart entries from the registry, the startup folders, the Task Scheduler store,
 * services, WMI subscriptions, and shell and Office registrations into PersistenceItem rows, then
 * removes chosen rows while keeping undo data. Scan calls each category reader in turn. Each
 * reader builds items and usually passes them through Rate, which fills in the file path, trust
 * level and publisher, and raises flagged unknown items to Suspicious. Removal goes through
 * RemoveChecked, which calls Remove and then StillThere to confirm. The fields an item carries
 * (RegKey, RegKeyTree, TaskName, ServiceName, WmiPath, Clsid, Category) decide which removal
 * branch applies. Registry access, trust rating, process launching and deletion sit behind
 * settable delegate properties, so an instance can swap them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;
using Services.Antispyware;
using Services.Localization;
using Services.Rescue;
using Services.StartupManager;
using Services.TrustRating;
using Services.Utils;


namespace Services.Persistence
{
    /// <summary>
    /// Things that make software start by itself. Clean this after the malware is gone,
    /// or it runs again on the next boot.
    /// </summary>
    public class PersistenceScanner
    {
        /// <summary>
        /// These labels match the Category strings the readers assign. HasRemoval,
        /// IsKeyRegistration, StillThere and Remove compare Category against the same literals, so
        /// renaming one here without renaming it everywhere changes which removal branch a row
        /// gets.
        /// </summary>
        public static readonly string[] Categories = {
            "Run keys", "Startup folders", "Scheduled tasks", "Services", "Drivers", "WMI",
            "Image File Execution Options", "Winlogon", "AppInit / AppCert DLLs", "COM hijacks",
            "Browser helpers", "Shell extensions", "Browser shortcuts", "Office add-ins",
        };

        /// <summary>
        /// These folders are lowercased once so the prefix checks below can compare them against
        /// lowercased paths without needing a case-insensitive comparison each time.
        /// </summary>
        static readonly string Sys32 = Environment.GetFolderPath(Environment.SpecialFolder.System).ToLowerInvariant();
        static readonly string WinDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant();
        static readonly string Pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLowerInvariant();
        static readonly string Pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant();
        /// <summary>
        /// Maps a browser executable's file name, in any case, to the display name used in flag
        /// text. Both opera.exe and launcher.exe map to Opera. ShortcutFlags only asks
        /// RealBrowserPath for a browser's real location when the name is found here.
        /// </summary>
        static readonly Dictionary<string, string> Browsers = new(StringComparer.OrdinalIgnoreCase)
        {
            { "chrome.exe", "Chrome" }, { "msedge.exe", "Edge" }, { "firefox.exe", "Firefox" },
            { "brave.exe", "Brave" }, { "opera.exe", "Opera" }, { "launcher.exe", "Opera" },
            { "iexplore.exe", "Internet Explorer" },
        };

        /// <summary>
        /// Uses the current watchdog's token when one exists. Otherwise the file walks in Tasks and
        /// BrowserShortcuts run with a token that never cancels.
        /// </summary>
        static CancellationToken Cancel => ScanWatchdog.Current?.Token ?? CancellationToken.None;

        /// <summary>Reads a registered task's XML through the Task Scheduler COM service.</summary>
        public static string RegisteredTaskXml(string taskPath)
        {
            // Returns null before creating anything when the Schedule.Service ProgID is not
            // registered or no path is given. Errors from Connect, GetFolder or GetTask propagate
            // to the caller, and the finally only releases the service object.
            var t = Type.GetTypeFromProgID("Schedule.Service");
            if (t == null || string.IsNullOrEmpty(taskPath)) return null;
            dynamic svc = Activator.CreateInstance(t);
            try
            {
                svc.Connect();
                // Normalises the path to the backslash form the COM folder API takes. For example
                // "Microsoft/Windows/Foo" becomes "\Microsoft\Windows\Foo", the cut falls at the
                // last backslash, and the folder is "\Microsoft\Windows" with task "Foo". A
                // top-level "Foo" becomes "\Foo" with cut 0, so the folder is the root "\".
                string p = taskPath.Replace('/', '\\');
                if (!p.StartsWith("\\", StringComparison.Ordinal)) p = "\\" + p;
                int cut = p.LastIndexOf('\\');
                string folder = cut <= 0 ? "\\" : p.Substring(0, cut);
                dynamic f = svc.GetFolder(folder);
                dynamic task = f.GetTask(p.Substring(cut + 1));
                return (string)task.Xml;
            }
            finally { try { System.Runtime.InteropServices.Marshal.ReleaseComObject(svc); } catch { } }
        }

        public static bool InTempOrAppData(string p)
        {
            // This is a plain substring test on the lowercased path, so any "\temp\" segment
            // counts, wherever it sits. Null or empty input gives false.
            var low = (p ?? "").ToLowerInvariant();
            return low.Contains(@"\temp\") || low.Contains(@"\appdata\");
        }

        public static bool InTrustedPlace(string p)
        {
            // The trailing backslash on each prefix stops a sibling folder from matching.
            // "c:\program files evil\x.exe" does not start with "c:\program files\". A path that
            // still has a leading quote never matches, so callers pass unquoted paths. The length
            // checks skip a Program Files entry that came back empty.
            var low = (p ?? "").ToLowerInvariant();
            return low.StartsWith(WinDir + "\\") ||
                   (Pf.Length > 0 && low.StartsWith(Pf + "\\")) ||
                   (Pf86.Length > 0 && low.StartsWith(Pf86 + "\\"));
        }

        public static List<string> TaskFlags(string command, string args, bool hidden)
        {
            var f = new List<string>();
            // Quotes are trimmed before taking the file name, so
            // "\"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe\"" yields
            // powershell.exe. The checks below are independent, so one action can collect several
            // flags.
            var exe = Path.GetFileName((command ?? "").Trim('"')).ToLowerInvariant();
            var a = (args ?? "").ToLowerInvariant();

            if (hidden) f.Add("Hidden task");
            if (InTempOrAppData(command)) f.Add("Runs from Temp/AppData");
            // The word boundary after the switch means "-enc AAAA" or "-e AAAA" match, while "-ep
            // bypass" does not, because "p" follows the "e" with no boundary between them.
            if ((exe == "powershell.exe" || exe == "pwsh.exe") && System.Text.RegularExpressions.Regex.IsMatch(a, @"(^|\s)-(e|en|enc|encodedcommand)\b"))
                f.Add("PowerShell with an encoded (hidden) command");
            // Matches "-w hidden", "-w h", "-windowstyle hidden" and similar, using the lowercased
            // arguments.
            if ((exe == "powershell.exe" || exe == "pwsh.exe") && System.Text.RegularExpressions.Regex.IsMatch(a, @"-w(indowstyle)?\s+h(idden)?\b"))
                f.Add("PowerShell with a hidden window");
            if (exe == "mshta.exe") f.Add("Runs a script through mshta");
            if (exe == "wscript.exe" || exe == "cscript.exe") f.Add("Runs a script through Windows Script Host");
            if (exe == "rundll32.exe")
            {
                // Takes the first token up to a comma or quote that ends in one of the listed
                // extensions. "shell32.dll,Control_RunDLL" gives "shell32.dll", and
                // "\"C:\Users\x\a.dat\",Run" gives "C:\Users\x\a.dat". An empty match adds
                // nothing.
                var rdll = System.Text.RegularExpressions.Regex.Match(args ?? "", @"^\s*""?([^"",]+\.(dll|ocx|cpl|tmp|dat))", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
                if (rdll.Length > 0)
                {
                    // A bare file name is placed under System32 before expansion, so "shell32.dll"
                    // resolves inside System32 and is not flagged. A path with a backslash such as
                    // "%TEMP%\a.dll" is expanded as it stands, ends up outside System32 and is
                    // flagged.
                    var full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(rdll.Contains(@"\") ? rdll : Path.Combine(Sys32, rdll))).ToLowerInvariant();
                    if (!full.StartsWith(Sys32)) f.Add("rundll32 loads a DLL outside System32");
                }
            }
            // Only an /i: argument that begins with an http or https address is flagged. A local
            // /i: value is not.
            if (exe == "regsvr32.exe" && System.Text.RegularExpressions.Regex.IsMatch(a, @"/i:\s*https?:")) f.Add("regsvr32 loads code from the internet");
            return f;
        }

        public static List<string> ServiceFlags(string binary, TrustResult trust)
        {
            var f = new List<string>();
            bool exists = false;
            // Any exception from the probe leaves exists false, so an unreadable path is treated
            // the same as a missing one.
            try { exists = PathProbe.FileExists(binary); } catch { }
            // The else-if chain adds at most one location flag. A missing "C:\Old\svc.exe" is
            // reported as a leftover. A missing bare "svc.exe", or a null path, is reported as a
            // broken entry. Only an existing file reaches the Temp/AppData and trusted-place
            // checks.
            if (!exists && !string.IsNullOrEmpty(binary) && binary.Contains(@"\")) f.Add("Points to a file that doesn't exist (leftover entry)");
            else if (!exists) f.Add("Broken entry (no valid program path)");
            else if (InTempOrAppData(binary)) f.Add("Runs from Temp/AppData");
            else if (!InTrustedPlace(binary)) f.Add("Outside Program Files and Windows");
            // The signature flag needs an existing file outside the Windows folder and a trust
            // result that is neither Safe nor System. A null trust never adds it. Rate and
            // Services compare against the "No valid" prefix of this text to keep it from raising
            // the level to Suspicious, so the wording must keep that prefix.
            if (!(binary ?? "").ToLowerInvariant().StartsWith(WinDir + "\\") && trust != null &&
                trust.Level != TrustLevel.Safe && trust.Level != TrustLevel.System && exists)
                f.Add("No valid publisher signature");
            return f;
        }

        /// <summary>A hijacked browser shortcut opens a site or starts something else.</summary>
        public static List<string> ShortcutFlags(string target, string args, Func<string, string> realBrowserPath)
        {
            var f = new List<string>();
            var file = Path.GetFileName(target ?? "");
            // A target counts as a browser either by exact file name from Browsers, or by a
            // browser word anywhere in its name. "chrome_proxy.exe" matches only the second way,
            // which leaves browser null.
            bool isBrowser = Browsers.TryGetValue(file, out string browser)
                          || System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileNameWithoutExtension(target ?? ""), @"chrome|edge|firefox|brave|opera|browser", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!isBrowser) return f;

            // The web-address and script checks run on the arguments only. They are independent,
            // so a shortcut with both a URL and a .vbs gets both flags.
            if (System.Text.RegularExpressions.Regex.IsMatch(args ?? "", @"https?://|www\.", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) f.Add("Opens a website every time you start the browser");
            if (System.Text.RegularExpressions.Regex.IsMatch(args ?? "", @"\.(exe|bat|cmd|js|vbs)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) f.Add("Starts another program with the browser");
            // When browser is null the mismatch flag is always added, because the name only looks
            // like a browser. For a known browser the flag is added only when App Paths gives a
            // location and the full target path differs from it. With no App Paths entry, this
            // flag is never added.
            var real = browser == null ? null : realBrowserPath(file);
            if (browser == null || (real != null && !string.Equals(Path.GetFullPath(target), Path.GetFullPath(real), StringComparison.OrdinalIgnoreCase)))
                f.Add("Doesn't point to the real " + (browser ?? "browser"));
            return f;
        }

        // ---- scan ---------------------------------------------------------

        public List<PersistenceItem> Scan()
        {
            // When the "persistence" feature is off, Scan returns an empty list without touching
            // the system.
            var all = new List<PersistenceItem>();
            if (!FeatureFlags.IsOn("persistence")) return all;
            // Each reader appends straight to the shared list inside its own Try. A reader that
            // throws part-way keeps the rows it already added, and the remaining categories still
            // run. The order of these calls is the order rows appear in.
            Try(() => RunKeys(all));
            Try(() => StartupFolders(all));
            Try(() => Tasks(all));
            Try(() => Services(all));
            Try(() => Wmi(all));
            Try(() => Ifeo(all));
            Try(() => Winlogon(all));
            Try(() => AppInit(all));
            Try(() => ComHijacks(all));
            Try(() => BrowserHelpers(all));
            Try(() => ShellExtensions(all));
            Try(() => BrowserShortcuts(all));
            Try(() => OfficeAddins(all));
            return all;
        }

        /// <summary>
        /// Swallows every exception, including a cancellation raised through the watchdog token, so
        /// a cancelled walk ends that category quietly.
        /// </summary>
        static void Try(Action a) { try { a(); } catch { } }

        PersistenceItem Rate(PersistenceItem i)
        {
            // Fills in FilePath from the command line only when the reader did not set one, then
            // expands environment variables. "%ProgramFiles%\x\x.exe" is rated as the real path.
            if (string.IsNullOrEmpty(i.FilePath) && !string.IsNullOrEmpty(i.Command))
                i.FilePath = TrustRatingService.ExtractFilePath(i.Command);
            if (!string.IsNullOrEmpty(i.FilePath))
                i.FilePath = Environment.ExpandEnvironmentVariables(i.FilePath);
            // Rating order: the file when there is a path, otherwise the whole command line,
            // otherwise Unknown when there is no command either.
            var t = string.IsNullOrEmpty(i.FilePath) ? (i.Command == null ? new TrustResult { Level = TrustLevel.Unknown } : TrustRatingService.RateCommandLine(i.Command)) : Trust(i.FilePath);
            i.Trust = t.Level; i.Publisher = t.Publisher;
            // An Unknown item becomes Suspicious only if it has at least one flag other than the
            // publisher-signature one. Unknown with just "No valid publisher signature" stays
            // Unknown. The item is changed in place and also returned, so callers may ignore the
            // return value.
            if (i.Flags.Count > 0 && i.Trust == TrustLevel.Unknown && i.Flags.Any(f => !f.StartsWith("No valid publisher"))) i.Trust = TrustLevel.Suspicious;
            return i;
        }

        void RegValues(List<PersistenceItem> all, string category, string root, string key)
        {
            // Only values that come back as a string are listed. RegRoot, RegKey and RegValue are
            // recorded so Remove deletes just this value and leaves the key.
            foreach (var name in Registry.ValueNames(root, key))
                if (Registry.TryGet(root, key, name, out var v, out _) && v is string cmd)
                    all.Add(Rate(new PersistenceItem { Category = category, Name = name, Location = root + @"\" + key, Command = cmd, RegRoot = root, RegKey = key, RegValue = name }));
        }

        void RunKeys(List<PersistenceItem> all)
        {
            // Two hives times five keys gives ten locations. The WOW6432Node paths are also read
            // under HKCU.
            foreach (var root in new[] { "HKCU", "HKLM" })
                foreach (var key in new[] {
                    @"Software\Microsoft\Windows\CurrentVersion\Run",
                    @"Software\Microsoft\Windows\CurrentVersion\RunOnce",
                    @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
                    @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\RunOnce",
                    @"Software\Microsoft\Windows\CurrentVersion\Policies\Explorer\Run" })
                    RegValues(all, "Run keys", root, key);
        }

        void StartupFolders(List<PersistenceItem> all)
        {
            // Covers the per-user and all-users startup folders. A folder that does not exist is
            // skipped.
            foreach (var dir in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Startup), Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup) })
            {
                if (!Directory.Exists(dir)) continue;
                // desktop.ini is folder metadata, not something that runs, so it is left out.
                foreach (var f in Directory.GetFiles(dir).Where(x => !x.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
                {
                    // A .lnk row is rated on its target, but Location stays the shortcut file.
                    // Removal deletes the shortcut, not the program it points to. Any other file
                    // is its own command.
                    string cmd = f.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ? AutostartTargets.ShortcutTargetPublic(f) : f;
                    // For a .lnk, FilePath is set to the resolved target, so Rate does not try to
                    // extract a path from the command.
                    all.Add(Rate(new PersistenceItem { Category = "Startup folders", Name = Path.GetFileNameWithoutExtension(f), Location = f, Command = cmd, FilePath = cmd }));
                }
            }
        }

        void Tasks(List<PersistenceItem> all)
        {
            // Reads the task definition files directly from TasksFolder rather than asking the
            // scheduler. The walk gets a deadline of 60 seconds from now and the watchdog token.
            if (!Directory.Exists(TasksFolder)) return;
            foreach (var file in FileWalk.Files(TasksFolder, "*", true, "Persistence", Cancel, DateTime.UtcNow.AddSeconds(60), 12).Select(fi => fi.FullName))
            {
                // The try is per file, so a file that is not valid XML, or has no root, drops only
                // that task.
                try
                {
                    var doc = System.Xml.Linq.XDocument.Load(file);
                    var ns = doc.Root.GetDefaultNamespace();
                    // Hidden is true only when Settings/Hidden holds the text "true", in any case.
                    bool hidden = string.Equals((string)doc.Root.Element(ns + "Settings")?.Element(ns + "Hidden"), "true", StringComparison.OrdinalIgnoreCase);
                    // termar is the file's path relative to TasksFolder with forward slashes. For
                    // "...\System32\Tasks\Microsoft\Foo" it is "/Microsoft/Foo", giving Name
                    // "Microsoft/Foo" and TaskName "\Microsoft\Foo". This relies on every walked
                    // file starting with TasksFolder exactly.
                    var termar = file.Substring(TasksFolder.Length).Replace('\\', '/');
                    // One row per Exec action, so a task with two actions yields two rows that
                    // share the same TaskName. Removing either one deletes the whole task.
                    foreach (var e in doc.Descendants(ns + "Exec"))
                    {
                        // The command is expanded before TaskFlags runs, so the Temp/AppData test
                        // sees the real folder rather than "%TEMP%".
                        var cmd = Environment.ExpandEnvironmentVariables(((string)e.Element(ns + "Command") ?? "").Trim());
                        var args = (string)e.Element(ns + "Arguments") ?? "";
                        var item = new PersistenceItem
                        {
                            Category = "Scheduled tasks",
                            Name = termar.TrimStart('/'),
                            Location = "Task Scheduler" + termar.Replace('/', '\\'),
                            Command = cmd + (args.Length > 0 ? " " + args : ""),
                            FilePath = cmd.Trim('"'),
                            TaskName = termar.Replace('/', '\\'),
                        };
                        item.Flags.AddRange(TaskFlags(cmd, args, hidden));
                        all.Add(Rate(item));
                    }
                }
                catch { }
            }
        }

        void Services(List<PersistenceItem> all)
        {
            // The subkey names come from the real registry, not the Registry property, so a
            // substituted registry does not change which services are listed.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            foreach (var name in key?.GetSubKeyNames() ?? new string[0])
            {
                using var sub = key.OpenSubKey(name);
                var img = sub?.GetValue("ImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                // A missing Start defaults to 4 and so is skipped like a disabled service. A
                // missing Type defaults to 0, which counts as a service rather than a driver.
                int type = Convert.ToInt32(sub?.GetValue("Type") ?? 0), start = Convert.ToInt32(sub?.GetValue("Start") ?? 4);
                if (string.IsNullOrEmpty(img) || start == 4) continue; // disabled services are harmless

                // Any of the two lowest Type bits set puts the entry under "Drivers". All other
                // entries go under "Services".
                bool driver = (type & 3) != 0;
                var exe = NormalizeServicePath(img);
                // A service running out of the Windows folder is the norm. Only the unusual
                // locations are interesting, so ordinary Windows services never show up here.
                if (exe.ToLowerInvariant().StartsWith(WinDir + "\\") && !InTempOrAppData(exe)) continue;

                // Trust is computed once and reused for both the flags and the row. An entry with
                // no flags that is Safe or System is dropped.
                var t = Trust(exe);
                var flags = ServiceFlags(exe, t);
                if (flags.Count == 0 && (t.Level == TrustLevel.Safe || t.Level == TrustLevel.System)) continue;

                string display = sub.GetValue("DisplayName") as string ?? name;
                // A resource-style name such as "@%SystemRoot%\x.dll,-100;My Service" is cut to
                // the text after the last ';', giving "My Service". Without a ';', the raw string
                // is shown.
                if (display.StartsWith("@") && display.Contains(";")) display = display.Substring(display.LastIndexOf(';') + 1);
                var item = new PersistenceItem
                {
                    Category = driver ? "Drivers" : "Services",
                    Name = display,
                    Location = @"HKLM\SYSTEM\CurrentControlSet\Services\" + name,
                    Command = img, FilePath = exe, ServiceName = name, Flags = flags,
                };
                // Service rows bypass Rate, so trust is applied here. The Suspicious rule mirrors
                // Rate's, excluding the "No valid" signature flag.
                item.Trust = t.Level; item.Publisher = t.Publisher;
                if (item.Flags.Any(f => !f.StartsWith("No valid")) && item.Trust == TrustLevel.Unknown) item.Trust = TrustLevel.Suspicious;
                all.Add(item);
            }
        }

        public static string NormalizeServicePath(string img)
        {
            // img must be non-null, because Trim would throw. Services checks this before calling.
            var s = Environment.ExpandEnvironmentVariables(img.Trim());
            // "\SystemRoot\System32\drivers\x.sys" becomes the Windows folder plus
            // "System32\drivers\x.sys". A leading "\??\" prefix is dropped, so "\??\C:\d\x.sys"
            // becomes "C:\d\x.sys". A relative "system32\..." is placed under the Windows folder.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"^\\SystemRoot\\", Environment.GetFolderPath(Environment.SpecialFolder.Windows) + "\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            s = System.Text.RegularExpressions.Regex.Replace(s, @"^\\\?\?\\", "");
            if (s.StartsWith(@"system32\", StringComparison.OrdinalIgnoreCase)) s = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), s);
            // Strips arguments through ExtractFilePath. When it finds no path, the normalised
            // string is used whole.
            return TrustRatingService.ExtractFilePath(s) ?? s;
        }

        void Wmi(List<PersistenceItem> all)
        {
            // Each tuple is (consumer name, consumer class, what it runs).
            foreach (var consumer in WmiConsumers())
            {
                string name = consumer.Item1, cls = consumer.Item2, detail = consumer.Item3;
                var item = new PersistenceItem
                {
                    Category = "WMI", Name = name, Location = "root\\subscription " + cls, Command = detail,
                    WmiPath = cls + ".Name=\"" + name + "\"",
                    Note = cls == "ActiveScriptEventConsumer" ? Loc.T("Engine.Persistence.WmiScript") : Loc.T("Engine.Persistence.WmiProgram"),
                };
                var low = (detail ?? "").ToLowerInvariant();
                // Works on the lowercased detail. "powershell -enc ..." matches "-enc" followed by
                // whitespace, and "iex" matches only as a whole word, so a word that merely
                // contains it does not.
                if (System.Text.RegularExpressions.Regex.IsMatch(low, @"-e(nc|ncodedcommand)?\s|frombase64string|downloadstring|invoke-expression|\biex\b|https?://|mshta|regsvr32\s+/i:"))
                    item.Flags.Add("What it runs looks like malware (hidden or downloaded code)");
                if (InTempOrAppData(detail)) item.Flags.Add("Runs from Temp/AppData");
                // Rate runs first to fill in the trust level and publisher. Then any flag,
                // including ones Rate would overlook, makes a non-Safe, non-System consumer
                // Suspicious.
                Rate(item);
                if (item.Flags.Count > 0 && item.Trust != TrustLevel.Safe && item.Trust != TrustLevel.System) item.Trust = TrustLevel.Suspicious;
                all.Add(item);
            }
        }

        static List<Tuple<string, string, string>> ReadWmiConsumers()
        {
            var r = new List<Tuple<string, string, string>>();
            // Each class has its own try, so a failing query for one class still leaves the other
            // class's rows.
            foreach (var cls in new[] { "CommandLineEventConsumer", "ActiveScriptEventConsumer" })
            {
                try
                {
                    // A null query result is treated as no rows.
                    foreach (var row in global::Services.Utils.Wmi.Query(@"root\subscription", "SELECT * FROM " + cls) ?? new List<Dictionary<string, object>>())
                    {
                        // Microsoft's own consumers look identical; only show ones someone configured.
                        var name = global::Services.Utils.Wmi.Val(row, "Name") as string;
                        if (name == "SCM Event Log Consumer") continue;
                        string detail;
                        if (cls == "CommandLineEventConsumer")
                            detail = global::Services.Utils.Wmi.Val(row, "CommandLineTemplate") as string ?? global::Services.Utils.Wmi.Val(row, "ExecutablePath") as string;
                        else
                        {
                            // Script consumers show the inline script text, falling back to the
                            // script file name. The "script: " prefix counts toward the
                            // 300-character cap, so a 1000-character script keeps its first 292
                            // characters.
                            var shown = "script: " + (global::Services.Utils.Wmi.Val(row, "ScriptText") as string ?? global::Services.Utils.Wmi.Val(row, "ScriptFileName") as string ?? "");
                            detail = shown.Substring(0, Math.Min(300, shown.Length));
                        }
                        r.Add(Tuple.Create(name, cls, detail));
                    }
                }
                catch { }
            }
            return r;
        }

        void Ifeo(List<PersistenceItem> all)
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options");
            // Only subkeys with a non-blank string Debugger value become rows. RegValue "Debugger"
            // makes removal delete that value and leave the subkey.
            foreach (var name in key?.GetSubKeyNames() ?? new string[0])
            {
                if (Registry.TryGet("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + name, "Debugger", out var v, out _) && v is string dbg && !string.IsNullOrWhiteSpace(dbg))
                {
                    var it = new PersistenceItem { Category = "Image File Execution Options", Name = name, Location = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + name, Command = dbg, RegRoot = "HKLM", RegKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + name, RegValue = "Debugger" };
                    it.Flags.Add("Runs something else whenever " + name + " starts"); all.Add(Rate(it));
                }
            }
            using var key2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SilentProcessExit");
            // Same pattern for SilentProcessExit. A non-blank MonitorProcess gives a row, and
            // removal deletes only that value.
            foreach (var name in key2?.GetSubKeyNames() ?? new string[0])
            {
                if (Registry.TryGet("HKLM", @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SilentProcessExit\" + name, "MonitorProcess", out var v2, out _) && v2 is string m && !string.IsNullOrWhiteSpace(m))
                {
                    var it = new PersistenceItem { Category = "Image File Execution Options", Name = Loc.F("Engine.Persistence.ExitMonitor", name), Location = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\SilentProcessExit\" + name, Command = m, RegRoot = "HKLM", RegKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\SilentProcessExit\" + name, RegValue = "MonitorProcess" };
                    it.Flags.Add("Runs something whenever " + name + " closes"); all.Add(Rate(it));
                }
            }
        }

        void Winlogon(List<PersistenceItem> all)
        {
            const string wk = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
            // HKLM and HKCU are checked separately, so a change in both gives two rows.
            foreach (var root in new[] { "HKLM", "HKCU" })
            {
                // After trimming, "explorer", "explorer.exe" and "explorer.exe," pass, in any
                // case. Anything else, including extra programs after a comma, becomes a row.
                if (Registry.TryGet(root, wk, "Shell", out var shell, out _) && shell is string ss && !System.Text.RegularExpressions.Regex.IsMatch(ss.Trim(), @"^explorer(\.exe)?,?$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    var it = new PersistenceItem { Category = "Winlogon", Name = "Shell", Location = root + @"\" + wk, Command = ss, RegRoot = root, RegKey = wk, RegValue = "Shell" };
                    it.Flags.Add("Windows starts something other than (or besides) Explorer at sign-in"); all.Add(Rate(it));
                }
                if (Registry.TryGet(root, wk, "Userinit", out var userinit, out _) && userinit is string u && !System.Text.RegularExpressions.Regex.IsMatch(u.Trim().TrimEnd(','), @"^[a-z]:\\windows\\system32\\userinit\.exe$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    var it = new PersistenceItem { Category = "Winlogon", Name = "Userinit", Location = root + @"\" + wk, Command = u, RegRoot = root, RegKey = wk, RegValue = "Userinit" };
                    it.Flags.Add("Something extra runs at every sign-in"); all.Add(Rate(it));
                }
            }
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(wk + @"\Notify");
            // Each Notify subkey with a DllName becomes a whole-key row. A bare DLL name is placed
            // under System32. RegKeyTree is set instead of RegKey, which is what routes removal to
            // IsKeyRegistration.
            foreach (var name in key?.GetSubKeyNames() ?? new string[0])
            {
                using var sub = key.OpenSubKey(name);
                var dll = sub?.GetValue("DllName") as string;
                if (string.IsNullOrEmpty(dll)) continue;
                all.Add(Rate(new PersistenceItem { Category = "Winlogon", Name = "Notify: " + name, Location = @"HKLM\" + wk + @"\Notify\" + name, Command = dll, FilePath = dll.Contains(@"\") ? dll : Path.Combine(Sys32, dll), RegRoot = "HKLM", RegKeyTree = wk + @"\Notify\" + name }));
            }
        }

        void AppInit(List<PersistenceItem> all)
        {
            // Reads both the native and WOW6432Node views of the Windows key.
            foreach (var view in new[] { @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows", @"SOFTWARE\WOW6432Node\Microsoft\Windows NT\CurrentVersion\Windows" })
            {
                if (Registry.TryGet("HKLM", view, "AppInit_DLLs", out var dlls, out _) && !string.IsNullOrWhiteSpace(dlls as string))
                {
                    // Convert.ToInt32 accepts a DWORD 1 or the string "1". Any other value, or a
                    // missing one, leaves enabled false.
                    bool enabled = Registry.TryGet("HKLM", view, "LoadAppInit_DLLs", out var en, out _) && Convert.ToInt32(en) == 1;
                    // The list is split on commas and spaces, so "a.dll,b.dll c.dll" gives three
                    // rows. Only an enabled list adds the load flag, so the other rows rely on
                    // Rate alone.
                    foreach (var d in ((string)dlls).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var it = new PersistenceItem { Category = "AppInit / AppCert DLLs", Name = Path.GetFileName(d), Location = @"HKLM\" + view + @" AppInit_DLLs", Command = d, FilePath = d, RegRoot = "HKLM", RegKey = view, RegValue = "AppInit_DLLs" };
                        if (enabled) it.Flags.Add("Loaded into every program that shows a window");
                        all.Add(Rate(it));
                    }
                }
            }
            // Every AppCertDlls value gets a row and the flag, whatever its trust. Rate can still
            // mark it Safe or System.
            foreach (var v in Registry.ValueNames("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\AppCertDlls"))
            {
                if (!Registry.TryGet("HKLM", @"SYSTEM\CurrentControlSet\Control\Session Manager\AppCertDlls", v, out var d, out _)) continue;
                var it = new PersistenceItem { Category = "AppInit / AppCert DLLs", Name = v, Location = @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\AppCertDlls", Command = d as string, FilePath = d as string, RegRoot = "HKLM", RegKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\AppCertDlls", RegValue = v };
                it.Flags.Add("Loaded whenever a program starts another program"); all.Add(Rate(it));
            }
        }

        // A per-user COM registration is reported only where it overrides a machine-wide
        // registration (HKLM\Software\Classes) of the same class with a different server.
        void ComHijacks(List<PersistenceItem> all)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID");
            // For each per-user CLSID, both server kinds are checked. Only the default value ("")
            // of the server subkey is compared.
            foreach (var sub in key?.GetSubKeyNames() ?? new string[0])
            foreach (var leaf in new[] { "InprocServer32", "LocalServer32" })
            {
                if (!Registry.TryGet("HKCU", @"Software\Classes\CLSID\" + sub + "\\" + leaf, "", out var userVal, out _) || !(userVal is string s) || string.IsNullOrWhiteSpace(s)) continue;
                if (!Registry.TryGet("HKLM", @"SOFTWARE\Classes\CLSID\" + sub + "\\" + leaf, "", out var sysVal, out _)) continue; // your own registration, not a hijack
                // Both sides are expanded before comparing, so "%SystemRoot%\x.dll" and
                // "C:\Windows\x.dll" count as the same server and are not reported.
                if (string.Equals(Environment.ExpandEnvironmentVariables(s), Environment.ExpandEnvironmentVariables(sysVal as string ?? ""), StringComparison.OrdinalIgnoreCase)) continue;

                var it = new PersistenceItem { Category = "COM hijacks", Name = sub, Location = @"HKCU\Software\Classes\CLSID\" + sub + "\\" + leaf, Command = s, RegRoot = "HKCU", RegKey = @"Software\Classes\CLSID\" + sub + "\\" + leaf, RegValue = "" };
                it.Flags.Add("Replaces a Windows component for your account (" + (sysVal as string) + ")");
                Rate(it);
                // An unrated hijack is treated as Suspicious. Only rows that are not Safe or
                // System are kept, unlike most readers, which keep all rows.
                if (it.Trust == TrustLevel.Unknown) it.Trust = TrustLevel.Suspicious;
                if (it.Trust != TrustLevel.Safe && it.Trust != TrustLevel.System) all.Add(it);
            }
        }

        string ClsidServer(string clsid)
        {
            // HKCU is tried first, so a per-user registration wins over the machine-wide one.
            // Returns null when neither has an InprocServer32 default value.
            foreach (var root in new[] { "HKCU", "HKLM" })
                if (Registry.TryGet(root, (root == "HKCU" ? @"Software\Classes\CLSID\" : @"SOFTWARE\Classes\CLSID\") + clsid + @"\InprocServer32", "", out var v, out _))
                    return v as string;
            return null;
        }

        /// <summary>
        /// These two keys also bound what IsKeyRegistration allows Remove to delete for browser
        /// helpers.
        /// </summary>
        const string BhoKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";
        const string BhoKey32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Explorer\Browser Helper Objects";

        void BrowserHelpers(List<PersistenceItem> all)
        {
            foreach (var bhkey in new[] { BhoKey, BhoKey32 })
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(bhkey))
                foreach (var clsid in key?.GetSubKeyNames() ?? new string[0])
                {
                    // The CLSID's server DLL is rated. RegKeyTree points at the BHO registration
                    // subkey, so removal deletes that subkey, not the COM class itself.
                    var server = ClsidServer(clsid);
                    var it = Rate(new PersistenceItem { Category = "Browser helpers", Name = clsid, Location = @"HKLM\" + bhkey + @"\" + clsid, Command = server, FilePath = server, RegRoot = "HKLM", RegKeyTree = bhkey + @"\" + clsid });
                    if (it.Trust != TrustLevel.Safe && it.Trust != TrustLevel.System) all.Add(it);
                }
        }

        void ShellExtensions(List<PersistenceItem> all)
        {
            // Entries already marked Off are skipped, so a handler that removal has blocked no
            // longer appears.
            foreach (var m in ShellMenu.Read(Tree, null, null, null, false))
            {
                if (m.Off) continue;
                // Rebuilds a readable location from the hive, the 32-bit flag and the first file
                // type only. A handler registered for several types shows just one.
                var loc = m.Root + (m.Root == "HKLM" ? (m.Is32 ? @"\SOFTWARE\WOW6432Node\Classes\" : @"\SOFTWARE\Classes\") : @"\Software\Classes\")
                        + (m.Types.FirstOrDefault()) + @"\shellex\ContextMenuHandlers\" + m.KeyName;
                // Clsid is stored because removal blocks the handler by CLSID instead of deleting
                // its keys.
                var it = Rate(new PersistenceItem { Category = "Shell extensions", Name = m.KeyName, Location = loc, Command = m.File, FilePath = m.File, Clsid = m.Clsid });
                if (m.FileMissing) it.Note = "The file it points to is missing (program uninstalled)";
                if (it.Trust != TrustLevel.Safe && it.Trust != TrustLevel.System) all.Add(it);
            }
        }

        /// <summary>
        /// Reuses the Registry property when it also implements IRegistryTree, so ShellMenu and
        /// OfficeAddins read through the same substitute. Otherwise a new real tree is made on
        /// every access.
        /// </summary>
        IRegistryTree Tree => Registry as IRegistryTree ?? new RealRegistryTree();

        void BrowserShortcuts(List<PersistenceItem> all)
        {
            var folders = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar"),
            }.Where(PathProbe.DirectoryExists);

            // Walks each existing folder recursively for .lnk files, with a deadline of 60 seconds
            // from now per folder and the watchdog token.
            foreach (var lnk in folders.SelectMany(f => FileWalk.Files(f, "*.lnk", true, "Persistence", Cancel, DateTime.UtcNow.AddSeconds(60), 8)).Select(fi => fi.FullName))
            {
                if (!ReadShortcut(lnk, out var target, out var args) || string.IsNullOrEmpty(target)) continue;
                var flags = ShortcutFlags(target, args, RealBrowserPath);
                // Only shortcuts with at least one flag become rows.
                if (flags.Count == 0) continue;
                var it = new PersistenceItem { Category = "Browser shortcuts", Name = Path.GetFileNameWithoutExtension(lnk), Location = lnk, Command = "\"" + target + "\" " + args, FilePath = target, Flags = flags };
                // Rate still fills in the trust level and publisher, but every flagged shortcut is
                // then forced to Suspicious, whatever its signature.
                Rate(it); it.Trust = TrustLevel.Suspicious;
                all.Add(it);
            }
        }

        static bool ReadShortcut(string lnk, out string target, out string args)
        {
            target = args = null;
            // Any failure, including a missing WScript.Shell, returns false with both outputs
            // null, and the shortcut is skipped.
            try { var r = ShortcutReader(lnk); target = r.Item1; args = r.Item2; return true; } catch { return false; }
        }

        void OfficeAddins(List<PersistenceItem> all)
        {
            // Registry add-ins are kept only when untrusted, with a non-empty file that does not
            // start with "http". Remove deletes the file at FilePath for every Office add-in row,
            // including ones found through the registry.
            foreach (var a in global::Services.StartupManager.OfficeAddins.Read(Tree, null))
            {
                var file = a.File;
                var it = Rate(new PersistenceItem { Category = "Office add-ins", Name = a.App + ": " + a.ProgId, Location = a.Root + @"\" + a.Key, Command = file, FilePath = file });
                if (it.Trust != TrustLevel.Safe && it.Trust != TrustLevel.System && !string.IsNullOrEmpty(file) && !file.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    all.Add(it);
            }
            // Every file in the per-user Word STARTUP and Excel XLSTART folders becomes a
            // candidate, kept only when not Safe or System.
            foreach (var dir in new[] { @"Microsoft\Word\STARTUP", @"Microsoft\Excel\XLSTART" }.Select(x => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), x))
                                                                                              .Where(Directory.Exists))
                foreach (var f in Directory.GetFiles(dir))
                {
                    var it = Rate(new PersistenceItem { Category = "Office add-ins", Name = Path.GetFileName(f), Location = f, Command = f, FilePath = f });
                    if (it.Trust != TrustLevel.Safe && it.Trust != TrustLevel.System) all.Add(it);
                }
        }

        // ---- removal ------------------------------------------------------

        /// <summary>Remove one thing, saving enough to put it back.</summary>
        public FixResult RemoveChecked(PersistenceItem i, RescueCenter rescue)
        {
            // The checks run in order. A null item fails. An item with no removal branch needs the
            // user. Remove returning false fails. Access errors map to NeedsAdmin, and any other
            // exception carries its message.
            if (i == null) return FixResult.Not(CleanSkipReason.Failed, null);
            if (!HasRemoval(i)) return FixResult.Not(CleanSkipReason.NeedsYou, Loc.T("Engine.Clean.ManualRemoval"));
            try { if (!Remove(i, rescue)) return FixResult.Not(CleanSkipReason.Failed, null); }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                { return FixResult.Not(CleanSkipReason.NeedsAdmin, null); }
            catch (Exception ex) { return FixResult.Not(CleanSkipReason.Failed, ex.Message); }
            // The first argument is true only when StillThere returns false. A null result, which
            // WMI rows always give, counts as not confirmed.
            return FixResult.From(StillThere(i) == false, Loc.T("Engine.Clean.StillThere"));
        }

        /// <summary>Whether <see cref="Remove"/> knows how to take this row away.</summary>
        public static bool HasRemoval(PersistenceItem i) => i != null && (
            i.RegKey != null || i.TaskName != null || i.ServiceName != null || i.WmiPath != null
            || i.Category == "Browser shortcuts" || i.Category == "Startup folders" || i.Category == "Office add-ins"
            || IsKeyRegistration(i) || IsShellExtension(i));

        /// <summary>Whole registry key registrations rather than single values.</summary>
        public static bool IsKeyRegistration(PersistenceItem i) => i != null && i.RegKeyTree != null && i.RegKey == null && string.Equals(i.RegRoot, "HKLM", StringComparison.OrdinalIgnoreCase)
            && (i.Category == "Winlogon" && i.RegKeyTree.StartsWith(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\Notify\", StringComparison.OrdinalIgnoreCase)
             || i.Category == "Browser helpers" && (i.RegKeyTree.StartsWith(BhoKey + @"\", StringComparison.OrdinalIgnoreCase) || i.RegKeyTree.StartsWith(BhoKey32 + @"\", StringComparison.OrdinalIgnoreCase)))
            && i.RegKeyTree.IndexOf("..", StringComparison.Ordinal) < 0 && i.RegKeyTree.Split('\\').Last().Length > 0;

        /// <summary>
        /// Requires a braced 8-4-4-4-12 hex GUID. A Clsid without braces, or one that is null,
        /// makes the row non-removable, so it is never written into the Blocked keys.
        /// </summary>
        public static bool IsShellExtension(PersistenceItem i) =>
            i != null && i.Category == "Shell extensions" && System.Text.RegularExpressions.Regex.IsMatch(i.Clsid ?? "", @"^\{[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}\}$");

        /// <summary>
        /// A location under WOW6432Node gets both the native and the 32-bit Blocked keys. Any other
        /// location gets only the native one.
        /// </summary>
        static string[] BlockedKeys(PersistenceItem i) => (i.Location ?? "").IndexOf(@"\WOW6432Node\", StringComparison.OrdinalIgnoreCase) < 0
            ? new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked" }
            : new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked" };

        /// <summary>The AppInit_DLLs list without the given DLL, joined with commas.</summary>
        static string AppInitRest(string list, string dll) =>
            string.Join(",", list.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(x => !string.Equals(x, dll, StringComparison.OrdinalIgnoreCase)));

        /// <summary>Whether the item is still active; null when that can't be told.</summary>
        internal bool? StillThere(PersistenceItem i)
        {
            try
            {
                // Key registrations are still there while the key exists.
                if (IsKeyRegistration(i)) return KeyExists(i.RegRoot, i.RegKeyTree);
                // A shell extension counts as gone only when its CLSID is present as a value in
                // every Blocked key that applies.
                if (IsShellExtension(i)) return !BlockedKeys(i).All(b => Registry.TryGet("HKLM", b, i.Clsid, out _, out _));
                if (i.RegKey != null)
                {
                    var ex = Registry.TryGet(i.RegRoot, i.RegKey, i.RegValue, out var v, out _);
                    // These can't be deleted or a machine stops working — they're repaired instead.
                    if (i.Category == "Winlogon" && i.RegValue == "Shell") return !ex || !string.Equals(Convert.ToString(v), "explorer.exe", StringComparison.OrdinalIgnoreCase);
                    if (i.Category == "Winlogon" && i.RegValue == "Userinit") return !ex || Convert.ToString(v).IndexOf("userinit.exe", StringComparison.OrdinalIgnoreCase) < 0 || Convert.ToString(v).Split(',').Count(s => s.Trim().Length > 0) != 1;
                    if (i.Category == "AppInit / AppCert DLLs" && i.RegValue == "AppInit_DLLs") return ex && v is string l && l.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(i.Command, StringComparer.OrdinalIgnoreCase);
                    return ex;
                }
                // schtasks exits with 0 when the task exists.
                if (i.TaskName != null) return Run("schtasks.exe", "/Query /TN \"" + i.TaskName + "\"") == 0;
                // A service counts as gone once Start reads 4. A missing Start value counts as
                // still there.
                if (i.ServiceName != null) return !Registry.TryGet("HKLM", @"SYSTEM\CurrentControlSet\Services\" + i.ServiceName, "Start", out var st, out _) || Convert.ToInt32(st) != 4;
                // WMI rows are not re-queried, so their state is reported as unknown.
                if (i.WmiPath != null) return null;
                // File rows check the same file Remove deletes: FilePath for Office add-ins and
                // Location for the others.
                return File.Exists(i.Category == "Office add-ins" ? i.FilePath : i.Location);
            }
            catch { return null; }
        }

        public bool Remove(PersistenceItem i, RescueCenter rescue)
        {
            // t is null when no rescue centre is given. The branches that can't be undone still
            // run without it, while key registrations and shell extensions refuse to act.
            var t = rescue?.Begin("Startup", RescueTitle.Of("Engine.Rescue.PersistenceRemoved", RescueTitle.TokenLower(i.Category), i.Name));
            if (t != null && !string.IsNullOrEmpty(i.FilePath)) t.Entry.RelatedFile = i.FilePath;
            try
            {
                if (IsKeyRegistration(i))
                {
                    // Nothing is deleted unless the key exists and a non-empty export was written
                    // first. On any failure the transaction is discarded and t is set to null, so
                    // the finally does not commit it.
                    if (t == null || !KeyExists(i.RegRoot, i.RegKeyTree)) { t?.Discard(); t = null; return false; }
                    var backupFile = Path.Combine(t.Folder, "key.reg");
                    Directory.CreateDirectory(t.Folder);
                    bool exported;
                    try { exported = ExportKey(i.RegRoot, i.RegKeyTree, backupFile); } catch { exported = false; }
                    if (!exported) { t.Discard(); t = null; return false; }
                    // The undo step re-imports the exported file into the 64-bit view, the same
                    // view the export read.
                    t.UndoCommand("reg.exe", "import \"" + backupFile + "\" /reg:64", "Registry key " + i.RegRoot + @"\" + i.RegKeyTree);
                    if (!string.IsNullOrEmpty(i.FilePath)) t.Note(i.Category + " " + i.Name + ": " + i.FilePath);
                    DeleteKey(i.RegRoot, i.RegKeyTree); return true;
                }
                if (IsShellExtension(i))
                {
                    if (t == null) return false;
                    // The handler's keys are left alone. Each Blocked key's old value for the
                    // CLSID is backed up, then the CLSID is written there with the row's name as
                    // data.
                    foreach (var blocked in BlockedKeys(i)) { t.BackupRegistryValue("HKLM", blocked, i.Clsid); Registry.Set("HKLM", blocked, i.Clsid, i.Name ?? "", RegistryValueKind.String); }
                    t.Wrote(); return true;
                }
                if (i.RegKey != null)
                {
                    // The old value is backed up before any change. Shell is reset to explorer.exe
                    // and Userinit to the lowercased System32 userinit.exe path plus a trailing
                    // comma, the form StillThere accepts. An AppInit_DLLs list drops only this
                    // row's DLL and is deleted once empty. Every other value is deleted.
                    t?.BackupRegistryValue(i.RegRoot, i.RegKey, i.RegValue);
                    if (i.Category == "Winlogon" && i.RegValue == "Shell") Registry.Set(i.RegRoot, i.RegKey, "Shell", "explorer.exe", RegistryValueKind.String);
                    else if (i.Category == "Winlogon" && i.RegValue == "Userinit") Registry.Set(i.RegRoot, i.RegKey, "Userinit", Path.Combine(Sys32, "userinit.exe") + ",", RegistryValueKind.String);
                    else if (i.Category == "AppInit / AppCert DLLs" && i.RegValue == "AppInit_DLLs" && Registry.TryGet(i.RegRoot, i.RegKey, i.RegValue, out var cur, out _) && cur is string list && AppInitRest(list, i.Command).Length > 0)
                        Registry.Set(i.RegRoot, i.RegKey, i.RegValue, AppInitRest(list, i.Command), RegistryValueKind.String);
                    else Registry.Delete(i.RegRoot, i.RegKey, i.RegValue);
                    t?.Wrote(); return true;
                }
                if (i.TaskName != null)
                {
                    string backup = null;
                    if (t != null)
                    {
                        string xml = null;
                        try { xml = TaskXml(i.TaskName); } catch { }
                        // The task XML is saved as UTF-16 under files\<step count>_task.xml. The
                        // count prefix keeps several task backups in one transaction from
                        // overwriting each other.
                        if (!string.IsNullOrEmpty(xml)) { backup = Path.Combine("files", t.Entry.Steps.Count + "_task.xml"); Directory.CreateDirectory(Path.Combine(t.Folder, "files")); File.WriteAllText(Path.Combine(t.Folder, backup), xml, System.Text.Encoding.Unicode); }
                    }
                    // A failed delete discards the transaction and reports failure.
                    if (Run("schtasks.exe", "/Delete /TN \"" + i.TaskName + "\" /F") != 0) { t?.Discard(); return false; }
                    // The undo step is recorded only after the delete succeeded and a backup
                    // exists. It recreates the task from the saved XML under the same name.
                    if (t != null && backup != null) t.UndoCommand("schtasks.exe", "/Create /TN \"" + i.TaskName + "\" /XML \"" + Path.Combine(t.Folder, backup) + "\" /F", "Task " + i.TaskName);
                    return true;
                }
                if (i.ServiceName != null)
                {
                    var k = @"SYSTEM\CurrentControlSet\Services\" + i.ServiceName;
                    t?.BackupRegistryValue("HKLM", k, "Start");
                    // Only Start is changed, to 4. StillThere treats that value as removed.
                    Registry.Set("HKLM", k, "Start", 4, RegistryValueKind.DWord);
                    t?.Wrote();
                    return true; // disabled, not deleted: some services are needed, and you can turn them back on
                }
                if (i.WmiPath != null)
                {
                    // The note is written before deleting. The consumer's definition is not saved,
                    // so nothing can rebuild it.
                    t?.Note("WMI consumer " + i.Name + " removed (" + i.Command + "). It can't be put back automatically.");
                    return DeleteWmi(i.WmiPath);
                }
                if (i.Category == "Browser shortcuts" || i.Category == "Startup folders" || i.Category == "Office add-ins")
                {
                    var f = i.Category == "Office add-ins" ? i.FilePath : i.Location;
                    // A file that is already missing returns false without touching the rescue
                    // entry.
                    if (!File.Exists(f)) return false;
                    t?.BackupFile(f); File.Delete(f);
                    return true;
                }
                return false;
            }
            finally { t?.Commit(); }
        }

        /// <summary>
        /// All value-level registry reads and writes go through this property. The subkey
        /// enumerations in Services, Ifeo, Winlogon Notify, ComHijacks and BrowserHelpers open the
        /// real registry directly.
        /// </summary>
        public IRegistryAccess Registry { get; set; } = new RealRegistry();
        /// <summary>
        /// Used by Rate for file paths and by Services directly. It must not return null, because
        /// both read the result's Level at once.
        /// </summary>
        public Func<string, TrustResult> Trust { get; set; } = TrustRatingService.GetTrustRating;
        /// <summary>
        /// Tasks both walks this folder and cuts its length off each file path to form task names.
        /// </summary>
        public string TasksFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Tasks");
        public Func<string, string> TaskXml { get; set; } = RegisteredTaskXml;
        /// <summary>
        /// Replaceable source of (name, class, detail) tuples for the WMI reader.
        /// </summary>
        public Func<List<Tuple<string, string, string>>> WmiConsumers { get; set; } = ReadWmiConsumers;

        public Func<string, string> RealBrowserPath { get; set; } = exe =>
        {
            // Reads the default value of the browser's App Paths key, HKLM before HKCU, with
            // quotes trimmed. Returns null when neither hive has it.
            foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
            using (var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
            {
                var v = k?.GetValue(null) as string;
                if (v != null) return v.Trim('"');
            }
            return null;
        };

        /// <summary>
        /// Static and shared by every instance. Returns TargetPath and Arguments, and the shell
        /// object is released in the finally whether or not reading succeeds.
        /// </summary>
        public static Func<string, Tuple<string, string>> ShortcutReader = lnk =>
        {
            // No COM reference: late binding keeps the project buildable on any machine.
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            try { dynamic sc = shell.CreateShortcut(lnk); return Tuple.Create((string)sc.TargetPath, (string)sc.Arguments); }
            finally { System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell); }
        };

        public Func<string, string, int> Run { get; set; } = (exe, args) =>
        {
            // Runs without a window and returns the exit code. After the 60-second wait, reading
            // ExitCode on a process that has not exited throws. StillThere turns that into null,
            // and RemoveChecked reports it as a failure.
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi);
            p.WaitForExit(60000);
            return p.ExitCode;
        };

        public Func<string, bool> DeleteWmi { get; set; } = path =>
        {
            // Builds the full path root\subscription:Class.Name="name". Delete throws on failure,
            // so when this returns, it returns true.
            using var o = new System.Management.ManagementObject(@"root\subscription:" + path);
            o.Delete();
            return true;
        };

        public Func<string, string, bool> KeyExists { get; set; } = (root, key) =>
        {
            using var b = RealRegistry.Base(root);
            // Opens read-only, so checking for the key needs no write access.
            using var k = b.OpenSubKey(key, writable: false);
            return k != null;
        };

        public Func<string, string, string, bool> ExportKey { get; set; } = (root, key, file) =>
        {
            // Refuses any argument containing a quote, since the command line wraps each argument
            // in quotes.
            if ((root ?? "").Contains("\"") || (key ?? "").Contains("\"") || (file ?? "").Contains("\"")) return false;
            // /y overwrites an existing file, and /reg:64 reads the 64-bit view, matching the
            // import used for undo.
            var psi = new System.Diagnostics.ProcessStartInfo("reg.exe", "export \"" + root + @"\" + key + "\" \"" + file + "\" /y /reg:64") { CreateNoWindow = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi);
            if (p == null || !p.WaitForExit(30000)) return false;
            // Success needs a finished process within 30 seconds, exit code 0, and a non-empty
            // file on disk.
            return p.ExitCode == 0 && File.Exists(file) && new FileInfo(file).Length > 0;
        };

        public Action<string, string> DeleteKey { get; set; } = (root, key) =>
        {
            using var b = RealRegistry.Base(root);
            // Removes the whole subtree. A key that is already gone does not throw.
            b.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
        };
    }
}
