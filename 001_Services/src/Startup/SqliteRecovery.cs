/*
 * Opens or creates a SQLite database and runs the given table-creation statements, recovering once
 * from a damaged file. Prepare tries at most twice. On the first failure that IsCorruption
 * recognises, it clears the connection pools to release file handles, then has Quarantine move the
 * bad file (or copy and empty it) into a sibling backup folder, logs the outcome through Write,
 * and retries. Any other failure, and any failure on the second pass, is logged and returns false.
 * Quarantine also keeps only five backups per database and deletes leftover journal, wal and shm
 * files. Log is a shared static hook, and exceptions it throws are swallowed.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Services.Admin;

namespace Services.Startup
{
    /// <summary>
    /// Opens/creates DraleRel's small SQLite databases without letting a damaged file keep DraleRel from starting:
    /// a damaged database is set aside and created afresh.
    /// </summary>
    public static class SqliteRecovery
    {
        /// <summary>Folder, next to the database, that damaged copies are moved to.</summary>
        public const string BackupFolderName = "Recovered";

        /// <summary>Set this to receive a line for each recovery.</summary>
        public static Action<string> Log;

        /// <summary>
        /// Opens (or creates) the database, running the DDLs in <paramref name="createSql"/> to make sure the tables we
        /// use exist. If it's the classic "database disk image is malformed", the bad file (and any journal/wal/shm) is
        /// backed up to a "Recovered" folder, a fresh database is created, and everything runs once more. True if it
        /// ends up usable.
        /// </summary>
        public static bool Prepare(string path, System.Collections.Generic.IEnumerable<string> createSql)
        {
            // The second pass is reached only through the continue after quarantining. Because the
            // corruption catch is filtered on attempt 0, a corruption error on the second pass
            // falls into the general catch and returns false.
            for (int attempt = 0; attempt < 2; attempt++) // at most one reset-and-retry
            {
                try
                {
                    var dir = Path.GetDirectoryName(path);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    // CreateFile leaves a zero-length file, which SQLite opens as a new empty
                    // database. This is also what makes Quarantine's emptied-file branch work: the
                    // file still exists, so it is not recreated, but it opens as a blank database.
                    if (!File.Exists(path)) SQLiteConnection.CreateFile(path);
                    using (var cn = new SQLiteConnection("Data Source=" + path + "; Version=3;"))
                    {
                        // Waits up to 2000 ms for locks held by other connections before an
                        // operation fails with a busy error.
                        cn.BusyTimeout = 2000;
                        cn.Open();
                        // A null statement list just opens the file. The statements run in order
                        // on every call, so each must succeed against a database that already has
                        // its tables.
                        foreach (var sql in createSql ?? new string[0])
                            using (var c = new SQLiteCommand(sql, cn)) c.ExecuteNonQuery();
                    }
                    return true;
                }
                catch (Exception ex) when (attempt == 0 && IsCorruption(ex))
                {
                    // Pooled connections keep the file handle open, which would make Quarantine's
                    // move fail and push it into the copy-and-empty branch.
                    try { SQLiteConnection.ClearAllPools(); } catch (Exception) { }
                    string backup, action;
                    // Quarantine never throws; when backing up fails, action carries the error
                    // text and the retry still happens.
                    Quarantine(path, out backup, out action);
                    Write("[SqliteRecovery] " + Path.GetFileName(path) + ": damaged database (" +
                          (ex.Message ?? "").Split('\n')[0].Trim() + ") -> " + action);
                    continue;
                }
                catch (Exception ex)
                {
                    Write("[SqliteRecovery] " + Path.GetFileName(path) + ": " + ex.Message);
                    return false;
                }
            }
            return false;
        }

        /// <summary>True if the exception is the classic "the database file is damaged" case.</summary>
        public static bool IsCorruption(Exception ex)
        {
            // Walks the InnerException chain, so a SQLite error wrapped in another exception still
            // counts as corruption.
            for (var e = ex; e != null; e = e.InnerException)
            {
                var se = e as SQLiteException;
                if (se != null && (se.ResultCode == SQLiteErrorCode.Corrupt || se.ResultCode == SQLiteErrorCode.NotADb)) return true;
                var msg = e.Message ?? "";
                // Message matching is the fallback for exceptions that are not SQLiteException or
                // carry a different result code.
                if (msg.IndexOf("malformed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("not a database", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    msg.IndexOf("file is encrypted", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Backs a damaged database up into a "Recovered" folder next to it, named Name.stamp.bad (only the newest
        /// five kept): the file is moved there, or, if it is held open, copied there and emptied (so the next open
        /// recreates it). <paramref name="action"/> says which happened.
        /// </summary>
        public static void Quarantine(string file, out string backupPath, out string action)
        {
            backupPath = null;
            try
            {
                var folder = Path.Combine(Path.GetDirectoryName(file), BackupFolderName);
                Directory.CreateDirectory(folder);
                var name = Path.GetFileName(file);
                // The stamp has one-second resolution, so two quarantines of the same file within
                // one second share a name; the older backup is deleted first.
                var dest = Path.Combine(folder, name + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bad");
                if (File.Exists(dest)) File.Delete(dest);
                try
                {
                    // Clears attributes such as read-only that could make the move fail.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Move(file, dest); // keep the original for diagnosis
                    action = "backed up and reset";
                }
                catch (Exception)
                {
                    // Sharing ReadWrite and Delete lets the copy open a file another handle still
                    // holds. The truncation then leaves a zero-byte file that the retry opens as a
                    // fresh database.
                    using (var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write)) src.CopyTo(dst);
                    using (var wipe = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        wipe.SetLength(0);
                    action = "backed up and emptied";
                }
                backupPath = dest;
                // Only the newest few stay
                try
                {
                    // The stamp format yyyyMMdd-HHmmss sorts chronologically as text, so
                    // descending order puts the newest first. For example, with seven backups,
                    // Skip(5) deletes the two oldest.
                    var old = Directory.GetFiles(folder, name + ".*.bad").OrderByDescending(p => p).Skip(5);
                    foreach (var f in old) File.Delete(f);
                }
                catch (Exception) { }
                // Leftover journal/wal/shm would just confuse the fresh database
                try
                {
                    // Sidecars of the damaged database would otherwise be applied to, or
                    // mismatched with, the fresh file.
                    foreach (var side in new[] { file + "-journal", file + "-wal", file + "-shm" })
                        if (File.Exists(side)) File.Delete(side);
                }
                catch (Exception) { }
            }
            catch (Exception ex)
            {
                // On this path backupPath stays null, and the message is flattened to one line and
                // cut to 120 characters for the log.
                var m = (ex.Message ?? "").Replace("\r", " ").Replace("\n", " ");
                action = "couldn't back up/reset: " + (m.Length > 120 ? m.Substring(0, 120) : m);
            }
        }

        /// <summary>
        /// Lets go of any pooled ADO.NET connections to the database files. Run this before trying to rename one of
        /// them: a connection still pooled keeps the file handle open, and the move is refused.
        /// </summary>
        public static void ReleaseFiles()
        {
            // Same pool release Prepare does before quarantining; failures are ignored so callers
            // can always call it first.
            try { SQLiteConnection.ClearAllPools(); }
            catch (Exception) { }
        }

        /// <summary>Logs a line if <see cref="Log"/> is set.</summary>
        static void Write(string line)
        {
            // Logging failures are swallowed so a faulty log handler can never break recovery.
            try { Log?.Invoke(line); }
            catch (Exception) { }
        }
    }
}
