/*
 * Walks folder trees one level at a time, putting each listing under a time limit, and uses an
 * explicit stack so that cancellation, deadlines and depth are checked between levels. Files and
 * Folders pop a folder, record it as the current path, list it through TimedList, and push the
 * subfolders that are not links or excluded. ListFolder does the same for a single level. Every
 * bounded call goes through RunWithLimit, which shortens its limit to whatever the active category
 * scope has left. Budget state lives in two shared case-insensitive dictionaries, and
 * ResetTimeouts clears them at the start of each scan.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Services.Utils
{
    /// <summary>
    /// Helpers for walking directory trees on a thread from the scan pool, without getting stuck.
    ///
    /// Some folders live on a network share or on a backup drive that is reached through a link. When
    /// that link answers slowly, or points at a machine that is off, even checking whether a folder
    /// exists can take much longer than the scan is willing to wait. These helpers turn a call that
    /// might hang into one with a time limit — and they skip links, so nothing loops back on itself.
    /// </summary>
    public static class FileWalk
    {
        /// <summary>
        /// Default limit for WithTimeout when the caller passes none; it is a mutable static, so a
        /// change affects every later call.
        /// </summary>
        public static TimeSpan ItemTimeout = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Limit for each single folder listing in TimedList; the same value is printed in its skip
        /// message.
        /// </summary>
        public static TimeSpan ListTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Runs <paramref name="f"/> on a thread with a time limit: false if it is still running
        /// when <paramref name="max"/> is up. The limit is cut down to what is left of the current
        /// category's budget, when that is less.
        /// </summary>
        private static bool RunWithLimit<T>(Func<T> f, TimeSpan max, out T result, CancellationToken ct = default(CancellationToken))
        {
            // Any failure while reading the watchdog scope leaves max unchanged instead of
            // stopping the call.
            try
            {
                CategoryScope scope = ScanWatchdog.Current;
                TimeSpan left = scope != null ? scope.Remaining : Timeout.InfiniteTimeSpan;
                // Example: max 30 s with 12 s left in the scope gives 12 s; with no scope, or an
                // infinite remainder, max stays 30 s.
                if (left != Timeout.InfiniteTimeSpan && left < max) max = left;
            }
            catch (Exception) { }
            return Bounded.RunCore(f, max, ct, out result);
        }

        public const string JunkKey = "Junk Files";
        public const string CookiesKey = "Tracking Cookies";
        // A cloud file carries the Offline or a Recall attribute while its bytes live only in the
        // account. Reading, copying or deleting one starts a download, so none of the walks keep one.
        private const FileAttributes Offline        = FileAttributes.Offline;        // 0x1000
        private const FileAttributes RecallOnOpen   = (FileAttributes)0x00040000;   // 0x40000
        private const FileAttributes RecallOnDataAccess = (FileAttributes)0x00400000; // 0x400000

        /// The category currently being scanned, by name.
        /// AsyncLocal, not a plain field: walks that run at the same time each keep their own.
        private static readonly AsyncLocal<string> _ruleCategory = new AsyncLocal<string>();
        /// <summary>
        /// Because it is AsyncLocal, a value set in one flow is seen by tasks started from that
        /// flow but is not pushed back to the caller.
        /// </summary>
        public static string RuleCategory { get { return _ruleCategory.Value; } set { _ruleCategory.Value = value; } }

        /// <summary>Where a scan is walking right now.</summary>
        private static volatile string _current;
        /// <summary>
        /// Volatile, so a watchdog on another thread sees the latest folder; it is null until
        /// SetCurrent is first called.
        /// </summary>
        public static string CurrentPath { get { return _current; } }

        public static void SetCurrent(string folder)
        {
            _current = folder;
            // A null folder clears the path without a heartbeat; heartbeat failures are swallowed
            // so they never end a walk.
            if (folder != null) { try { ScanWatchdog.Current?.Heartbeat(folder); } catch (Exception) { } }
        }

        /// <summary>Start of a new scan, so an offline drive is tried again.</summary>
        public static void ResetTimeouts()
        {
            // Clearing both lets IsTimedOut report false again and makes each category's budget
            // restart at its next CategoryExpired call.
            TimedOut.Clear();
            _categoryStarted.Clear();
        }

        /// <summary>
        /// Category → the folder at which its time ran out. Case-insensitive keys.
        /// </summary>
        public static readonly ConcurrentDictionary<string, string> TimedOut = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// When each category's budget started, on the watchdog's active clock.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TimeSpan> _categoryStarted = new ConcurrentDictionary<string, TimeSpan>(StringComparer.OrdinalIgnoreCase);

        // How long a category gets to walk its folders before the remaining folders are skipped.
        public static TimeSpan CategoryTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// The first call for a category records the current active time as its start, so the
        /// budget runs from the first check. Example: first check at 40 s with the 3-minute default
        /// means expired once active time passes 220 s. A null category shares the "" key.
        /// </summary>
        public static bool CategoryExpired(string category)
        {
            TimeSpan now = ScanWatchdog.ActiveTime;
            TimeSpan started = _categoryStarted.GetOrAdd(category ?? "", _ => now);
            return now - started > CategoryTimeout;
        }

        public static void MarkTimedOut(string category, string where)
        {
            // TryAdd succeeds only once per category, so later calls neither log again nor replace
            // the first recorded folder.
            if (TimedOut.TryAdd(category ?? "", where ?? ""))
            {
                Log("[FileWalk] timed out after " + ((int)CategoryTimeout.TotalSeconds) + " s in " + where + " (" + category + "); the rest is \"Not checked\"");
            }
        }

        public static bool IsTimedOut(string category) { return TimedOut.ContainsKey(category ?? ""); }

        /// <summary>
        /// A junction or a symlink: something whose only job is to send the scan somewhere else.
        /// Stepping into one can lead back to a folder already walked.
        /// </summary>
        public static bool IsReparsePoint(FileSystemInfo i)
        {
            try { return (i.Attributes & FileAttributes.ReparsePoint) != 0; }
            catch (Exception) { return true; } // can't read its attributes; don't recurse into it
        }

        /// <summary>
        /// True when the attribute set marks a file that exists only in the cloud account —
        /// OneDrive Files On-Demand sets FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS (0x00400000) along
        /// with OFFLINE on a placeholder whose bytes have not been downloaded, and the recall bits
        /// (FILE_ATTRIBUTE_RECALL_ON_OPEN 0x40000 and this one) on some other cloud and backup file
        /// systems.
        /// </summary>
        public static bool IsCloudOnly(FileAttributes a)
        {
            // Any one of the three bits is enough; for example, ReadOnly together with Offline
            // counts as cloud-only.
            return (a & (Offline | RecallOnOpen | RecallOnDataAccess)) != 0;
        }

        public static bool IsCloudOnly(FileSystemInfo i)
        {
            try { return IsCloudOnly(i.Attributes); }
            catch (Exception) { return true; } // can't read it; never start a download of it
        }

        /// <summary>
        /// A file walk that reports what it reached. Links, cloud-only files and excluded folders
        /// are left out; the walk stops when the token is cancelled or its time is up.
        /// </summary>
        /// <param name="deadlineUtc">
        /// Time at which the walk stops. Null uses the category's budget instead.
        /// </param>
        public static List<FileInfo> Files(string root, string pattern, bool subdirs, string category, CancellationToken ct, DateTime? deadlineUtc = null, int maxDepth = int.MaxValue)
        {
            return Files(root, pattern, subdirs, category, ct, deadlineUtc, maxDepth, null);
        }

        public static List<FileInfo> Files(string root, string pattern, bool subdirs, string category, CancellationToken ct, DateTime? deadlineUtc, int maxDepth, Func<string, bool> skipFolder)
        {
            var found = new List<FileInfo>();

            // Only applies without an explicit deadline; a caller that gives its own deadline
            // still walks a category that ran out of budget.
            if (deadlineUtc == null && IsTimedOut(category)) return found; // this category already ran out of time this scan
            // Cheap refusals on the root, before anything is listed; each one returns an empty
            // list rather than null.
            if (ScanExclusions.IsExcluded(root)) return found;
            if (skipFolder != null && skipFolder(root)) return found;
            if (PathProbe.IsDeadRoot(root)) return found;

            var stack = new Stack<KeyValuePair<DirectoryInfo, int>>();
            // A malformed path makes the DirectoryInfo constructor throw, which is treated as
            // nothing found.
            try { stack.Push(new KeyValuePair<DirectoryInfo, int>(new DirectoryInfo(root), 0)); }
            catch (Exception) { return found; }

            while (stack.Count > 0)
            {
                if (ct.IsCancellationRequested) break;
                // An explicit deadline replaces the category budget entirely; without one,
                // CategoryExpired also starts the budget on the first pass.
                if (deadlineUtc.HasValue ? DateTime.UtcNow > deadlineUtc.Value : CategoryExpired(category))
                {
                    // A caller-set deadline only logs and records a skip for this root; it does
                    // not mark the category, so later walks in it still run.
                    if (deadlineUtc != null)
                    {
                        Log("[FileWalk] stopped at its time limit in " + root + " (" + category + ")");
                        ScanWatchdog.Skip(CategoryScope.ShortName(root), "too slow");
                        break;
                    }
                    // Marking the category makes every later Files call for it without a deadline
                    // return empty at once, until ResetTimeouts.
                    MarkTimedOut(category, root);
                    break;
                }
                var item = stack.Pop();
                var dir = item.Key;
                SetCurrent(dir.FullName);

                // Listing only one level per pass gives every folder its own time limit; a null
                // result skips this folder's files but its subfolders are still tried.
                var local = TimedList(() => dir.GetFiles(pattern, SearchOption.TopDirectoryOnly), dir.FullName, ct);
                if (local != null)
                {
                    // The raw listing size is counted, including links and cloud-only files that
                    // are then dropped from the result.
                    ScanWatchdog.CountFiles(local.Length);
                    foreach (var f in local)
                    {
                        if (IsReparsePoint(f) || IsCloudOnly(f)) continue;
                        found.Add(f);
                    }
                }

                // Example: with maxDepth 1, the root (depth 0) pushes its subfolders at depth 1;
                // their files are listed but their own subfolders are not. With maxDepth 0, only
                // the root's files are returned.
                if (subdirs && item.Value < maxDepth)
                {
                    var sub = TimedList(() => dir.GetDirectories("*", SearchOption.TopDirectoryOnly), dir.FullName, ct);
                    if (sub != null) foreach (var d in sub)
                    {
                        if (IsReparsePoint(d) || ScanExclusions.IsExcluded(d.FullName)) continue;
                        if (skipFolder != null && skipFolder(d.FullName)) continue;
                        // Pushed in listing order, so the last subfolder listed is walked first.
                        stack.Push(new KeyValuePair<DirectoryInfo, int>(d, item.Value + 1));
                    }
                }
            }
            // Adds only the files actually returned, unlike CountFiles, which saw the whole
            // listing.
            Interlocked.Add(ref ScanTiming.FilesSeen, found.Count);
            return found;
        }

        /// <summary>
        /// Walks a directory tree and returns every directory beneath <paramref name="root"/>,
        /// without listing the files inside them.
        /// </summary>
        public static List<DirectoryInfo> Folders(string root, CancellationToken ct, DateTime deadlineUtc, int maxDepth = 32)
        {
            var found = new List<DirectoryInfo>();
            // An empty root returns an empty list; this walk takes no skipFolder callback and no
            // category budget.
            if (string.IsNullOrEmpty(root) || ScanExclusions.IsExcluded(root) || PathProbe.IsDeadRoot(root)) return found;

            var stack = new Stack<KeyValuePair<DirectoryInfo, int>>();
            try { stack.Push(new KeyValuePair<DirectoryInfo, int>(new DirectoryInfo(root), 0)); }
            catch (Exception) { return found; }

            // The deadline and token are checked before each folder; when the walk ends early,
            // nothing is logged or marked and the partial list is returned.
            while (stack.Count > 0 && !ct.IsCancellationRequested && DateTime.UtcNow <= deadlineUtc)
            {
                var item = stack.Pop();
                // The root itself is the first entry, and a folder is added even when its own
                // listing later fails.
                found.Add(item.Key);

                // A folder at maxDepth is returned but not listed, so with the default of 32 the
                // deepest entries are at depth 32.
                if (item.Value < maxDepth)
                {
                    SetCurrent(item.Key.FullName);
                    var sub = TimedList(() => item.Key.GetDirectories("*", SearchOption.TopDirectoryOnly), item.Key.FullName, ct);
                    // Pushing in reverse means subfolders are popped in listing order, giving a
                    // depth-first pre-order list.
                    if (sub != null)
                        for (int i = sub.Length - 1; i >= 0; i--)
                            if (!IsReparsePoint(sub[i]) && !ScanExclusions.IsExcluded(sub[i].FullName))
                                stack.Push(new KeyValuePair<DirectoryInfo, int>(sub[i], item.Value + 1));
                }
            }
            return found;
        }

        /// <summary>
        /// One level of a directory: links, excluded folders and cloud-only files are left out.
        /// Null when the folder is excluded or could not be listed in time.
        /// </summary>
        public static List<FileSystemInfo> ListFolder(DirectoryInfo dir, CancellationToken ct = default(CancellationToken))
        {
            // Null here means excluded, which is kept apart from an empty folder, returned as an
            // empty list.
            if (ScanExclusions.IsExcluded(dir.FullName)) return null;
            SetCurrent(dir.FullName);
            FileSystemInfo[] entries = TimedList(() => dir.GetFileSystemInfos("*", SearchOption.TopDirectoryOnly), dir.FullName, ct);
            if (entries == null) return null;
            var result = new List<FileSystemInfo>(entries.Length);
            foreach (FileSystemInfo e in entries)
            {
                if (IsReparsePoint(e)) continue;
                // Only folders are checked against exclusions and only files are checked for
                // cloud-only bits; links of either kind are dropped.
                if (e is DirectoryInfo && ScanExclusions.IsExcluded(e.FullName)) continue;
                if (e is FileInfo && IsCloudOnly(e)) continue;
                result.Add(e);
            }
            return result;
        }

        /// <summary>
        /// Evaluates a list under a time limit, logging when it runs over. ct lets the scanner's
        /// Skip button cancel a stall without waiting for it: the listing still runs to its own end,
        /// but the walk stops and moves on.
        /// </summary>
        private static T[] TimedList<T>(Func<T[]> list, string where, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                T[] result;
                if (RunWithLimit(list, ListTimeout, out result, ct))
                {
                    return result;
                }
                // A cancelled wait returns null quietly; the walk's own loop sees the token and
                // stops.
                if (ct.IsCancellationRequested) return null;
                Log("[FileWalk] skipped folder (listing took longer than " + ListTimeout.TotalSeconds + " s): " + where);
                // Records the skip under the short form of the path with a fixed reason, so the
                // listing counts as not answered.
                ScanWatchdog.Skip(CategoryScope.ShortName(where), "didn't respond");
                return null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Evaluates one check under <paramref name="limit"/>, or <see cref="ItemTimeout"/> when none
        /// is given, and returns <paramref name="onTimeout"/> when it runs over.
        /// </summary>
        public static T WithTimeout<T>(Func<T> check, T onTimeout, string what, TimeSpan? limit = null)
        {
            TimeSpan each = limit.HasValue ? limit.Value : ItemTimeout;
            T result;
            // No token is passed, so only the limit ends the wait, and it is still shortened to
            // the category's remaining time.
            if (RunWithLimit(check, each, out result))
                return result;

            Log("[FileWalk] skipped (took longer than " + Math.Round(each.TotalSeconds, 1) + " s): " + what);
            // The caller's onTimeout value is returned as is, so a caller cannot tell it apart
            // from a real result equal to it.
            return onTimeout;
        }

        /// <summary>
        /// With no Logger set, nothing is written; errors from the logger are swallowed.
        /// </summary>
        private static void Log(string s) { try { Logger?.Error(s); } catch (Exception) { } }

        /// <summary>
        /// Where diagnostics go: wired once at startup.
        /// </summary>
        public static Services.Interfaces.ILog Logger;
    }
}
