/*
 * Reads and changes browser SQLite databases for scans and cleans. It can read a file where it
 * lies, read a shared scan copy, or write to a fresh temporary copy that is then copied back.
 * performSQLiteAction is the entry point: a SELECT first tries ReadInPlace, then ScanCopy, and
 * opens the original only when copying throws, while any other query works on a
 * Path.GetTempFileName copy. When a read is given up, InUseBy, InBackground and OpenUnattended
 * record why, keyed by the DbDisplayName text. Scan copies build up in a locked cache until
 * ClearScanCopies deletes them, so that call belongs at the end of a scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Services.Cleaning;
using Services.Interfaces;

namespace Services
{
    public class SQLiteUtils
    {
        /// <summary>Per-database "an open browser holds this file", by display name.</summary>
        public static readonly ConcurrentDictionary<string, string> InUseBy = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Per-database "the browser runs only in the background, its database can't be
        /// read", by display name.</summary>
        public static readonly ConcurrentDictionary<string, bool> InBackground = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>True while there is nobody to ask questions. A function instead of a flag, so
        /// it can be set from outside; it is only consulted for cookie databases.</summary>
        public static Func<bool> Unattended = () => false;

        /// <summary>As with InUseBy: databases that were skipped only because the browser was
        /// open while nobody was at the computer.</summary>
        public static readonly ConcurrentDictionary<string, bool> OpenUnattended = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The display name of the open browser a database path belongs to; null when the
        /// path is not one of the browsers we know or the browser is not running.</summary>
        public static Func<string, string> RunningBrowser = dbPath =>
        {
            // A null path becomes empty, matches no browser and ends with null.
            string lower = (dbPath ?? "").ToLowerInvariant();
            // The tests run in this order and the first match wins; the chosen key is what
            // OpenBrowsers.Get is asked for.
            string browser = lower.Contains("\\microsoft\\edge\\") ? "edge"
                : lower.Contains("\\google\\chrome\\") ? "chrome"
                : lower.Contains("bravesoftware") ? "brave"
                : lower.Contains("\\opera") ? "opera"
                : lower.Contains("\\mozilla\\firefox") ? "firefox"
                : null;
            BrowserInfo info = browser == null ? null : OpenBrowsers.Get(browser);
            // Only that one BrowserInfo is probed, and any running match returns its DisplayName.
            return info != null && OpenBrowsers.Running(new WindowsBrowserProcesses(), new[] { info }).Count > 0
                ? info.DisplayName : null;
        };

        /// <summary>The display name of the browser a database path belongs to when it runs, but
        /// none of its processes has a window; null otherwise.</summary>
        public static Func<string, string> BackgroundOnlyBrowser = dbPath =>
        {
            string lower = (dbPath ?? "").ToLowerInvariant();
            string browser = lower.Contains("\\microsoft\\edge\\") ? "edge"
                : lower.Contains("\\google\\chrome\\") ? "chrome"
                : lower.Contains("bravesoftware") ? "brave"
                : lower.Contains("\\opera") ? "opera"
                : lower.Contains("\\mozilla\\firefox") ? "firefox"
                : null;
            BrowserInfo info = browser == null ? null : OpenBrowsers.Get(browser);
            // An unknown path, or a key OpenBrowsers.Get returns nothing for, ends here with null.
            if (info == null) return null;
            List<Services.Cleaning.RunningBrowser> running = OpenBrowsers.Running(new WindowsBrowserProcesses(), new[] { info });
            // Needs at least one running process and none with a window, so one windowed process
            // among several makes the result null.
            return running.Count > 0 && !running.Any(r => r.HasWindow) ? info.DisplayName : null;
        };

        private readonly ILog _logger;

        public SQLiteUtils(ILog logger)
        {
            _logger = logger;
        }

        /// <summary>Reads the database where it lies, read-only and without copying it. FullUri with
        /// a file: URI turns the parameters into URI parameters; mode=ro promises not to write,
        /// immutable tells SQLite the file will not change under it. Swallows every exception and
        /// returns false then.</summary>
        public static bool ReadInPlace(string dbPath, string sql, Action<SQLiteDataReader> row)
        {
            // A missing or empty path returns false before any connection is built.
            if (string.IsNullOrEmpty(dbPath) || !File.Exists(dbPath)) return false;
            try
            {
                using (var conn = new SQLiteConnection(InPlaceConnectionString(dbPath)))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand(sql, conn))
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read()) row(reader);
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static string InPlaceConnectionString(string dbPath) =>
            "FullUri=\"" + new Uri(Path.GetFullPath(dbPath)).AbsoluteUri + "?mode=ro&immutable=1\";" +
            "Read Only=True;Pooling=False;";

        internal static string BuildConnectionString(string dbPath, string query)
        {
            // a SELECT is opened read-only, anything else may write
            bool select = (query ?? "").TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase);
            // Leading whitespace is skipped and case ignored, so " Select ..." counts as a read;
            // anything else, including a null or empty query, gets a writable connection.
            return "Data Source=" + dbPath + ";Version=3;" + (select ? "Read Only=True;" : "");
        }

        /// <summary>The open browser that database belongs to, named with its .exe and the number
        /// of its processes, or null.</summary>
        private static string BrowserRunning(string dbPath)
        {
            // Unlike RunningBrowser, this asks the process list directly by executable name and
            // returns log text rather than a display name; Edge is looked up as msedge.
            string lower = (dbPath ?? "").ToLowerInvariant();
            string browser;
            if (lower.Contains("\\microsoft\\edge")) browser = "msedge";
            else if (lower.Contains("\\google\\chrome")) browser = "chrome";
            else if (lower.Contains("bravesoftware")) browser = "brave";
            else if (lower.Contains("\\opera")) browser = "opera";
            else if (lower.Contains("\\mozilla\\firefox")) browser = "firefox";
            else return null;

            Process[] running = Process.GetProcessesByName(browser);
            // The text is built before the finally runs, and the finally disposes every Process
            // handle either way; for example three chrome processes give "chrome.exe running (3)".
            try { return running.Length > 0 ? browser + ".exe running (" + running.Length + ")" : null; }
            finally { foreach (Process p in running) p.Dispose(); }
        }

        /// <summary>True when this cookie database's browser is open and nobody is there to ask the
        /// question - the unattended scan.</summary>
        internal static bool SkipOpenBrowserUnattended(string dbPath)
        {
            // Only names ending in " cookies" qualify: a known browser plus a file name containing
            // "cookie". An unknown browser yields just "cookies" with no leading space, so it is
            // never skipped.
            string display = DbDisplayName(dbPath);
            if (!display.EndsWith(" cookies", StringComparison.Ordinal)) return false;
            bool unattended = false;
            try { unattended = Unattended(); } catch (Exception) { /* not wired - ask normally */ }
            string open;
            bool ignored;
            // An attended scan clears any earlier skip mark, so the database is checked normally
            // again.
            if (!unattended) { OpenUnattended.TryRemove(display, out ignored); return false; }
            open = null;
            // A probe that throws leaves open null, which is handled as not running.
            try { open = RunningBrowser(dbPath); } catch (Exception) { /* probing failed - skip quietly */ }
            if (open == null) { OpenUnattended.TryRemove(display, out ignored); return false; }
            // The unattended flag, the in-use reason and the watchdog skip are all written before
            // true is returned.
            OpenUnattended[display] = true;
            InUseBy[display] = open + " open (unattended scan)";
            Services.Utils.ScanWatchdog.Skip(display, "in use");
            return true;
        }

        public List<string> performSQLiteAction(string dbPath, string querry, string column)
        {
            // The three parameters are logged first, even for a file that does not exist.
            _logger.Info("[performSQLiteAction] dbPath: " + dbPath);
            _logger.Info("[performSQLiteAction] query: " + querry);
            _logger.Info("[performSQLiteAction] column: " + column);

            // Returns null, as every skip and failure below does.
            if (!File.Exists(dbPath))
            {
                _logger.Info("[performSQLiteAction] dbPath don't exists: " + dbPath);
                return null;
            }

            string tempFile = "";

            // a SELECT is read where it lies first; a failure falls through to the copy below
            bool select = (querry ?? "").TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase);

            // a cookie database whose browser is open, while nobody is there to ask: not checked at all
            if (select && SkipOpenBrowserUnattended(dbPath))
            {
                _logger.Info("[scan] " + DbDisplayName(dbPath) + " not checked: the browser is open and nobody is there to ask (unattended scan)");
                return null;
            }

            if (select)
            {
                var inPlace = new List<string>();
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                // The column is looked up by name on every row and turned into text. A missing
                // column throws inside ReadInPlace and ends as false, so the copy path is tried
                // next.
                if (ReadInPlace(dbPath, querry, r => inPlace.Add(r[column].ToString())))
                {
                    try { Services.Utils.ScanTiming.Step("cookies", DbDisplayName(dbPath) + ": read in place", stopwatch.Elapsed); }
                    catch (Exception) { /* timing is never worth a failure */ }
                    bool ignored;
                    // A successful read shows the browser did not block the file, so a stale
                    // background mark is dropped.
                    InBackground.TryRemove(DbDisplayName(dbPath), out ignored);
                    return inPlace;
                }
                _logger.Info("[performSQLiteAction] couldn't read in place, copying: " + dbPath);
            }

            try
            {
                if (select)
                {
                    // one shared copy per file and version, under the size and timeout limits
                    string why;
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    // The finally records the copy time even when ScanCopy throws. That exception
                    // then reaches the catch below, which falls back to the original file.
                    try { tempFile = ScanCopy(dbPath, out why); }
                    finally
                    {
                        // what the copy costs
                        try { Services.Utils.ScanTiming.Step("cookies", DbDisplayName(dbPath) + ": copy", stopwatch.Elapsed); }
                        catch (Exception) { /* timing is never worth a failure */ }
                    }
                    // null means ScanCopy refused or gave up, with why set to "too big",
                    // "cancelled" or "didn't respond". That is a skip, while an exception falls
                    // back to the original.
                    if (tempFile == null)
                    {
                        Services.Utils.ScanWatchdog.Skip(DbDisplayName(dbPath), why);
                        _logger.Error("[scan] " + DbDisplayName(dbPath) + " not checked: " + why);
                        return null;
                    }
                }
                else
                {
                    // a clean: a fresh copy; the changes are saved to the original file
                    tempFile = Path.GetTempFileName();
                    // A clean never uses the shared scan cache: each one gets its own temp file,
                    // overwritten with the current database.
                    File.Copy(dbPath, tempFile, true);
                }

                _logger.Info("[performSQLiteAction] temporary file: " + tempFile);
            }
            catch (Exception e)
            {
                e.Data["PARAMS[dbPath]"] = dbPath;
                e.Data["PARAMS[query]"] = querry;
                e.Data["PARAMS[column]"] = column;
                _logger.Trace("[performSQLiteAction] exception: " + e.Message, e);
                _logger.Trace("[performSQLiteAction] could not create temporary file, using sqlite file directly...");
                // The original is the fallback for both kinds of query when copying throws; for a
                // SELECT, this is what makes the in-use branch below reachable.
                if (!select && !string.IsNullOrEmpty(tempFile))
                {
                    try { File.Delete(tempFile); } catch (Exception) { /* best effort */ }
                }
                tempFile = dbPath;
            }

            try
            {
                // Results build up here and are returned even when empty.
                var results = new List<string>();

                using (SQLiteConnection conn = new SQLiteConnection(BuildConnectionString(tempFile, querry)))
                {
                    try
                    {
                        // an "in use" must not wait long before it is found out
                        conn.BusyTimeout = 2000;
                        // The open and the query share one try, so a failure in either is handled
                        // by the catch below.
                        conn.Open();
                        using (SQLiteCommand cmd = new SQLiteCommand(querry, conn))
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                results.Add(reader[column].ToString());
                            }
                            reader.Close();
                        }
                    }
                    catch (Exception e)
                    {
                        // a SELECT on the original file failed: the file is in use
                        if (select && tempFile == dbPath)
                        {
                            // a browser that runs only in the background: closing it is not asked for
                            string background = null;
                            // A probe that throws counts as not running in the background.
                            try { background = BackgroundOnlyBrowser(dbPath); }
                            catch (Exception) { /* not wired or probing failed */ }
                            if (background != null)
                            {
                                InBackground[DbDisplayName(dbPath)] = true;
                                _logger.Info("[scan] " + background + " runs only in the background (no window): its database is not checked, not closed");
                            }
                            else
                            {
                                bool removed;
                                // Clears a mark left by an earlier scan, so the flag follows the
                                // latest failure.
                                InBackground.TryRemove(DbDisplayName(dbPath), out removed);
                            }
                            // which open browser was meant - for the scan's own line, in any case
                            string open = null;
                            try { open = BrowserRunning(dbPath); } catch (Exception) { /* named or not, never decisive */ }
                            // InUseBy is written in every in-use case, as "unknown" when the
                            // process list gives no name, and this path then records the watchdog
                            // skip and returns null.
                            InUseBy[DbDisplayName(dbPath)] = open ?? "unknown";
                            Services.Utils.ScanWatchdog.Skip(DbDisplayName(dbPath), "in use");
                            _logger.Error("[scan] " + DbDisplayName(dbPath) + " not checked: in use"
                                + (open != null ? ", " + open : "")
                                + " (" + e.GetType().Name + ")");
                            return null;
                        }
                        // a write that failed: the original is left as it was
                        if (!select)
                        {
                            // The error type and message are logged and the temporary copy is
                            // deleted. The copy back happens only after the connection closes
                            // without error, so this path never replaces the original with it.
                            _logger.Error("[clean] " + DbDisplayName(dbPath) + ": the change failed (" + e.GetType().Name + ": " + e.Message + ")");
                            if (tempFile != dbPath && !select)
                            {
                                try { File.Delete(tempFile); } catch (Exception) { /* best effort */ }
                            }
                            return null;
                        }
                        // a SELECT on a scan copy failed: no valid result
                        _logger.Error("[scan] " + DbDisplayName(dbPath) + " not checked (" + e.GetType().Name + ": " + e.Message + ")");
                        return null;
                    }
                    finally
                    {
                        // Runs before the copy back and delete below, so they work on a closed
                        // file.
                        conn.Close();
                    }

                    // Only a write on a temporary copy gets here. A SELECT's scan copy stays
                    // cached for reuse, and the original file is never deleted.
                    if (tempFile != dbPath && !select)
                    {
                        _logger.Info("[performSQLiteAction] tempFile != dbPath, dbPath = " + dbPath);

                        // SELECT only reads: there is nothing to save
                        if (!querry.ToLower().Trim().StartsWith("select"))
                        {
                            _logger.Info("[performSQLiteAction] non SELECT query, moving tempFile over dbPath...");
                            // The whole database file is copied over the original; if this throws,
                            // the outer catch returns null.
                            File.Copy(tempFile, dbPath, true);
                        }

                        _logger.Info("[performSQLiteAction] deleting tempFile = " + tempFile);
                        File.Delete(tempFile);
                    }

                    return results;
                }
            }
            catch (Exception e)
            {
                // The parameters and the temp path in use are attached to the exception's Data
                // before logging, so the trace shows which file and query failed.
                e.Data["PARAMS[dbPath]"] = dbPath;
                e.Data["PARAMS[query]"] = querry;
                e.Data["PARAMS[column]"] = column;
                e.Data["VAR[tempFile]"] = tempFile;
                _logger.Trace("[performSQLiteAction] Error exception=" + e.Message, e);
                if (!select && !string.IsNullOrEmpty(tempFile) && tempFile != dbPath)
                {
                    try { File.Delete(tempFile); } catch (Exception) { /* best effort */ }
                }
                return null;
            }
        }

        // Copies a database for a scan at most once per file and version: keyed by path, size and
        // last write time, so a file that keeps changing gets a fresh copy. Copies are deleted only
        // by ClearScanCopies. The copy runs under the "copy" limit, so a slow or dead drive cannot
        // hang the scan.
        internal static string ScanCopy(string dbPath, out string why)
        {
            why = null;

            // too big for a scan: not read at all
            var source = new FileInfo(dbPath);
            // The limits are read from the watchdog on every call, so a changed setting applies to
            // the next copy.
            Services.Utils.ScanLimits limits = Services.Utils.ScanWatchdog.Limits;
            // The setting is in megabytes and the L suffixes keep the product in long arithmetic.
            // For example 50 gives 52,428,800 bytes; a file of exactly that size is still copied,
            // since only a larger one is refused.
            long maxBytes = limits.ItemValue("sqliteMaxMB") * 1024L * 1024L;
            if (source.Length > maxBytes) { why = "too big"; return null; }

            // For example a 1,048,576-byte file written at tick T is keyed path|1048576|T. Once
            // the browser writes again the write time changes, so the old copy is not reused.
            string key = dbPath + "|" + source.Length + "|" + source.LastWriteTimeUtc.Ticks;
            lock (_copyGate)
                if (_copies.TryGetValue(key, out string existing) && File.Exists(existing)) return existing;

            // Without a current watchdog, CancellationToken.None is used, and it is never
            // cancelled.
            CancellationToken cancel = Services.Utils.ScanWatchdog.Current?.Token ?? CancellationToken.None;

            // into a folder of its own under TEMP
            string temp;
            try
            {
                string dir = Path.Combine(Path.GetTempPath(), "DraleRel-scan");
                Directory.CreateDirectory(dir);
                // Each run of non-alphanumeric characters becomes one dash and outer dashes are
                // trimmed, so "Chrome cookies" gives Chrome-cookies. Eight hex digits of a new
                // Guid keep copies of the same database apart.
                string stem = System.Text.RegularExpressions.Regex.Replace(DbDisplayName(dbPath) ?? "database", "[^A-Za-z0-9]+", "-").Trim('-');
                temp = Path.Combine(dir, (stem.Length == 0 ? "database" : stem) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".sqlite");
            }
            catch (Exception) { temp = Path.GetTempFileName(); }   // TEMP folder not writable - a plain temp file

            bool finished;
            bool copied;
            try
            {
                copied = Services.Utils.Bounded.Run(() => { File.Copy(dbPath, temp, true); return true; },
                    Services.Utils.ScanWatchdog.Limits.Item("sqliteCopy"), cancel, out finished, "sqlite:" + dbPath);
            }
            catch (Exception)
            {
                // A copy that throws removes its partial file and rethrows, so performSQLiteAction
                // falls back to the original file.
                try { File.Delete(temp); } catch (Exception) { /* best effort */ }
                throw;
            }

            if (!copied)
            {
                // the worker may still be writing this file: kept in the list, deleted by ClearScanCopies
                why = cancel.IsCancellationRequested ? "cancelled" : "didn't respond";
                // The "abandoned|" prefix means this entry never matches a lookup key, while
                // ClearScanCopies still finds the file among the values.
                lock (_copyGate) _copies["abandoned|" + temp] = temp;
                return null;
            }
            // Stored only after a complete copy, so a lookup never returns a partial file.
            lock (_copyGate) _copies[key] = temp;
            return temp;
        }

        public static void ClearScanCopies()
        {
            List<string> files;
            lock (_copyGate)
            {
                // The list is taken and cleared under the lock, and deletion runs outside it, so a
                // slow delete does not hold up ScanCopy. A file still held open stays on disk with
                // its entry already gone.
                files = _copies.Values.ToList();
                _copies.Clear();
            }
            foreach (string f in files)
            {
                try { File.Delete(f); } catch (Exception) { /* best effort */ }
            }
        }

        private static readonly object _copyGate = new object();
        /// <summary>
        /// Maps a path|size|ticks key, or abandoned|temp, to a copy's temp path; the ignore-case
        /// comparer matches Windows paths that differ only in case.
        /// </summary>
        private static readonly Dictionary<string, string> _copies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>"Chrome cookies" instead of ".../Cookies" - what the report names a database by.</summary>
        public static string DbDisplayName(string dbPath)
        {
            string lower = (dbPath ?? "").ToLowerInvariant();
            // The resulting text is the key of InUseBy, InBackground and OpenUnattended and the
            // name passed to the watchdog.
            string browser = lower.Contains("\\google\\chrome") ? "Chrome"
                : lower.Contains("\\microsoft\\edge") ? "Edge"
                : lower.Contains("bravesoftware") ? "Brave"
                : lower.Contains("\\opera") ? "Opera"
                : lower.Contains("\\mozilla\\firefox") ? "Firefox" : null;
            string file = Path.GetFileName(dbPath ?? "");
            // "cookie" is tested before "history", and Firefox's places file counts as history.
            // Any other file keeps its own name, so an Edge Login Data file gives "Edge Login
            // Data".
            string kind = file.IndexOf("cookie", StringComparison.OrdinalIgnoreCase) >= 0 ? "cookies"
                : (file.IndexOf("history", StringComparison.OrdinalIgnoreCase) >= 0
                   || file.IndexOf("places", StringComparison.OrdinalIgnoreCase) >= 0) ? "history" : file;
            // Without a known browser only the kind is returned, for example "cookies".
            return browser != null ? browser + " " + kind : kind;
        }

        public List<string> getFirefoxCookies(string dbPath, string querry, string column)
        {
            List<string> fireCookies;
            try
            {
                // Passes performSQLiteAction's result through, null included.
                fireCookies = performSQLiteAction(dbPath, querry, column);
                return fireCookies;
            }
            catch (Exception e)
            {
                _logger.Error("[getFirefoxCookies] Error exception=" + e.Message);
                return null;
            }
        }

        //All firefox download history
        public int getFirefoxDownloadHistory(string dbPath, string querry, string column)
        {
            try
            {
                int mylen = 0;
                var donwloadlist = performSQLiteAction(dbPath, querry, column);

                try
                {
                    // A null list from a skip or failure throws here; the throw is caught and
                    // logged, leaving mylen at 0.
                    mylen = donwloadlist.Count;
                }
                catch (Exception e )
                {
                    _logger.Error("[getFirefoxDownloadHistory] Error exception=" + e.Message);
                }
                return mylen;
            }
            catch (Exception e)
            {
                _logger.Error("[getFirefoxDownloadHistory] Error exception=" + e.Message);
                return 0;
            }
        }

        //delete browser download history for firefox
        public bool clearFirefoxDownloadHistory(string dbPath, string querry, string column)
        {
            try
            {
                // Runs the delete through performSQLiteAction, which applies a non-SELECT query to
                // a temp copy and copies it back over the original.
                var isCookies = performSQLiteAction(dbPath, querry, column);
                return isCookies != null;
            }
            catch (Exception e)
            {
                _logger.Error("[clearFirefoxDownloadHistory] Error exception=" + e.Message);
                return false;
            }
        }
    }
}
