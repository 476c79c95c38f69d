/*
 * Stateless functions turning check results and timestamps into what the update cards show;
 * callers pass the current time, so results follow only from the arguments.
 */
using System;

namespace Services.AppUpdate
{
    public static class UpdateCards
    {
        public enum DatabaseState { Checking, Current, Old, Failed }
        public enum ProgramState { Checking, Latest, Available, CheckFailed }

        public static bool CheckSucceeded(ProgramState program, bool databaseConfirmed)
            => program != ProgramState.CheckFailed && program != ProgramState.Checking && databaseConfirmed;

        public static ProgramState ProgramStateOf(Version installed, Version offered, bool validAnswer)
        {
            // An invalid answer or a missing version counts as a failed check, never as Latest.
            if (!validAnswer || offered == null || installed == null) return ProgramState.CheckFailed;
            return offered > installed ? ProgramState.Available : ProgramState.Latest;
        }

        public static DatabaseState DatabaseStateOf(DateTime? lastCurrentUtc, DateTime? lastFailureUtc, DateTime nowUtc, TimeSpan maxAge)
        {
            // A failure newer than the last success wins: success at 10:00 and failure at 11:00
            // gives Failed, while a later success hides the older failure.
            if (lastFailureUtc.HasValue && (!lastCurrentUtc.HasValue || lastFailureUtc.Value > lastCurrentUtc.Value))
                return DatabaseState.Failed;
            if (!lastCurrentUtc.HasValue) return DatabaseState.Checking;
            // An age exactly equal to maxAge still counts as Current.
            return (nowUtc - lastCurrentUtc.Value) <= maxAge ? DatabaseState.Current : DatabaseState.Old;
        }

        public static int DaysOld(DateTime? lastCurrentUtc, DateTime nowUtc)
            => lastCurrentUtc.HasValue ? Math.Max(0, (int)Math.Floor((nowUtc - lastCurrentUtc.Value).TotalDays)) : 0;

        public static bool ShowThreatCount(long? count) => count.HasValue && count.Value > 0;
    }
}
