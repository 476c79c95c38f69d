/*
 * Finds and removes cleanable items in two passes: Scan runs each enabled CleanItemDef's Find
 * against a CleanEnv and collects CleanTarget records without changing anything, then Clean sends
 * each checked target, by its Kind, to a routine that deletes files, registry values, PATH
 * entries, database rows or text, or runs a system action. All machine access goes through
 * CleanEnv, so the same rules can run against MemoryRegistry and supplied delegates instead of the
 * real machine. Every routine adds to one shared CleanReport, and Clean turns the change in its
 * totals across each target into that target's TargetResult. A RescueTransaction, when given,
 * receives backups before anything changes for items marked Undo, and a note for the others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Services.Browsers;
using Services.Rescue;
using Services.Utils;

namespace Services.Cleaning
{
    /// <summary>The folders a clean looks in; Current() gives the real ones of this machine.</summary>
    public sealed class CleanRoots
    {
        /// <summary>
        /// Filled by Current; a new instance leaves them for the caller to set.
        /// </summary>
        public string Local = "", Roaming = "", LocalLow = "", ProgramData = "", Windows = "", UserProfile = "", Temp = "", SystemDrive = "";

        public static CleanRoots Current()
        {
            Func<Environment.SpecialFolder, string> f = Environment.GetFolderPath;
            var local = f(Environment.SpecialFolder.LocalApplicationData);
            // LocalLow is taken as a sibling of Local: for C:\Users\a\AppData\Local the trailing
            // backslash is trimmed, the parent AppData is found and LocalLow is appended, giving
            // C:\Users\a\AppData\LocalLow; a Local with no parent is used as the base itself.
            // SystemDrive is the root of the Windows folder, such as C:\.
            return new CleanRoots
            {
                Local = local,
                Roaming = f(Environment.SpecialFolder.ApplicationData),
                LocalLow = Path.Combine(Path.GetDirectoryName(local.TrimEnd('\\')) ?? local, "LocalLow"),
                ProgramData = f(Environment.SpecialFolder.CommonApplicationData),
                Windows = f(Environment.SpecialFolder.Windows),
                UserProfile = f(Environment.SpecialFolder.UserProfile),
                Temp = Path.GetTempPath(),
                SystemDrive = Path.GetPathRoot(f(Environment.SpecialFolder.Windows)) ?? "",
            };
        }

        /// <summary>
        /// Hands over only the two roots the browser catalog takes, read at call time, so a later
        /// change to this instance is not seen by the returned object.
        /// </summary>
        public BrowserCatalog.Roots Browser() => new BrowserCatalog.Roots { Local = Local, Roaming = Roaming };
    }

    /// <summary>The real registry, reopened for writing and deleting.</summary>
    public sealed class RealCleanRegistry : RealRegistry, ICleanRegistry
    {
        /// <summary>
        /// Any failure, including a missing key, gives an empty list rather than an exception, so
        /// scanning an absent hive or key just finds nothing.
        /// </summary>
        public IEnumerable<string> SubKeyNames(string root, string key)
        {
            try { using (var hive = Base(root)) using (var k = hive.OpenSubKey(key)) return k == null ? new string[0] : k.GetSubKeyNames(); }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>
        /// A key that cannot be opened for any reason reports as absent.
        /// </summary>
        public bool KeyExists(string root, string key)
        {
            try { using (var hive = Base(root)) using (var k = hive.OpenSubKey(key)) return k != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Deletes only a key that exists and has no values and no subkeys; the handle used for the
        /// check is closed before the delete. Unlike the readers above it does not catch, so errors
        /// reach the caller, which in CleanRegistry ignores them.
        /// </summary>
        public void DeleteKeyIfEmpty(string root, string key)
        {
            using (var hive = Base(root))
            {
                using (var k = hive.OpenSubKey(key)) { if (k == null || k.ValueCount > 0 || k.SubKeyCount > 0) return; }
                hive.DeleteSubKey(key, throwOnMissingSubKey: false);
            }
        }
    }

    /// <summary>A registry held in memory, which lets every Find be run against a known set of keys.</summary>
    public sealed class MemoryRegistry : ICleanRegistry
    {
        /// <summary>
        /// Keys are full paths such as HKCU\Software\A, each mapping value names (the default value
        /// under the empty name) to the value and its kind; both levels compare case-insensitively,
        /// like the real registry.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, KeyValuePair<object, RegistryValueKind>>> _keys =
            new Dictionary<string, Dictionary<string, KeyValuePair<object, RegistryValueKind>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Surrounding backslashes are trimmed and null counts as empty, so root HKCU with key
        /// \Software\A\ and with key Software\A both give the entry HKCU\Software\A.
        /// </summary>
        static string P(string root, string key) => root + "\\" + (key ?? "").Trim('\\');

        public void Put(string root, string key, string name, object value, RegistryValueKind kind = RegistryValueKind.String) => Set(root, key, name, value, kind);
        /// <summary>
        /// Creates an empty key only if absent, so existing values survive a repeat call.
        /// </summary>
        public void AddKey(string root, string key)
        {
            var p = P(root, key);
            if (!_keys.ContainsKey(p)) _keys[p] = new Dictionary<string, KeyValuePair<object, RegistryValueKind>>(StringComparer.OrdinalIgnoreCase);
        }
        public object Value(string root, string key, string name)
        {
            object v; RegistryValueKind k;
            return TryGet(root, key, name, out v, out k) ? v : null;
        }

        /// <summary>
        /// A missing key or value name sets value to null and kind to Unknown and returns false; a
        /// null name means the default value.
        /// </summary>
        public bool TryGet(string root, string key, string name, out object value, out RegistryValueKind kind)
        {
            value = null; kind = RegistryValueKind.Unknown;
            Dictionary<string, KeyValuePair<object, RegistryValueKind>> k;
            if (!_keys.TryGetValue(P(root, key), out k) || !k.ContainsKey(name ?? "")) return false;
            value = k[name ?? ""].Key; kind = k[name ?? ""].Value; return true;
        }

        /// <summary>
        /// Every ancestor key is created first: key Software\A\B adds Software, Software\A and
        /// Software\A\B before the value is stored, so SubKeyNames of Software then lists A.
        /// </summary>
        public void Set(string root, string key, string name, object value, RegistryValueKind kind)
        {
            var parts = (key ?? "").Trim('\\').Split('\\');
            for (var i = 1; i <= parts.Length; i++) AddKey(root, string.Join("\\", parts.Take(i)));
            _keys[P(root, key)][name ?? ""] = new KeyValuePair<object, RegistryValueKind>(value, kind);
        }

        /// <summary>
        /// Removing a value never removes its key, even when it was the last one; that is left to
        /// DeleteKeyIfEmpty.
        /// </summary>
        public void Delete(string root, string key, string name)
        {
            Dictionary<string, KeyValuePair<object, RegistryValueKind>> k;
            if (_keys.TryGetValue(P(root, key), out k)) k.Remove(name ?? "");
        }

        public IEnumerable<string> ValueNames(string root, string key)
        {
            Dictionary<string, KeyValuePair<object, RegistryValueKind>> k;
            return _keys.TryGetValue(P(root, key), out k) ? k.Keys.ToList() : new List<string>();
        }

        /// <summary>
        /// Returns only direct children: under key Software, the entry HKCU\Software\A is listed as
        /// A, while HKCU\Software\A\B is skipped because another backslash follows the prefix.
        /// </summary>
        public IEnumerable<string> SubKeyNames(string root, string key)
        {
            var p = P(root, key) + "\\";
            return _keys.Keys.Where(x => x.StartsWith(p, StringComparison.OrdinalIgnoreCase) && x.IndexOf('\\', p.Length) < 0)
                .Select(x => x.Substring(p.Length)).ToList();
        }

        public bool KeyExists(string root, string key) => _keys.ContainsKey(P(root, key));

        /// <summary>
        /// Same rule as the real registry version: the key goes only when it has no values and no
        /// child keys.
        /// </summary>
        public void DeleteKeyIfEmpty(string root, string key)
        {
            var p = P(root, key);
            if (_keys.ContainsKey(p) && _keys[p].Count == 0 && !SubKeyNames(root, key).Any()) _keys.Remove(p);
        }
    }

    /// <summary>The real database; a missing table does not stop the other statements.</summary>
    public sealed class RealSqlite : ICleanSqlite
    {
        /// <summary>
        /// Pooling is off so disposing the connection releases the file, FailIfMissing stops a
        /// missing path from creating a new database, and a two-second timeout keeps a busy
        /// database from stalling the clean.
        /// </summary>
        static System.Data.SQLite.SQLiteConnection Open(string file, bool readOnly)
        {
            var builder = new System.Data.SQLite.SQLiteConnectionStringBuilder
            {
                DataSource = file,
                Version = 3,
                Pooling = false,
                FailIfMissing = true,
                DefaultTimeout = 2,
            };
            if (readOnly) builder.ReadOnly = true;
            var c = new System.Data.SQLite.SQLiteConnection(builder.ConnectionString);
            c.Open();
            return c;
        }

        /// <summary>
        /// Opens read-only and returns the scalar as a number; any failure, such as a missing file
        /// or table, gives null rather than zero, so callers can tell unknown from empty.
        /// </summary>
        public long? Count(string file, string countSql)
        {
            try { using (var c = Open(file, true)) using (var cmd = c.CreateCommand()) { cmd.CommandText = countSql; return Convert.ToInt64(cmd.ExecuteScalar()); } }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Free space inside the file is free-list pages times page size: 100 free pages of 4096
        /// bytes give 409600. Null on any failure.
        /// </summary>
        public long? FreeBytes(string file)
        {
            try
            {
                using (var c = Open(file, true))
                {
                    Func<string, long> q = s => { using (var cmd = c.CreateCommand()) { cmd.CommandText = s; return Convert.ToInt64(cmd.ExecuteScalar()); } };
                    return q("PRAGMA freelist_count;") * q("PRAGMA page_size;");
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// All statements run in one transaction. A statement failing with no such table is skipped
        /// so the rest still run; any other error leaves the transaction uncommitted and returns
        /// false. VACUUM runs after the commit, outside the transaction as SQLite requires, and
        /// runs even when the list is empty.
        /// </summary>
        public bool Exec(string file, IEnumerable<string> sql, bool vacuum)
        {
            try
            {
                using (var c = Open(file, false))
                {
                    var list = (sql ?? Enumerable.Empty<string>()).ToList();
                    if (list.Count > 0)
                    {
                        using (var tr = c.BeginTransaction())
                        {
                            foreach (var s in list)
                            {
                                using (var cmd = c.CreateCommand())
                                {
                                    cmd.Transaction = tr;
                                    cmd.CommandText = s;
                                    try { cmd.ExecuteNonQuery(); }
                                    catch (System.Data.SQLite.SQLiteException x) when (x.Message.IndexOf("no such table", StringComparison.OrdinalIgnoreCase) >= 0) { }
                                }
                            }
                            tr.Commit();
                        }
                    }
                    if (vacuum) { using (var cmd = c.CreateCommand()) { cmd.CommandText = "VACUUM;"; cmd.ExecuteNonQuery(); } }
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    /// <summary>The real, system-wide clean steps.</summary>
    public sealed class RealActions : ICleanActions
    {
        /// <summary>
        /// Native clipboard, DNS and messaging calls used by the actions below; each wrapper
        /// catches exceptions and reports failure as false.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern bool CloseClipboard();
        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EmptyClipboard", SetLastError = true)]
        static extern bool EmptyClip();
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int CountClipboardFormats();
        [System.Runtime.InteropServices.DllImport("dnsapi.dll")]
        static extern uint DnsFlushResolverCache();
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
        static extern IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, UIntPtr wParam, string lParam, uint flags, uint timeout, out UIntPtr result);

        public bool ClipboardHasData()
        {
            try { return CountClipboardFormats() > 0; }
            catch (Exception) { return false; }
        }

        public bool EmptyClipboard()
        {
            try
            {
                // The clipboard is someone else's and may be busy for a moment (a clipboard manager reading it).
                for (var i = 0; i < 5; i++)
                {
                    // Up to five tries 50 ms apart, about a quarter second in all; after a
                    // successful open, CloseClipboard always runs in the finally, whatever
                    // EmptyClip returns.
                    if (!OpenClipboard(IntPtr.Zero)) { System.Threading.Thread.Sleep(50); continue; }
                    try { return EmptyClip(); }
                    finally { CloseClipboard(); }
                }
                // All five opens failed.
                return false;
            }
            catch (Exception) { return false; }
        }

        public bool FlushDns()
        {
            // A nonzero result from the call is taken as success.
            try { return DnsFlushResolverCache() != 0; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Anything other than Stopped, including a pending state, counts as running, so the
        /// service is stopped and waited on for up to 15 seconds before any file is touched.
        /// </summary>
        public bool ResetNetworkUsage(string sruFolder)
        {
            try
            {
                using (var svc = new System.ServiceProcess.ServiceController("DPS"))
                {
                    var wasRunning = svc.Status != System.ServiceProcess.ServiceControllerStatus.Stopped;
                    var allGone = true;
                    // The finally restarts the service only if it had been running before, and a
                    // failed start is ignored, so the result reflects the deletions alone.
                    try
                    {
                        if (wasRunning) { svc.Stop(); svc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15)); }
                        // Only top-level files with these five extensions are deleted; other files
                        // and subfolders stay. One failed delete makes the result false, but the
                        // loop goes on with the rest.
                        foreach (var f in Directory.GetFiles(sruFolder))
                        {
                            var ext = Path.GetExtension(f).ToLowerInvariant();
                            if (ext != ".dat" && ext != ".log" && ext != ".chk" && ext != ".jrs" && ext != ".jfm") continue;
                            try { File.Delete(f); } catch (Exception) { allGone = false; }
                        }
                    }
                    finally { if (wasRunning) { try { svc.Start(); } catch (Exception) { } } }
                    return allGone;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sends a message carrying the text Environment and waits at most 3000 ms, so a window
        /// that does not answer cannot hold up the clean; any failure is ignored because the
        /// registry has already been written by then.
        /// </summary>
        public void EnvironmentChanged()
        {
            try { UIntPtr r; SendMessageTimeout((IntPtr)0xFFFF, 0x1A, UIntPtr.Zero, "Environment", 0x0002, 3000, out r); } catch (Exception) { }
        }
    }

    /// <summary>Everything a scan reads: roots, the registry, databases, what's running, and the only way to see a file.</summary>
    public sealed class CleanEnv
    {
        /// <summary>
        /// Defaults use an in-memory registry and report nothing running, while Sqlite and Actions
        /// are already the real ones; Current swaps in the real roots, registry and process check.
        /// </summary>
        public CleanRoots Roots = new CleanRoots();
        public ICleanRegistry Registry = new MemoryRegistry();
        public ICleanSqlite Sqlite = new RealSqlite();
        public ICleanActions Actions = new RealActions();
        /// <summary>
        /// NowUtc is fixed when the instance is created, not read at each use.
        /// </summary>
        public Func<string, bool> Running = _ => false; public DateTime NowUtc = DateTime.UtcNow;
        public Func<string, string> Expand = Environment.ExpandEnvironmentVariables;
        public Func<string, bool> FixedDrivePresent = RealFixedDrivePresent;
        /// <summary>
        /// Each delegate can be replaced, so a scan can be run against chosen answers.
        /// </summary>
        public Func<IEnumerable<string>> FixedDrives = RealFixedDrives;
        /// <summary>The one way to see whether a file is locked by its running owner.</summary>
        public Func<string, bool> InUse = RealInUse;

        /// <summary>Cancelling it stops the scan and the clean.</summary>
        public CancellationToken Token = CancellationToken.None;

        /// <summary>Past this instant the scan and the file walks stop.</summary>
        public DateTime DeadlineUtc = DateTime.MaxValue;

        /// <summary>
        /// The running-process names are read once here and every later Running call checks against
        /// that same value; the deadline is counted from this call.
        /// </summary>
        public static CleanEnv Current(CancellationToken token, TimeSpan limit)
        {
            var running = CacheLocations.RunningProcessNames();
            return new CleanEnv
            {
                Roots = CleanRoots.Current(),
                Registry = new RealCleanRegistry(),
                Sqlite = new RealSqlite(),
                Actions = new RealActions(),
                Running = p => CacheLocations.AnyRunning(p, running),
                Token = token,
                DeadlineUtc = DateTime.UtcNow + limit,
            };
        }

        /// <summary>
        /// True only for a ready fixed drive; a bad root string or any failure gives false.
        /// </summary>
        static bool RealFixedDrivePresent(string root)
        {
            try { var d = new DriveInfo(root); return d.DriveType == DriveType.Fixed && d.IsReady; }
            catch (Exception) { return false; }
        }
        /// <summary>
        /// Roots of the ready fixed drives; any failure gives an empty list.
        /// </summary>
        static IEnumerable<string> RealFixedDrives()
        {
            try { return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToList(); }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>Opens the file for reading without sharing; a file that exists but cannot be opened that way is in use.</summary>
        public static bool RealInUse(string path)
        {
            // A missing file or folder counts as not in use, so the caller's own existence check
            // handles it; any other error, access denied included, counts as in use.
            try { using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { return false; } }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (Exception) { return true; }
        }

        /// <summary>The files under a folder; pruned folders and website data are left out, and a folder that cannot be read gives none.</summary>
        public List<FileInfo> Files(string dir, string pattern = "*", bool subdirs = true, int maxDepth = int.MaxValue)
        {
            // An exception anywhere in the walk discards the whole list, not only the folder that
            // failed.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new List<FileInfo>();
            try
            {
                return FileWalk.Files(dir, pattern, subdirs, "moreclean", Token, DeadlineUtc,
                                      maxDepth, JunkSafety.IsDraleRelFolder)
                    .Where(f => !JunkSafety.IsWebsiteData(f.FullName)).ToList();
            }
            catch (Exception) { return new List<FileInfo>(); }
        }

        /// <summary>
        /// Direct subfolders of parent whose names match the wildcard pattern, not searched
        /// recursively; a missing parent or any error gives an empty list.
        /// </summary>
        public static List<string> Matching(string parent, string pattern)
        {
            try { return Directory.Exists(parent) ? Directory.GetDirectories(parent, pattern).ToList() : new List<string>(); }
            catch (Exception) { return new List<string>(); }
        }
    }

    public sealed class RegRef
    {
        public string Root = "HKCU", Key = "", Name = "";
        /// <summary>
        /// Gives HKCU\Software\X Foo for value Foo, or HKCU\Software\X when Name is empty.
        /// </summary>
        public override string ToString() => Root + "\\" + Key + (Name.Length > 0 ? " " + Name : "");
    }

    /// <summary>One thing a clean would remove or change.</summary>
    public sealed class CleanTarget
    {
        /// <summary>
        /// Which fields matter depends on Kind: Files uses Files; RegistryValues uses Values then
        /// KeysToRemove; PathEntries uses PathValue and only checks that NewValue is set; Sql uses
        /// File, Sql, Vacuum and Count; TextEdit uses File, Edit and Count; Action uses Action,
        /// with Where and Bytes for netusage.
        /// </summary>
        public CleanItemDef Item; public TargetKind Kind; public string Owner, BrowserId, Processes;
        public long Bytes;
        public int Count;
        public string Where;

        public List<string> Files = new List<string>();
        public List<RegRef> Values = new List<RegRef>();
        public List<RegRef> KeysToRemove = new List<RegRef>();
        public RegRef PathValue;
        public List<string> Broken = new List<string>();
        public string NewValue;
        public RegistryValueKind ValueKind;
        public string File; public List<string> Sql = new List<string>(); public bool Vacuum;
        public Func<string, string> Edit;
        public string Action;
        /// <summary>
        /// Only checked targets are cleaned; a new target starts checked.
        /// </summary>
        public bool Checked = true;
    }

    /// <summary>
    /// Totals across all targets; InUse counts files left in place because they were locked,
    /// denied, or failed to delete with an I/O error.
    /// </summary>
    public sealed class CleanReport
    {
        public long Bytes;
        public int Removed;
        public int InUse;
        public List<string> SkippedRunning = new List<string>();
        public List<string> Failed = new List<string>();
        public List<TargetResult> Targets = new List<TargetResult>();
    }

    /// <summary>
    /// One target's share of the report totals, found by Clean from the counts before and after the
    /// target; Error is the failure message added for it, if any.
    /// </summary>
    public sealed class TargetResult
    {
        public CleanTarget Target;
        public int Removed;
        public long Bytes;
        public int InUse;
        public bool SkippedRunning;
        public string Error;
    }

    /// <summary>
    /// Scans without changing anything, and cleans. A part that cannot be done leaves the rest going; a file that is locked because its owner is running is neither damaged nor counted as removed.
    /// </summary>
    public static class CleanEngine
    {
        /// <summary>Scans every ON definition that is not running. A definition that throws is left out: one bad rule never hides the rest.</summary>
        public static List<CleanTarget> Scan(IEnumerable<CleanItemDef> items, Func<CleanItemDef, bool> isOn, CleanEnv env)
        {
            var result = new List<CleanTarget>();
            foreach (var d in items ?? Enumerable.Empty<CleanItemDef>())
            {
                // Cancellation and the deadline are checked here only between definitions; the
                // targets found so far are returned.
                if (env.Token.IsCancellationRequested) break;
                if (DateTime.UtcNow > env.DeadlineUtc) break;
                if (!isOn(d)) continue;
                // A definition with owner process names is skipped whole while any of them runs.
                if (!string.IsNullOrEmpty(d.Processes) && env.Running(d.Processes)) continue;
                List<CleanTarget> found;
                // Targets with neither a count nor bytes are dropped. Cancellation is rethrown out
                // of Scan, while any other exception drops just this definition.
                try { found = (d.Find?.Invoke(env) ?? Enumerable.Empty<CleanTarget>()).Where(t => t != null && (t.Count > 0 || t.Bytes > 0)).ToList(); }
                catch (OperationCanceledException) { throw; } catch (Exception) { continue; }
                // Each target learns its definition and inherits the definition's processes unless
                // Find set its own.
                foreach (var t in found) { t.Item = d; if (t.Processes == null) t.Processes = d.Processes; }
                result.AddRange(found);
            }
            return result;
        }

        public static CleanReport Clean(IEnumerable<CleanTarget> targets, CleanEnv env, RescueTransaction tx, Func<CleanItemDef, string> noteText = null)
        {
            var report = new CleanReport();
            // Ids already noted, so a definition with many targets is noted once.
            var noted = new HashSet<string>();
            foreach (var t in (targets ?? Enumerable.Empty<CleanTarget>()).Where(x => x != null && x.Checked))
            {
                if (env.Token.IsCancellationRequested) break;
                // The running check is repeated at clean time because the owner may have started
                // since the scan; a skipped target gets a result with only SkippedRunning set.
                if (!string.IsNullOrEmpty(t.Processes) && env.Running(t.Processes)) { report.SkippedRunning.Add(t.Owner ?? t.Item.Id); report.Targets.Add(new TargetResult { Target = t, SkippedRunning = true }); continue; }
                // Snapshot of the totals, so this target's share can be taken as differences
                // afterwards.
                int beforeRemoved = report.Removed, beforeInUse = report.InUse, beforeFailed = report.Failed.Count; long beforeBytes = report.Bytes;
                // An exception ends this target only: its message joins Failed and the loop moves
                // on, and anything counted before the exception still counts.
                try
                {
                    switch (t.Kind)
                    {
                        case TargetKind.Files: CleanFiles(t, env, tx, report); break;
                        case TargetKind.RegistryValues: CleanRegistry(t, env, tx, report); break;
                        case TargetKind.PathEntries: CleanPath(t, env, tx, report); break;
                        case TargetKind.Sql: CleanSql(t, env, tx, report); break;
                        case TargetKind.TextEdit: CleanText(t, tx, report); break;
                        case TargetKind.Action: CleanAction(t, env, report); break;
                    }
                }
                catch (Exception e) { report.Failed.Add(t.Item.Id + ": " + e.Message); }
                // Example: Removed going from 10 to 13 gives this target 3; Error is the last
                // Failed entry only when this target added one.
                report.Targets.Add(new TargetResult { Target = t, Removed = report.Removed - beforeRemoved, Bytes = report.Bytes - beforeBytes,
                    InUse = report.InUse - beforeInUse, Error = report.Failed.Count > beforeFailed ? report.Failed[report.Failed.Count - 1] : null });
                // Items without Undo get no backups, so each is recorded once in the transaction
                // as a note, using noteText when given.
                if (!t.Item.Undo && tx != null && noted.Add(t.Item.Id)) tx.Note(noteText != null ? noteText(t.Item) : t.Item.Id);
            }
            // Wrote is called only when the transaction holds a registry-value step, and any
            // exception from it is ignored so the report is still returned.
            try { if (tx != null && tx.Entry.Steps.Any(s => s.Kind == RescueStepKind.RegistryValue)) tx.Wrote(); } catch (Exception) { }
            return report;
        }

        static void CleanFiles(CleanTarget t, CleanEnv env, RescueTransaction tx, CleanReport report)
        {
            foreach (var path in t.Files)
            {
                // Cancellation stops mid-list; files already deleted stay counted.
                if (env.Token.IsCancellationRequested) return;
                FileInfo fi;
                try { fi = new FileInfo(path); if (!fi.Exists) continue; } catch (Exception) { continue; }
                // A locked file is counted and left untouched, neither backed up nor deleted.
                if (env.InUse(path)) { report.InUse++; continue; }
                // The size is read before the delete, since it cannot be read after.
                long size = fi.Length;
                try
                {
                    // Backup comes first, so a file is deleted only after its copy was made; a
                    // backup that throws an I/O or access error leaves the file in place and
                    // counts it as in use. Read-only is cleared because deleting such a file
                    // fails.
                    if (t.Item.Undo) tx?.BackupFile(path);
                    if (fi.IsReadOnly) fi.IsReadOnly = false;
                    fi.Delete();
                    report.Bytes += size; report.Removed++;
                }
                catch (IOException) { report.InUse++; }
                catch (UnauthorizedAccessException) { report.InUse++; }
            }
        }

        static void CleanRegistry(CleanTarget t, CleanEnv env, RescueTransaction tx, CleanReport report)
        {
            foreach (var r in t.Values)
            {
                // Backup happens before the delete so undo can restore the value.
                if (t.Item.Undo) tx?.BackupRegistryValue(r.Root, r.Key, r.Name);
                env.Registry.Delete(r.Root, r.Key, r.Name);
                object back; RegistryValueKind backKind;
                // Success is judged by reading back: a value still present after Delete is a
                // failure, and an absent one counts as removed, even if it was already missing.
                if (env.Registry.TryGet(r.Root, r.Key, r.Name, out back, out backKind)) report.Failed.Add(t.Item.Id + ": " + r.Key + " → " + r.Name + " is still there");
                else report.Removed++;
            }
            // Keys are tried after their values are gone, since DeleteKeyIfEmpty leaves any key
            // that still has values or subkeys; failures are ignored.
            foreach (var r in t.KeysToRemove)
            {
                try { env.Registry.DeleteKeyIfEmpty(r.Root, r.Key); } catch (Exception) { }
            }
        }

        static void CleanPath(CleanTarget t, CleanEnv env, RescueTransaction tx, CleanReport report)
        {
            // Nothing happens if the target lacks these fields or the registry value no longer
            // exists.
            if (t.PathValue == null || t.NewValue == null) return;
            object current; RegistryValueKind kind;
            if (!env.Registry.TryGet(t.PathValue.Root, t.PathValue.Key, t.PathValue.Name, out current, out kind)) return;
            // Recompute at clean time: what was shown to the user may be a minute older than the machine.
            var now = CleanItems.BrokenPathEntries(Convert.ToString(current) ?? "", env);
            // If no entry is broken any more, the value is left untouched and nothing is backed
            // up.
            if (now.Broken.Count == 0) return;
            if (t.Item.Undo) tx?.BackupRegistryValue(t.PathValue.Root, t.PathValue.Key, t.PathValue.Name);
            // The written value comes from the fresh recompute, not the target's NewValue. An
            // ExpandString value stays ExpandString so entries such as %SystemRoot% keep
            // expanding; every other kind is written as String.
            env.Registry.Set(t.PathValue.Root, t.PathValue.Key, t.PathValue.Name, now.NewValue,
                kind == RegistryValueKind.ExpandString ? RegistryValueKind.ExpandString : RegistryValueKind.String);
            // Counted per entry dropped: three broken entries add 3.
            report.Removed += now.Broken.Count;
            env.Actions.EnvironmentChanged();
        }

        static void CleanSql(CleanTarget t, CleanEnv env, RescueTransaction tx, CleanReport report)
        {
            if (string.IsNullOrEmpty(t.File) || !File.Exists(t.File)) return;
            // A locked database is counted as in use and left alone, with no backup and no
            // statement run.
            if (env.InUse(t.File)) { report.InUse++; return; }
            if (t.Item.Undo && tx != null)
            {
                // The -journal and -wal companion files are backed up too when present, so a
                // restore brings back the database together with them.
                foreach (var f in new[] { t.File, t.File + "-journal", t.File + "-wal" })
                    if (File.Exists(f)) tx.BackupFile(f);
            }
            // Bytes freed is the shrink of the main file only: 5000000 before and 3000000 after
            // gives 2000000, and growth counts as 0.
            long size = SafeLength(t.File);
            if (env.Sqlite.Exec(t.File, t.Sql, t.Vacuum))
            {
                // At least one is counted even when Count is 0, since the statements did run.
                report.Removed += Math.Max(1, t.Count);
                report.Bytes += Math.Max(0, size - SafeLength(t.File));
            }
            else report.Failed.Add(t.Item.Id + ": " + Path.GetFileName(t.File));
        }

        static void CleanText(CleanTarget t, RescueTransaction tx, CleanReport report)
        {
            if (string.IsNullOrEmpty(t.File) || t.Edit == null || !File.Exists(t.File)) return;
            Encoding enc; string text;
            try { using (var r = new StreamReader(t.File, new UTF8Encoding(false, true), true)) { text = r.ReadToEnd(); enc = r.CurrentEncoding; } }
            catch (DecoderFallbackException) { enc = Encoding.Default; text = File.ReadAllText(t.File, enc); }
            var now = t.Edit(text);
            // A null result or unchanged text means nothing to do, so no backup is made and the
            // file is not rewritten.
            if (now == null || now == text) return;
            if (t.Item.Undo) tx?.BackupFile(t.File);
            // The whole file is rewritten; the count follows the same at-least-one rule as
            // CleanSql.
            File.WriteAllText(t.File, now, enc);
            report.Removed += Math.Max(1, t.Count);
        }

        static void CleanAction(CleanTarget t, CleanEnv env, CleanReport report)
        {
            bool ok = false;
            // An unknown Action string leaves ok false and is reported as a failure.
            switch (t.Action)
            {
                case "clipboard": ok = env.Actions.EmptyClipboard(); break;
                case "dns": ok = env.Actions.FlushDns(); break;
                // The byte total is the one stored on the target at scan time, added only when
                // every matching file was deleted.
                case "netusage": ok = env.Actions.ResetNetworkUsage(t.Where ?? ""); if (ok) report.Bytes += t.Bytes; break;
            }
            if (ok) report.Removed++; else report.Failed.Add(t.Item.Id);
        }

        /// <summary>
        /// Zero when the length cannot be read, such as for a missing file.
        /// </summary>
        static long SafeLength(string f) { try { return new FileInfo(f).Length; } catch (Exception) { return 0; } }
    }
}
