/*
 * Types for compacting registry hives: defragmentation modes, reasons a compaction can't start,
 * outcomes of a run, and two interfaces that hide the system and hive operations so the compaction
 * logic can run against substitutes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Services.Rescue;

namespace Services.Tuneup
{
    public enum DefragmentationMode
    {
        Analyze,
        Defragment,
        DefragmentAndOptimize
    }

    /// <summary>
    /// Each value names one precondition that stops compaction from starting.
    /// </summary>
    public enum CompactBlocker
    {
        WaitingForRestart,
        UpdateRestartPending,
        OnBattery,
        AlreadyThisMonth,
        NoSpace,
        NotAdmin,
        NothingToCompact
    }

    /// <summary>
    /// Outcome of one compaction run; each value after NothingToGain names the check or stage that
    /// ended the run.
    /// </summary>
    public enum CompactOutcome
    {
        Scheduled,
        PartlyScheduled,
        NothingToGain,
        Blocked,
        NoPrivileges,
        CopyFailed,
        RestorePointFailed,
        VerifyFailed,
        ScheduleFailed,
        Cancelled,
        Failed
    }

    /// <summary>
    /// System facts and file operations that compaction needs, with UtcNow exposed so time-based
    /// checks can be controlled.
    /// </summary>
    public interface ICompactSystem
    {
        DateTime UtcNow { get; }
        bool IsAdmin { get; }
        string UserSid { get; }
        string UserProfile { get; }
        string LocalAppData { get; }
        string ConfigDir { get; }
        string DataDir { get; }

        string UpdateRestartPending();
        bool OnBattery();
        bool CreateRestorePoint(string description);
        long? FileSize(string path);
        long? FreeSpace(string path);
        bool Exists(string path);
        bool InUse(string path);
        void PrepareFolder(string dir);
        void CopySecurity(string from, string to);
        void Delete(string path);
        string ReadText(string path);
        void WriteText(string path, string text);
    }

    public interface IRegistryHiveOps
    {
        /// <summary>
        /// Returns an IDisposable scope and gives back an error string through the out parameter.
        /// </summary>
        IDisposable Privileges(out string error);
        string SaveCompactCopy(string keyPath, string file);
        string SaveSecondCopy(string keyPath, string file);
        /// <summary>
        /// Counting the live key and the saved copy takes the same collectUnder list and token, so
        /// the two counts can be compared.
        /// </summary>
        HiveCounts CountLive(string keyPath, IList<string> collectUnder, CancellationToken token);
        HiveCounts CountCopy(string file, IList<string> collectUnder, CancellationToken token);
        int? CurrentControlSet();
        string ScheduleReplace(string keyPath, string newFile, string keepOldAs);
    }
}
