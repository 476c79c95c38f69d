/*
 * Decides when a license re-check is due, runs it and keeps the outcome in a JSON state file. The
 * daily path is keyed to the last try. The weekly path is keyed to the latest answer or valid
 * check, with a six-hour floor after an unanswered try. Both entry points load their state, test
 * due-ness against the UtcNow seam and hand off to Run, which blocks overlapping runs, asks the
 * server or CheckOverride, and saves the new state. LicensePopups later reads both files and keeps
 * the newer answer. Load and Save swallow I/O and JSON errors, so a missing or broken file reads
 * as a fresh State.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using Services.Definitions;

namespace Services.Utils
{
    //periodic license re-check: daily from the app, weekly from the service; the outcome is kept in a small JSON state file
    public static class LicenseRecheck
    {
        public static readonly TimeSpan Daily = TimeSpan.FromHours(24);
        public static readonly TimeSpan Weekly = TimeSpan.FromDays(7);
        //when a try got no answer, the next weekly run is due this long after that try
        public static readonly TimeSpan RetryAfterNoAnswer = TimeSpan.FromHours(6);
        //machine-wide: the service is one process for all users
        public static string ServiceStateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SpyZooka", "license-recheck.json");
        //per-profile: the daily check runs in every user's app
        public static string DailyStateFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpyZooka", "license-recheck-daily.json");

        //seam: the clock
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;

        //seam: provider calls this instead of the server; null = official answer
        public static Func<RegistrationResponseTypes> CheckOverride;
        //seam: whether a code is present; null = this machine's own activation code
        public static Func<bool> HasCodeOverride;

        /// <summary>
        /// Persisted outcome. LastTryUtc moves on every run; LastAnswerUtc moves only on an
        /// answered run or when there is no code. The reason, past-due, retry and provider fields
        /// are refreshed only on an answered run, so an unanswered run leaves the previous values
        /// in place.
        /// </summary>
        public sealed class State
        {
            public DateTime? LastTryUtc { get; set; }
            public DateTime? LastAnswerUtc { get; set; }
            public string LastResult { get; set; }
            public string LastReason { get; set; }
            public bool LastPastDue { get; set; }
            public DateTime? LastRetryUtc { get; set; }
            public string LastProvider { get; set; }
        }

        //answered: valid, or a definite no - anything else = no answer
        public static bool Answered(RegistrationResponseTypes r)
        {
            // Anything that is neither VALID_CODE nor a definite negative, as judged by
            // SubscriptionUtils, counts as no answer and leaves LastAnswerUtc unchanged.
            return r == RegistrationResponseTypes.VALID_CODE || SubscriptionUtils.IsClearNegativeAnswerFor(r);
        }

        /// <summary>
        /// Due when there was never a try, when the last try lies in the future (the clock was
        /// moved back), or when 24 hours have passed. Example: a try at 08:00 makes the check not
        /// due at 07:59 the next day and due at 08:00.
        /// </summary>
        public static bool DailyDue(DateTime? lastTryUtc, DateTime nowUtc)
        {
            return lastTryUtc == null || lastTryUtc.Value > nowUtc || nowUtc - lastTryUtc.Value >= Daily;
        }

        //anchor = the latest answer or valid check; a later try without an answer pushes the due time to that try + RetryAfterNoAnswer
        public static DateTime WeeklyDueUtc(DateTime? lastAnswerUtc, DateTime? lastValidCheckUtc,
                                            DateTime? lastTryUtc, int offsetMinutes)
        {
            // The anchor is the later of the last answer and the caller's last valid check; when
            // both are null, the due time starts at MinValue, which means due at once.
            DateTime? anchor = lastAnswerUtc;
            if (lastValidCheckUtc != null && (anchor == null || lastValidCheckUtc.Value > anchor.Value)) anchor = lastValidCheckUtc;
            // The due time is the anchor's midnight plus 7 days plus the offset, clamped to
            // 0..1439 so it stays on that day. Example: anchor Monday 15:30, offset 90, due next
            // Monday 01:30; an offset of 2000 becomes 1439 and gives 23:59.
            DateTime weeklyDue = anchor == null ? DateTime.MinValue
                : anchor.Value.Date.Add(Weekly).AddMinutes(Math.Max(0, Math.Min(1439, offsetMinutes)));
            // Only lastAnswerUtc is compared here. Example: an unanswered try at 10:00 pushes the
            // due time to no earlier than 16:00, even on a first run whose anchor gave MinValue.
            if (lastTryUtc != null && (lastAnswerUtc == null || lastTryUtc.Value > lastAnswerUtc.Value))
            {
                DateTime soon = lastTryUtc.Value + RetryAfterNoAnswer;
                if (soon > weeklyDue) weeklyDue = soon;
            }
            return weeklyDue;
        }

        public static bool WeeklyDue(DateTime? lastAnswerUtc, DateTime? lastValidCheckUtc, DateTime? lastTryUtc,
                                     int offsetMinutes, DateTime nowUtc)
        {
            //a last try after "now" = the clock was moved back: run now
            if (lastTryUtc != null && lastTryUtc.Value > nowUtc) return true;
            return nowUtc >= WeeklyDueUtc(lastAnswerUtc, lastValidCheckUtc, lastTryUtc, offsetMinutes);
        }

        public static State Load(string file)
        {
            // Deserializing the JSON literal null yields null, which also becomes a fresh State.
            try { if (File.Exists(file)) return JsonConvert.DeserializeObject<State>(File.ReadAllText(file)) ?? new State(); }
            catch (Exception) { }
            return new State();
        }

        public static void Save(string file, State s)
        {
            try
            {
                // Creates the folder on the first save; any failure just loses this run's record.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, JsonConvert.SerializeObject(s, Formatting.Indented));
            }
            catch (Exception) { }
        }

        //daily: log = the caller's ILog (null = silent)
        public static string RunDailyIfDue(Services.Interfaces.ILog log)
        {
            State s = Load(DailyStateFile);
            DateTime now = UtcNow();
            if (!DailyDue(s.LastTryUtc, now)) return "not due";
            return Run("daily, update check", DailyStateFile, s, now, log);
        }

        //weekly: called by the service; the state goes to the machine-wide ServiceStateFile
        public static string RunWeeklyIfDue(Services.Interfaces.ILog log, int offsetMinutes, Func<DateTime?> lastValidCheckUtc)
        {
            State s = Load(ServiceStateFile);
            DateTime now = UtcNow();
            DateTime? check = null;
            // If the callback throws, it is treated as having no valid check, so the due time
            // rests on the stored answer alone.
            try { if (lastValidCheckUtc != null) check = lastValidCheckUtc(); } catch (Exception) { }
            if (!WeeklyDue(s.LastAnswerUtc, check, s.LastTryUtc, offsetMinutes, now)) return "not due";
            return Run("weekly, service", ServiceStateFile, s, now, log);
        }

        /// <summary>
        /// A 0/1 flag shared by the daily and weekly triggers across threads. A call made while a
        /// run is in progress returns "already running" and leaves both state files untouched.
        /// </summary>
        static int _running;

        static string Run(string trigger, string stateFile, State s, DateTime now, Services.Interfaces.ILog log)
        {
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0) return "already running";
            try
            {
                // Trigger is AsyncLocal, so only telemetry reported from this call flow is tagged
                // daily or weekly.
                LicenseEnforcement.Trigger = trigger.StartsWith("daily", StringComparison.Ordinal) ? "daily" : "weekly";
                //no code = no license traffic
                bool hasCode;
                // A code counts as present only when it is longer than 3 characters; a null code
                // becomes "" and is absent. A throwing check also counts as no code.
                try { hasCode = HasCodeOverride != null ? HasCodeOverride() : (new SubscriptionUtils().getActivationCode() ?? "").Length > 3; }
                catch (Exception) { hasCode = false; }
                if (!hasCode)
                {
                    // A machine with no code is recorded as answered at this moment, so neither
                    // schedule applies the six-hour retry floor to it.
                    s.LastTryUtc = now; s.LastAnswerUtc = now; s.LastResult = "no code (Free)";
                    Save(stateFile, s);
                    return "no code";
                }

                RegistrationResponseTypes answer;
                try
                {
                    if (CheckOverride != null) answer = CheckOverride();
                    else
                    {
                        SubscriptionUtils u = new SubscriptionUtils();
                        answer = u.DoOnlineCheck();
                        u.ApplyBackgroundOnlineCheckResult(answer);
                    }
                }
                catch (Exception ex)
                {
                    // A thrown check becomes SERVER_ERROR, which then passes through Answered like
                    // any server result.
                    answer = RegistrationResponseTypes.SERVER_ERROR;
                    if (log != null) log.Error("[License] re-check (" + trigger + "): " + ex.GetType().Name + ": " + ex.Message);
                }

                bool ok = Answered(answer);
                s.LastTryUtc = now;
                s.LastResult = answer.ToString();
                // When there is no answer, LastAnswerUtc is left as it was, so WeeklyDueUtc sees a
                // try newer than the answer and retries after RetryAfterNoAnswer.
                if (ok)
                {
                    s.LastAnswerUtc = now;
                    LicenseAnswerExtras x = null;
                    // ProEnded.LastAnswer is read defensively; if it throws, x stays null, and
                    // null or Unknown clear the reason and the other extras.
                    try { x = ProEnded.LastAnswer; } catch (Exception) { }
                    s.LastReason = x == null || x.Reason == ProEndReason.Unknown ? null : x.Reason.ToString(); s.LastPastDue = x != null && x.PastDue; s.LastRetryUtc = x == null ? null : x.Retry; s.LastProvider = x == null ? null : x.Provider.ToString();
                }
                // The state is saved before logging so the schedule advances even if logging
                // fails.
                Save(stateFile, s);
                string what = answer == RegistrationResponseTypes.VALID_CODE ? "valid, license refreshed"
                            : ok ? "definite negative answer: Free now (the activation code is kept)"
                            : "no answer (offline / server unreachable / busy): Pro kept, no warning, try again later";
                if (log != null) log.Error("[License] re-check (" + trigger + "): " + answer + " - " + what);
                return answer.ToString();
            }
            finally { Interlocked.Exchange(ref _running, 0); }
        }
    }
}
