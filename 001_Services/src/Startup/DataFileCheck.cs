/*
 * Checks the JSON and SQLite files in the data folders before anything opens them, and moves aside
 * those that are still damaged. Run walks each data root and its direct subfolders, then the .db
 * files of the install folder. JsonProblem and DatabaseProblem return null for healthy or
 * unreadable files and a short problem text otherwise. Damaged files become Findings through
 * Quarantine, except databases whose name is in ShippedDatabases, which are only reported.
 * Failures along the way are swallowed so the check cannot stop the start.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Services.Startup
{
    /// <summary>Finds damaged data files BEFORE anything opens them.
    ///
    /// A broken JSON file or database in the data folders is quarantined, so the program finds nothing
    /// there and creates a fresh one. The databases installed with the program (ShippedDatabases) are
    /// only reported, never moved: reinstalling puts a good one back.</summary>
    public static class DataFileCheck
    {
        /// <summary>The folder quarantined files go to; it is never checked itself.</summary>
        public const string BackupFolderName = "Recovered";

        /// <summary>Subfolders of a data folder that are not checked.</summary>
        private static readonly HashSet<string> SkipFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { BackupFolderName, "logs", "Update", "Rescue", "Pending", "Answers", "Results", "ScanLogs", "Quarantine", "Reports" };

        /// <summary>Databases larger than this only get the header check.</summary>
        public static long QuickCheckMaxBytes = 64L * 1024 * 1024;

        /// <summary>How long to wait before a JSON file that failed is read a second time.</summary>
        public static int RecheckDelayMs = 300;

        /// <summary>The databases installed WITH DraleRel, next to the binaries: reported, never moved.</summary>
        private static readonly HashSet<string> ShippedDatabases = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "FennoLin.APP.db", "FennoLin.CD.db", "FennoLin.OF.db" };

        private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");

        /// <summary>
        /// One damaged file, its problem text and what was done with it. BackupPath is set only
        /// when the file was quarantined.
        /// </summary>
        public class Finding
        {
            public string File { get; set; }
            public string Problem { get; set; }
            public string Action { get; set; }
            public string BackupPath { get; set; }
            public override string ToString() { return Path.GetFileName(File) + ": " + Problem + " -> " + Action; }
        }

        /// <summary>Everything the product keeps on disk: the per-user data folder, the shared one, and the
        /// .db files next to the install.</summary>
        public static List<Finding> RunDefault(string installDir) { return RunDefault(installDir, deepInstalled: true); }

        /// <param name="deepInstalled">false = the installed databases are only header-checked.</param>
        public static List<Finding> RunDefault(string installDir, bool deepInstalled)
        {
            var roots = new List<string> {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel") };
            return Run(roots, installDir, deepInstalled);
        }

        /// <param name="installDir">The folder holding the installed FennoLin.*.db, or null.</param>
        public static List<Finding> Run(IEnumerable<string> dataRoots, string installDir) { return Run(dataRoots, installDir, true); }
        public static List<Finding> Run(IEnumerable<string> dataRoots, string installDir, bool deepInstalled)
        {
            var found = new List<Finding>();
            // A null list of roots is treated as empty.
            foreach (string root in dataRoots ?? new string[0])
            {
                // An exception inside one root ends the walk of that root only. The remaining
                // roots and the install folder are still checked.
                try
                {
                    if (!Directory.Exists(root)) continue;
                    // Only the root and one level of subfolders are checked. CheckFolder does not
                    // recurse, so files deeper down are never examined.
                    CheckFolder(root, found);
                    // Folder names are compared case-insensitively against SkipFolders, and names
                    // starting with Scan_ are skipped too.
                    foreach (string sub in SafeDirs(root))
                        if (!SkipFolders.Contains(Path.GetFileName(sub)) &&
                            !Path.GetFileName(sub).StartsWith("Scan_", StringComparison.OrdinalIgnoreCase))
                            CheckFolder(sub, found);
                }
                catch (Exception) { /* one unreadable root must not block the start */ }
            }
            try
            {
                // Shipped databases get the deep check only when deepInstalled is true. Any other
                // .db in the install folder is always checked deeply and, because its name is not
                // shipped, is quarantined when damaged.
                if (!string.IsNullOrEmpty(installDir) && Directory.Exists(installDir))
                    foreach (string db in SafeFiles(installDir, "*.db"))
                        CheckDatabase(db, found, deepInstalled || !ShippedDatabases.Contains(Path.GetFileName(db)));
            }
            catch (Exception) { }
            return found;
        }

        private static void CheckFolder(string dir, List<Finding> found)
        {
            foreach (string json in SafeFiles(dir, "*.json"))
                CheckJson(json, found);
            foreach (string db in SafeFiles(dir, "*.db")) CheckDatabase(db, found);
        }

        /// <summary>One bad read must never move a file: it is read again after a short wait, and moved only
        /// if it STILL fails.</summary>
        public static void CheckJson(string file, List<Finding> found)
        {
            // A null result from either read leaves the file alone.
            string problem = JsonProblem(file);
            if (problem == null) return;
            // The sleep runs on the calling thread, once for each file that fails its first read,
            // and adds to the start-up time.
            System.Threading.Thread.Sleep(RecheckDelayMs);
            problem = JsonProblem(file);
            if (problem == null) return;

            found.Add(Quarantine(file, problem));
        }

        /// <summary>Null when the file is readable JSON, empty, or cannot be read at all.</summary>
        public static string JsonProblem(string file)
        {
            string text;
            try { text = ReadShared(file); }
            catch (FileNotFoundException) { return null; } // disappeared between enumeration and read
            catch (DirectoryNotFoundException) { return null; } // the whole folder is gone: nothing to check
            catch (IOException) { return null; } // held by another process: not ours to judge or move
            catch (UnauthorizedAccessException ex) { Log("[DataFileCheck] can't read " + file + ": " + ex.Message); return null; }
            // An empty or whitespace-only file counts as healthy and stays in place.
            if (string.IsNullOrWhiteSpace(text)) return null;
            // The NUL test runs before parsing, so a file of zeros gets its own problem text
            // instead of a parser message.
            if (text.IndexOf('\0') >= 0) return "contains binary zeros (damaged on disk)";
            // Any JSON value, including a bare number or string, passes. The structure of the
            // content is not checked.
            try { JToken.Parse(text); return null; }
            catch (Exception ex) { return "not valid JSON (" + Short(ex.Message) + ")"; }
        }

        /// <summary>The deep check of the installed databases (ShippedDatabases) only. Nothing is ever
        /// moved.</summary>
        public static List<Finding> CheckInstalledDatabases(string installDir)
        {
            var found = new List<Finding>();
            try
            {
                // SafeFiles returns nothing for a null or missing folder, so a null installDir
                // gives an empty list.
                foreach (string db in SafeFiles(installDir, "*.db"))
                    if (ShippedDatabases.Contains(Path.GetFileName(db))) CheckDatabase(db, found, deep: true);
            }
            catch (Exception) { }
            return found;
        }

        public static void CheckDatabase(string file, List<Finding> found) { CheckDatabase(file, found, deep: true); }

        /// <param name="deep">false = only the 16-byte header.</param>
        public static void CheckDatabase(string file, List<Finding> found, bool deep)
        {
            string name = Path.GetFileName(file);
            string problem = DatabaseProblem(file, deep);
            if (problem == null) return;

            // The decision goes by file name alone, so a file with a shipped name found in a data
            // folder is also only reported.
            if (ShippedDatabases.Contains(name))
            {
                found.Add(new Finding { File = file, Problem = problem, Action = "reported only (installed with DraleRel; reinstall to repair)" });
                Log("[DataFileCheck] " + name + ": " + problem + " (installed file, not changed)");
                return;
            }
            found.Add(Quarantine(file, problem));
        }

        /// <summary>Null when the database looks healthy:
        /// 1. the 16-byte SQLite header, read with sharing;
        /// 2. with <paramref name="deep"/> and a file no larger than QuickCheckMaxBytes, PRAGMA quick_check
        ///    on a read-only connection.
        /// A file that cannot be read or opened is left alone.</summary>
        public static string DatabaseProblem(string file, bool deep)
        {
            try
            {
                var info = new FileInfo(file);
                // A missing or zero-length file is treated as healthy, so a database about to be
                // created is not quarantined.
                if (!info.Exists || info.Length == 0) return null;
                byte[] header = new byte[16];
                int read;
                // Sharing read, write and delete lets the header be read while another process
                // holds the database open.
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    read = stream.Read(header, 0, 16);
                // A non-empty file shorter than 16 bytes also counts as a bad header and is
                // quarantined.
                if (read < 16 || !header.SequenceEqual(SqliteHeader))
                    return "not a SQLite database (bad header)";
                // Header-only mode and files over QuickCheckMaxBytes stop here as healthy. With
                // the default limit, a 100 MB database never runs quick_check.
                if (!deep || info.Length > QuickCheckMaxBytes) return null;
            }
            catch (IOException) { return null; }          // locked by the process that owns it: leave it alone
            catch (UnauthorizedAccessException) { return null; }
            catch (Exception) { return null; }

            try
            {
                // FailIfMissing stops the open from creating an empty database if the file
                // vanished after the header check. ReadOnly stops the check from writing to it.
                var csb = new SQLiteConnectionStringBuilder { DataSource = file, Version = 3, ReadOnly = true, FailIfMissing = true };
                using (var conn = new SQLiteConnection(csb.ToString()))
                {
                    conn.Open();
                    using (var cmd = new SQLiteCommand("PRAGMA quick_check", conn))
                    {
                        string result = Convert.ToString(cmd.ExecuteScalar());
                        // quick_check returns "ok" when it finds nothing. Otherwise the first
                        // reported problem is cut to 120 characters for the finding.
                        return result == "ok" ? null : "integrity check failed (" + Short(result) + ")";
                    }
                }
            }
            catch (SQLiteException ex) when (IsCorruption(ex))
            {
                // Only exceptions that IsCorruption accepts count as damage. Every other open or
                // query failure returns null and leaves the file in place.
                return "damaged database (" + Short(ex.Message) + ")";
            }
            catch (Exception) { return null; }
            finally
            {
                // a pooled connection keeps the file open, which would stop the quarantine from moving it
                try { SQLiteConnection.ClearAllPools(); } catch (Exception) { }
            }
        }

        public static bool IsCorruption(Exception ex) { return SqliteRecovery.IsCorruption(ex); }

        /// <summary>Quarantine, never delete: <see cref="SqliteRecovery.Quarantine"/> moves the file aside and
        /// reports where it went and what was done.</summary>
        public static Finding Quarantine(string file, string problem)
        {
            string backup, action;
            // The backup path and action text are taken over into the finding as SqliteRecovery
            // reports them. JSON files go through this same call.
            SqliteRecovery.Quarantine(file, out backup, out action);
            var finding = new Finding { File = file, Problem = problem, BackupPath = backup, Action = action };
            Log("[DataFileCheck] " + finding);
            return finding;
        }

        /// <summary>File.ReadAllText, but sharing read, write and delete, so that files other processes hold
        /// open can still be checked.</summary>
        private static string ReadShared(string file)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                return reader.ReadToEnd();
        }

        private static IEnumerable<string> SafeFiles(string dir, string pattern)
        {
            // Any error while listing, including a null or missing folder, gives an empty list, so
            // one bad folder does not end the walk.
            try { return Directory.GetFiles(dir, pattern); }
            catch (Exception) { return new string[0]; }
        }

        private static IEnumerable<string> SafeDirs(string dir)
        {
            try { return Directory.GetDirectories(dir); }
            catch (Exception) { return new string[0]; }
        }

        /// <summary>
        /// Line breaks become spaces and the text is cut to 120 characters, so each finding and its
        /// log line stay on one line.
        /// </summary>
        private static string Short(string s) { s = (s ?? "").Replace("\r", " ").Replace("\n", " "); return s.Length <= 120 ? s : s.Substring(0, 120); }

        /// <summary>
        /// The log sink is optional: when StartupGuard.Log is null nothing happens, and an
        /// exception thrown by the sink is swallowed.
        /// </summary>
        private static void Log(string line) { try { StartupGuard.Log?.Invoke(line); } catch (Exception) { } }

        /// <summary>True when a file can be created and deleted in <paramref name="dir"/> right now; otherwise
        /// <paramref name="error"/> holds the exception type and message.</summary>
        public static bool CanWrite(string dir, out string error)
        {
            // On success error stays null. On failure it holds the exception type name and
            // message, for example "UnauthorizedAccessException: Access to the path ... is
            // denied."
            error = null;
            try
            {
                Directory.CreateDirectory(dir);
                // The GUID in the name keeps the test file from colliding with an existing file or
                // with a test running at the same time.
                string file = Path.Combine(dir, ".write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(file, "x");
                File.Delete(file);
                return true;
            }
            catch (Exception ex) { error = ex.GetType().Name + ": " + ex.Message; return false; }
        }
    }
}
