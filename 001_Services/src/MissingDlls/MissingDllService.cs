/*
 * Builds a list of programs whose imported DLLs cannot be found, and attaches a suggested fix to
 * each one. Candidate executables come from autostart targets and Start Menu shortcuts
 * (ServiceCandidates or DefaultCandidates). Scan adds program paths taken from recent crash and
 * popup entries in the event logs, found through ReadLoggedFailures and ParseEvent. For each
 * executable, ReadImports parses the PE import table and MissingImports keeps the names CanResolve
 * cannot find on disk; results are cached in a JSON file keyed by path and write time. Make then
 * turns each missing DLL into a MissingDll whose fix FixFor picks from the DLL name and FixLabel
 * describes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Newtonsoft.Json;
using Services.Antispyware;
using Services.Utils;

namespace Services.MissingDlls
{
    /// <summary>
    /// The usual "x.dll is missing from your computer" errors are rarely the DLL's
    /// fault — the program was built expecting a runtime (Visual C++, .NET) or even
    /// a third-party DLL that simply was never installed.
    /// </summary>
    public static class MissingDllService
    {
        /// <summary>
        /// Result of ReadImports. Imports holds the DLL names in import-table order and may contain
        /// duplicates, which MissingImports later removes.
        /// </summary>
        public class PeInfo
        {
            public int Bitness;
            public List<string> Imports = new List<string>();
        }
        /// <summary>
        /// Which shortcuts the scan looks at: the shared Start Menu and the Start Menu of
        /// every real user profile listed in the registry, plus the autostart targets.
        /// A service runs under its own profile, so the interactive users' Start Menus
        /// are found through the profile list instead of SpecialFolder.StartMenu.
        /// </summary>
        public static List<string> ServiceCandidates()
        {
            // The all-users Start Menu is always included, so if the registry read below fails the
            // scan still covers it plus the autostart targets.
            var roots = new List<string> { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) };
            try
            {
                // The 64-bit registry view is opened explicitly so that a 32-bit process sees the
                // same ProfileList as a 64-bit one.
                using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var profiles = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
                    foreach (var sid in profiles?.GetSubKeyNames() ?? new string[0])
                    {
                        // Only SIDs with the S-1-5-21- prefix are kept; these belong to local and
                        // domain user accounts. Built-in service profiles such as LocalSystem are
                        // skipped.
                        if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) continue;
                        using (var key = profiles.OpenSubKey(sid))
                        {
                            // ProfileImagePath may hold variables such as %SystemDrive%, so it is
                            // expanded. A missing value becomes an empty string and adds no root.
                            var path = Environment.ExpandEnvironmentVariables(key?.GetValue("ProfileImagePath") as string ?? "");
                            if (path.Length > 0) roots.Add(System.IO.Path.Combine(path, @"AppData\Roaming\Microsoft\Windows\Start Menu"));
                        }
                    }
            }
            catch (Exception) { }
            // Empty roots are dropped and duplicates are removed case-insensitively, so a profile
            // listed twice is walked only once.
            return Candidates(roots.Where(r => !string.IsNullOrEmpty(r)).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Used outside the service context: it covers the current process's own Start Menu plus
        /// the shared one, without the profile-list lookup.
        /// </summary>
        public static List<string> DefaultCandidates() =>
            Candidates(new[] { Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                               Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) });

        /// <summary>
        /// Starts from AutostartTargets.Get(false) and adds every existing .exe that a .lnk under
        /// the given roots points to. Because the set ignores case, a target reached from several
        /// shortcuts or from an autostart entry appears once. Each root is walked inside its own
        /// try, so one unreadable root does not stop the others.
        /// </summary>
        private static List<string> Candidates(System.Collections.Generic.IEnumerable<string> startMenus)
        {
            var set = new HashSet<string>(AutostartTargets.Get(false), StringComparer.OrdinalIgnoreCase);
            foreach (var sm in startMenus)
                try
                {
                    // Uses the watchdog's token when a scan is running, so cancelling the scan
                    // stops both the file walk and the per-shortcut loop.
                    var ct = ScanWatchdog.Current?.Token ?? System.Threading.CancellationToken.None;
                    TimeSpan timeout = ScanWatchdog.Limits.Item("shellLink");
                    // Searches recursively for shortcuts, with a deadline 60 seconds from now;
                    // only full paths are passed on.
                    foreach (var lnk in FileWalk.Files(sm, "*.lnk", true, "Missing DLLs", ct, DateTime.UtcNow.AddSeconds(60), 12).Select(f => f.FullName))
                    {
                        if (ct.IsCancellationRequested) break;
                        // Each shortcut is resolved under Bounded.Run with the shellLink time
                        // limit, so a shortcut that hangs while resolving cannot block the walk.
                        var t = Bounded.Run(() => AutostartTargets.ShortcutTargetPublic(lnk), timeout, ct, null, "shell:" + lnk);
                        // Shortcuts to documents, folders or URLs, and null or empty targets, are
                        // ignored; only existing .exe targets become candidates.
                        if (!string.IsNullOrEmpty(t) && t.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && PathProbe.FileExists(t))
                            set.Add(t);
                    }
                }
                catch (Exception) { }
            return set.ToList();
        }

        /// <summary>
        /// Parses just enough of a PE file to get the machine type and the DLL names in the import
        /// directory. Any read past the end throws and is caught, so a truncated or malformed file
        /// yields null instead of an exception. A valid file without an import table yields a
        /// PeInfo with no imports.
        /// </summary>
        public static PeInfo ReadImports(string path)
        {
            try
            {
                // Sharing ReadWrite and Delete lets the file be read while its program is running
                // or being updated.
                using (var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new BinaryReader(f))
                {
                    // A DOS header is 64 bytes long and starts with the MZ signature; anything
                    // shorter or different is not treated as an executable.
                    if (f.Length < 0x40 || r.ReadUInt16() != 0x5A4D) return null;
                    // The 32-bit value at 0x3C is e_lfanew, the file offset of the PE signature.
                    f.Position = 0x3C;
                    int peOffset = r.ReadInt32();
                    // The offset must be positive and leave room for the 4-byte signature and the
                    // 20-byte file header.
                    if (peOffset <= 0 || peOffset > f.Length - 24) return null;
                    f.Position = peOffset;
                    // Checks the PE signature, the bytes P, E, 0, 0, read as a little-endian uint.
                    if (r.ReadUInt32() != 0x00004550) return null;
                    ushort machine = r.ReadUInt16();
                    ushort sections = r.ReadUInt16();
                    f.Position += 12;                       // time, symtab, nsyms
                    ushort optSize = r.ReadUInt16();
                    f.Position += 2;                        // characteristics
                    // The optional header starts right after the 20-byte file header, and its size
                    // (optSize) tells where the section table begins.
                    long optStart = f.Position;
                    // Magic 0x20B marks PE32+. In PE32+ the data directories start 16 bytes later
                    // than in PE32 (offset 112 instead of 96) because ImageBase and the stack and
                    // heap sizes are 8 bytes wide.
                    bool pe64 = r.ReadUInt16() == 0x20B;
                    var info = new PeInfo { Bitness = machine == 0x14C ? 32 : 64 };
                    long dirTable = optStart + (pe64 ? 112 : 96);
                    f.Position = dirTable + 8;              // DataDirectory[1] = import table
                    // Each data directory entry is an RVA followed by a size; the size is read and
                    // discarded.
                    uint importRva = r.ReadUInt32(); r.ReadUInt32();
                    // An import RVA of 0 means there is no import table, so the PeInfo is returned
                    // with an empty Imports list.
                    if (importRva == 0) return info;
                    long secStart = optStart + optSize;
                    var secs = new List<Tuple<uint, uint, uint>>();   // va, size, raw
                    // Each 40-byte section header starts with an 8-byte name, followed by
                    // VirtualSize, VirtualAddress, SizeOfRawData and PointerToRawData in that
                    // order.
                    for (int i = 0; i < sections; i++)
                    {
                        f.Position = secStart + i * 40 + 8;
                        uint vsize = r.ReadUInt32(), va = r.ReadUInt32(), rsize = r.ReadUInt32(), raw = r.ReadUInt32();
                        // The larger of the virtual and raw sizes is used as the section's extent,
                        // so an RVA still matches when one of the two sizes is zero.
                        secs.Add(Tuple.Create(va, Math.Max(vsize, rsize), raw));
                    }
                    // Maps an RVA to a file offset through the section whose range contains it, or
                    // returns -1 if none does. Example: for a section at VA 0x2000 with raw offset
                    // 0x600, RVA 0x2150 maps to 0x750.
                    Func<uint, long> rva2off = rva =>
                    {
                        foreach (var s in secs)
                            if (rva >= s.Item1 && rva < s.Item1 + s.Item2) return rva - s.Item1 + s.Item3;
                        return -1;
                    };
                    long desc = rva2off(importRva);
                    // Import descriptors are 20 bytes each. The loop stops at the first descriptor
                    // whose Name RVA (at offset 12) is zero, or after 1024 descriptors. If the
                    // table's start cannot be mapped (-1), the loop never runs.
                    for (int guard = 0; desc > 0 && guard < 1024; guard++, desc += 20)
                    {
                        f.Position = desc + 12;
                        uint nameRva = r.ReadUInt32();
                        if (nameRva == 0) break;
                        long nameOff = rva2off(nameRva);
                        // A name RVA outside every section is skipped, and the walk moves on to
                        // the next descriptor.
                        if (nameOff < 0) continue;
                        f.Position = nameOff;
                        var sb = new StringBuilder();
                        int c;
                        while ((c = f.ReadByte()) > 0 && sb.Length < 260) sb.Append((char)c);
                        info.Imports.Add(sb.ToString());
                    }
                    return info;
                }
            }
            catch (Exception) { return null; }
        }

        // DLLs that ship with every Windows install.
        private static readonly HashSet<string> WindowsDlls = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "kernel32.dll", "user32.dll", "gdi32.dll", "advapi32.dll", "shell32.dll", "ole32.dll", "oleaut32.dll",
            "comctl32.dll", "comdlg32.dll", "ws2_32.dll", "winmm.dll", "version.dll", "shlwapi.dll", "crypt32.dll",
            "wininet.dll", "winhttp.dll", "setupapi.dll", "imm32.dll", "uxtheme.dll", "dwmapi.dll", "dbghelp.dll",
            "psapi.dll", "iphlpapi.dll", "netapi32.dll", "secur32.dll", "rpcrt4.dll", "msvcrt.dll", "ntdll.dll",
            "d3d9.dll", "d3d11.dll", "dxgi.dll", "opengl32.dll", "msimg32.dll", "winspool.drv", "bcrypt.dll",
            "userenv.dll", "wtsapi32.dll", "powrprof.dll", "mpr.dll", "hid.dll", "dinput8.dll", "dsound.dll",
            "xinput1_4.dll", "xinput9_1_0.dll", "d3d12.dll", "d2d1.dll", "dwrite.dll", "mfplat.dll", "mf.dll",
            "propsys.dll", "urlmon.dll", "wintrust.dll", "cfgmgr32.dll",
        };

        /// <summary>
        /// Follows the LoadLibrary search order: the program's own folder (and its
        /// manifest subfolders), System32 or SysWOW64, System, Windows, PATH, and
        /// WinSxS for the 2005/2008 runtimes. Programs that keep their runtime DLLs
        /// in their own folder are therefore not reported.
        /// </summary>
        public static bool CanResolve(string dll, string appFolder, int bitness)
        {
            // API-set names (api-ms-win-*, ext-ms-*) are resolved by the loader rather than found
            // as files, so they count as found without a disk check.
            string name = dll.ToLowerInvariant();
            if (name.StartsWith("api-ms-win-") || name.StartsWith("ext-ms-")) return true;

            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit program on 64-bit Windows loads from SysWOW64. A 64-bit program, or any
            // program on 32-bit Windows, loads from the real System32.
            string sys32 = Environment.Is64BitOperatingSystem && bitness == 32
                ? Path.Combine(winDir, "SysWOW64")
                : RealSystem32();
            var dirs = new List<string> { appFolder, sys32, Path.Combine(winDir, "System"), winDir };
            try
            {
                // A subfolder is searched only if it holds at least one .manifest file. An
                // unreadable program folder simply adds no subfolders.
                if (!string.IsNullOrEmpty(appFolder) && Directory.Exists(appFolder))
                    foreach (var sub in Directory.GetDirectories(appFolder))
                        if (Directory.EnumerateFiles(sub, "*.manifest").Any()) dirs.Add(sub);
            }
            catch (Exception) { }
            // Empty PATH segments, such as one left by a trailing semicolon, are dropped.
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(';').Where(p => !string.IsNullOrWhiteSpace(p)));
            // Each directory is expanded first, so a PATH entry like %SystemRoot%\System32 is
            // honoured. Each check has its own try, so an entry with invalid characters skips only
            // that entry.
            foreach (var d in dirs)
                try { if (File.Exists(Path.Combine(Environment.ExpandEnvironmentVariables(d), dll))) return true; }
                catch (Exception) { }
            // Only the 2005 and 2008 runtimes (msvcr, msvcp and mfc with 80 or 90) are looked up
            // in WinSxS. Example: msvcr90.dll for a 32-bit program is searched for in folders
            // matching x86_microsoft.vc90.*.
            if (Regex.IsMatch(name, @"^(msvc[pr]|mfc)(80|90)"))
            {
                string arch = bitness == 32 ? "x86" : "amd64";
                try
                {
                    foreach (var dir in Directory.GetDirectories(Path.Combine(winDir, "WinSxS"),
                        arch + "_microsoft.vc" + (name.Contains("80") ? "80" : "90") + ".*"))
                        if (File.Exists(Path.Combine(dir, dll))) return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        /// <summary>
        /// Returns the distinct imports that CanResolve cannot find for the executable's folder and
        /// bitness. A blocked or unparsable file gives an empty list and leaves bitness at the
        /// default 64, the same output as a program with nothing missing.
        /// </summary>
        public static List<string> MissingImports(string exePath, out int bitness)
        {
            bitness = 64;
            if (PathProbe.Blocked(exePath)) return new List<string>();
            var info = ReadImports(exePath);
            if (info == null) return new List<string>();
            bitness = info.Bitness;
            var folder = Path.GetDirectoryName(exePath);
            // Copied into a local because an out parameter cannot be captured by the lambda below.
            int bits = bitness;
            return info.Imports.Where(i => !CanResolve(i, folder, bits)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// One event-log finding. Dll is null when the event names only the crashing program. Count
        /// is 1 and Last is the event time for a single event; after grouping they become the total
        /// count and the latest time.
        /// </summary>
        public class LoggedFailure
        {
            public string Program, ProgramPath, Dll;
            public int Count;
            public DateTime Last;
        }

        /// <summary>
        /// Pure classifier over one event's extracted text — no Event Log access.
        /// </summary>
        public static LoggedFailure ParseEvent(int id, string provider, IList<string> props, string message, DateTime when)
        {
            message = message ?? "";
            // First case: a message in English or German that names the DLL. Example: "app.exe -
            // System Error: The code execution cannot proceed because foo.dll was not found" gives
            // Dll foo.dll. The lazy match takes the shortest token that ends in .dll.
            var missing = Regex.Match(message, @"(?:because|weil)\s+(\S+?\.dll)\s+(?:was not found|nicht gefunden)", RegexOptions.IgnoreCase);
            if (missing.Success)
            {
                // The program is read from the start of the message up to the first .exe, stopping
                // at any line break or colon. If there is no match, Program and ProgramPath stay
                // null.
                var prog = Regex.Match(message, @"^([^\r\n:]+\.exe)", RegexOptions.IgnoreCase);
                return new LoggedFailure { Dll = missing.Groups[1].Value,
                    Program = prog.Success ? Path.GetFileName(prog.Groups[1].Value.Trim()) : null,
                    ProgramPath = prog.Success ? prog.Groups[1].Value.Trim() : null,
                    Count = 1, Last = when };
            }
            // Application Error 1000, exception code 0xc0000135 (STATUS_DLL_NOT_FOUND).
            // The event does not name the DLL; Properties[6] is the exception code,
            // [0] the program and [10] its path.
            if (id == 1000 && props != null && props.Count > 10 &&
                (props[6] ?? "").ToLowerInvariant().Contains("c0000135"))
                return new LoggedFailure { Program = props[0], ProgramPath = props[10], Dll = null, Count = 1, Last = when };
            // Third case: a SideBySide entry about a missing VC CRT or MFC assembly. Example:
            // Microsoft.VC90.CRT gives ver "90" and Dll msvcr90.dll, so FixFor later picks the
            // 2008 runtime; an MFC assembly is also reported as an msvcr name.
            var sxs = Regex.Match(message, @"Dependent Assembly Microsoft\.(VC\d+)\.(CRT|MFC)", RegexOptions.IgnoreCase);
            if (provider == "SideBySide" && sxs.Success)
            {
                // The program path is the first .exe after "for", with an optional opening quote.
                var path = Regex.Match(message, @"for ""?([^""]+?\.exe)", RegexOptions.IgnoreCase);
                string ver = sxs.Groups[1].Value.Substring(2);
                return new LoggedFailure { Dll = "msvcr" + ver + ".dll", ProgramPath = path.Success ? path.Groups[1].Value : null,
                    Program = path.Success ? Path.GetFileName(path.Groups[1].Value) : null, Count = 1, Last = when };
            }
            // Any other event is not a missing-DLL failure; the caller drops it.
            return null;
        }

        /// <summary>
        /// Reads Application Error (1000, which names the program) and SideBySide entries
        /// from the Application log, and Application Popup (26) from the System log, over
        /// the last <paramref name="days"/> days, grouped by program and DLL.
        /// </summary>
        public static List<LoggedFailure> ReadLoggedFailures(int days = 30)
        {
            var list = new List<LoggedFailure>();
            // The window is passed to timediff in milliseconds. 30 days is 2,592,000,000 ms, which
            // is too large for an int.
            long ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            foreach (var src in new[]
            {
                Tuple.Create("Application", "*[System[((EventID=1000 and Provider[@Name='Application Error']) or Provider[@Name='SideBySide']) and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]"),
                Tuple.Create("System",      "*[System[Provider[@Name='Application Popup'] and EventID=26 and TimeCreated[timediff(@SystemTime) <= " + ms + "]]]"),
            })
                // The reading stands in its own method, so a machine without the event log reader
                // ends in this catch like any other failed read.
                try { ReadLog(src.Item1, src.Item2, list); }
                catch (Exception) { }
            // The grouping key is the lower-cased path (or program name) plus the DLL, e.g.
            // "c:\app\a.exe|msvcp140.dll"; events with no DLL group under a key ending in "|".
            // Each group keeps its first entry's names, the number of events and the latest time.
            return list.GroupBy(f => ((f.ProgramPath ?? f.Program ?? "") + "|" + f.Dll).ToLowerInvariant())
                .Select(g => new LoggedFailure { Program = g.First().Program, ProgramPath = g.First().ProgramPath,
                    Dll = g.First().Dll, Count = g.Count(), Last = g.Max(x => x.Last) })
                .ToList();
        }

        private static void ReadLog(string log, string query, List<LoggedFailure> list)
        {
            // ReverseDirection reads the newest entries first, so the 2000-record cap
            // below keeps the most recent ones from each log.
            var q = new EventLogQuery(log, PathType.LogName, query) { ReverseDirection = true };
            using (var rd = new EventLogReader(q))
            {
                EventRecord ev;
                int n = 0;
                while (n++ < 2000 && (ev = rd.ReadEvent()) != null)
                    using (ev)
                    {
                        string msg = null;
                        // If FormatDescription fails or returns null, the joined property
                        // values are used as the text the regexes search.
                        try { msg = ev.FormatDescription(); } catch (Exception) { }
                        var props = new List<string>();
                        foreach (var p in ev.Properties) props.Add(p.Value?.ToString() ?? "");
                        if (msg == null) msg = string.Join(" ", props);
                        // A record without a creation time gets DateTime.MinValue.
                        var hit = ParseEvent(ev.Id, ev.ProviderName, props, msg, ev.TimeCreated ?? DateTime.MinValue);
                        if (hit != null) list.Add(hit);
                    }
            }
        }

        /// <summary>
        /// Merges the candidates with logged program paths and checks each executable's imports
        /// once, using the cache when path and write time match. It emits one MissingDll per
        /// missing import. Logged failures whose program no longer exists are added at the end so
        /// they are still reported.
        /// </summary>
        public static List<MissingDll> Scan(IEnumerable<string> candidates, int days = 30)
        {
            var results = new List<MissingDll>();
            var logged = ReadLoggedFailures(days);

            var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in candidates ?? Enumerable.Empty<string>())
                if (PathProbe.FileExists(e) && !IsCloudOnlyFile(e)) files.Add(e);
            foreach (var l in logged)
                if (!string.IsNullOrEmpty(l.ProgramPath) && PathProbe.FileExists(l.ProgramPath) && !IsCloudOnlyFile(l.ProgramPath)) files.Add(l.ProgramPath);

            var cache = LoadCache(); bool dirty = false;
            var ct = ScanWatchdog.Current?.Token ?? System.Threading.CancellationToken.None;
            foreach (var exe in files)
            {
                if (ct.IsCancellationRequested) break;
                // Heartbeat failures are ignored, so a watchdog problem never stops the scan.
                try { ScanWatchdog.Current?.Heartbeat(exe); } catch (Exception) { }

                int bits; List<string> missing;
                string key;
                // The key includes the last write time, so an updated executable misses the cache
                // and is parsed again. A file whose time cannot be read is skipped.
                try { key = exe.ToLowerInvariant() + "|" + File.GetLastWriteTimeUtc(exe).Ticks; }
                catch (Exception) { continue; }
                CacheEntry hit;
                if (cache.TryGetValue(key, out hit)) { missing = hit.Missing; bits = hit.Bitness; }
                else
                {
                    // A failure here skips the file without caching it, so it is tried again on
                    // the next scan.
                    try { missing = MissingImports(exe, out bits); }
                    catch (Exception) { continue; }
                    if (missing.Count == 0 && !PathProbe.Blocked(exe) && ReadImports(exe) == null) continue;
                    cache[key] = new CacheEntry { Missing = missing, Bitness = bits };
                    dirty = true;
                }
                // A cached result may be stale: check it again against this machine's
                // current DLL search paths.
                if (missing.Count > 0 && hit != null)
                {
                    // hit is non-null only when the result came from the cache, so a freshly
                    // computed list is not resolved twice.
                    var folder = Path.GetDirectoryName(exe);
                    int bitsLocal = bits;
                    missing = missing.Where(d => !CanResolve(d, folder, bitsLocal)).ToList();
                }
                foreach (var dll in missing)
                {
                    // An event matches when its path equals the executable and it either names
                    // this DLL or names none (Application Error 1000). So a single crash event
                    // marks every missing import of that program as logged.
                    var l = logged.FirstOrDefault(x =>
                        string.Equals(x.ProgramPath, exe, StringComparison.OrdinalIgnoreCase) &&
                        (x.Dll == null || string.Equals(x.Dll, dll, StringComparison.OrdinalIgnoreCase)));
                    // Source is "logged", with the event count and last time, when an event
                    // matched; otherwise it is "check", with zero and no date.
                    results.Add(Make(exe, dll, bits, l != null ? "logged" : "check", l != null ? l.Count : 0, l != null ? (DateTime?)l.Last : null));
                }
            }
            // The cache is written only when at least one new entry was added.
            if (dirty) SaveCache(cache);

            // The DLL test runs against all results, not per program, so a logged DLL already
            // reported for any program is not added again. Only events whose program path is empty
            // or gone are added here, with bitness taken as 64; existing programs were already
            // scanned above.
            foreach (var l in logged.Where(l => l.Dll != null && !results.Any(r => string.Equals(r.Dll, l.Dll, StringComparison.OrdinalIgnoreCase))))
                if (string.IsNullOrEmpty(l.ProgramPath) || !PathProbe.FileExists(l.ProgramPath))
                    results.Add(Make(l.ProgramPath ?? l.Program, l.Dll, 64, "logged", l.Count, l.Last));
            return results;
        }

        // Cloud-only placeholders are skipped, so the scan never triggers a download;
        // a file whose attributes cannot be read is treated the same way.
        private static bool IsCloudOnlyFile(string path)
        {
            try { return Utils.FileWalk.IsCloudOnly(File.GetAttributes(path)); }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Cached outcome for one executable, stored in a JSON dictionary keyed by lower-cased path
        /// and write ticks.
        /// </summary>
        public class CacheEntry
        {
            public int Bitness { get; set; }
            public List<string> Missing { get; set; } = new List<string>();
        }

        /// <summary>
        /// Lives under local application data, which belongs to whichever account runs the process.
        /// </summary>
        public static string CachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpyZooka", "dllcheck-cache.json");

        private static Dictionary<string, CacheEntry> LoadCache()
        {
            // A missing, unreadable or corrupt file, or a JSON null, yields an empty cache, so
            // every executable is parsed again.
            try { if (File.Exists(CachePath)) return JsonConvert.DeserializeObject<Dictionary<string, CacheEntry>>(File.ReadAllText(CachePath)) ?? new Dictionary<string, CacheEntry>(); }
            catch (Exception) { }
            return new Dictionary<string, CacheEntry>();
        }

        private static void SaveCache(Dictionary<string, CacheEntry> cache)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
                // Caps the file at 5000 entries by dropping the first ones enumerated. Only the
                // trimmed copy is written; the caller's dictionary is unchanged, and write
                // failures are swallowed.
                if (cache.Count > 5000) cache = cache.Skip(cache.Count - 5000).ToDictionary(k => k.Key, v => v.Value);
                File.WriteAllText(CachePath, JsonConvert.SerializeObject(cache));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds one result row. The display name is the file's version-info description, falling
        /// back to the file name without its extension; for a logged entry with neither path nor
        /// name it is an empty string.
        /// </summary>
        private static MissingDll Make(string exe, string dll, int bits, string source, int count, DateTime? last)
        {
            string program = null;
            try
            {
                // File.Exists guards against logged programs that are gone or are given only as
                // bare names.
                if (File.Exists(exe))
                {
                    var fv = FileVersionInfo.GetVersionInfo(exe);
                    program = fv.FileDescription;
                }
            }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(program)) program = Path.GetFileNameWithoutExtension(exe ?? "");
            var f = FixFor(dll, exe);
            return new MissingDll { Program = program, ProgramPath = exe, Dll = dll, Bitness = bits,
                Source = source, Count = count, LastSeen = last, Fix = f, FixLabel = FixLabel(f, bits, program) };
        }

        // The real System32, also when a 32-bit process runs on 64-bit Windows.
        private static string RealSystem32()
        {
            string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64; the
            // Sysnative alias reaches the 64-bit System32 instead.
            return Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
                ? Path.Combine(winDir, "Sysnative") : Path.Combine(winDir, "System32");
        }

        /// <summary>
        /// Which of Microsoft's fixes applies, decided from the DLL's name alone.
        /// </summary>
        public static DllFixKind FixFor(string dll, string programPath)
        {
            // A null name is treated as empty, which matches no pattern and ends as ProgramRepair.
            string n = (dll ?? "").ToLowerInvariant();
            // Runtime DLL names consist of a family prefix, version digits, an optional _n suffix
            // and letter suffixes. Examples: msvcp140_1.dll and vcruntime140d.dll give 140, and
            // mfc100u.dll gives 100. A version with no case below, such as 71, falls through to
            // the later checks.
            var m = Regex.Match(n, @"^(msvcp|msvcr|vcruntime|concrt|vcomp|mfc|mfcm|vccorlib|vcamp)(\d+)(_\d+)?[a-z]*\.dll$");
            if (m.Success)
                switch (m.Groups[2].Value)
                {
                    case "140": return DllFixKind.VcRedist2015_2022;
                    case "120": return DllFixKind.VcRedist2013;
                    case "110": return DllFixKind.VcRedist2012;
                    case "100": return DllFixKind.VcRedist2010;
                    case "90":  return DllFixKind.VcRedist2008;
                    case "80":  return DllFixKind.VcRedist2005;
                }
            // Matches DirectX SDK redistributable names. xinput1_4 and d3dcompiler_47 are outside
            // these ranges; xinput1_4 is in WindowsDlls and so gets a Windows repair.
            if (Regex.IsMatch(n, @"^(d3dx9_\d+|d3dx10(_\d+)?|d3dx11_\d+|xinput1_[1-3]|xaudio2_[0-7]|x3daudio1_\d+|d3dcompiler_(3[3-9]|4[0-3])|xapofx1_\d+)\.dll$"))
                return DllFixKind.DirectX;
            // The .NET Framework shim and the .NET host and runtime DLLs.
            if (Regex.IsMatch(n, @"^(mscoree|hostfxr|hostpolicy|coreclr|clrjit)\.dll$"))
                return DllFixKind.DotNet;
            // A Windows DLL gets a Windows repair; any other DLL belongs to the program.
            return IsWindowsDllName(n) ? DllFixKind.WindowsRepair : DllFixKind.ProgramRepair;
        }

        private static bool IsWindowsDllName(string d)
        {
            return WindowsDlls.Contains(d);
        }

        /// <summary>
        /// Turns a fix kind into label text, with the architecture taken from the program's
        /// bitness. Example: a 32-bit program missing msvcp140.dll gets "Install Microsoft Visual
        /// C++ 2015–2022 (x86)". A null program name falls back to "the program".
        /// </summary>
        public static string FixLabel(DllFixKind fix, int bitness, string program)
        {
            string arch = bitness == 32 ? "x86" : "x64";
            switch (fix)
            {
                case DllFixKind.VcRedist2015_2022: return "Install Microsoft Visual C++ 2015–2022 (" + arch + ")";
                case DllFixKind.VcRedist2013:      return "Install Microsoft Visual C++ 2013 (" + arch + ")";
                case DllFixKind.VcRedist2012:      return "Install Microsoft Visual C++ 2012 (" + arch + ")";
                case DllFixKind.VcRedist2010:      return "Install Microsoft Visual C++ 2010 (" + arch + ")";
                case DllFixKind.VcRedist2008:      return "Install Microsoft Visual C++ 2008 (" + arch + ")";
                case DllFixKind.VcRedist2005:      return "Install Microsoft Visual C++ 2005 (" + arch + ")";
                case DllFixKind.DirectX:           return "Install DirectX End-User Runtime";
                case DllFixKind.DotNet:            return "Install the .NET runtime this program needs";
                case DllFixKind.WindowsRepair:     return "Windows Repair";
                default:                           return "Repair " + (program ?? "the program");
            }
        }
    }
}
