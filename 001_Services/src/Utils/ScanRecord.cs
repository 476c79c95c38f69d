/*
 * Records each finished scan in three places: the usage statistics' last-scan time, the activity
 * log, and the ScanCompleted event. It also reads them back. Last returns a plausible stored time,
 * CompletedCount totals the log entries, and Format turns a time into a relative phrase against a
 * given "now".
 */
using System;
using System.Linq;
using Services.Localization;

namespace Services.Utils
{
    // Single point to record scan completions and surface the last scan time.
    // Scan operations call Completed() once they finish.
    public static class ScanRecord
    {
        // Raised with the completion time whenever a scan is recorded.
        public static event Action<DateTime> ScanCompleted;

        public static void Completed(UsageStatisticsUtils stats = null)
        {
            // Local time is taken once, so the stored time and the event carry the same value.
            var now = DateTime.Now;
            try { (stats ?? new UsageStatisticsUtils(null)).SetLastScanTime(now); }
            catch (Exception) { /* stats file unwritable: non-fatal */ }
            // The activity log is what the scan counters read.
            try { ActivityLog.Add("scan-completed", 1L, 0L, null); }
            catch (Exception) { /* non-fatal */ }
            // Each step has its own try, so a failure in an earlier one never skips the later
            // ones.
            try { ScanCompleted?.Invoke(now); }
            catch (Exception) { /* a subscriber bug must not abort the scan path */ }
        }

        // Null when nothing has been recorded, or when what's recorded isn't a plausible
        // date, such as year 1 from a corrupted settings file.
        public static DateTime? Last()
        {
            try
            {
                var last = new UsageStatisticsUtils(null).getLastScanTime();
                // Stored times that aren't after the year 2000 are treated as unrecorded.
                if (last.HasValue && last.Value > DateTime.MinValue && last.Value.Year > 2000) return last;
            }
            catch (Exception) { /* unreadable stats file */ }
            return null;
        }

        public static int CompletedCount()
        {
            try
            {
                // Each entry counts its own Count, with at least 1 per entry; the long sum is cast
                // to int.
                return (int)ActivityLog.Load().Where(e => e.Kind == "scan-completed").Sum(e => Math.Max(1L, e.Count));
            }
            catch (Exception) { return 0; }
        }

        public static string Format(DateTime? last, DateTime now)
        {
            if (!last.HasValue) return Loc.T("Home.LastScan.Never");
            var l = last.Value;
            // Compares calendar dates, not elapsed hours, so 23:50 one day to 00:10 the next is 1
            // day and reads "Yesterday".
            var days = (now.Date - l.Date).Days;
            // A time later than now gives zero or negative days and reads as today.
            if (days <= 0) return Loc.F("Home.LastScan.Today", Loc.Time(l));
            if (days == 1) return Loc.T("Home.LastScan.Yesterday");
            return Loc.P("Home.LastScan.DaysAgo", days);
        }
    }
}
