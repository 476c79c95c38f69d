/*
 * Picks at most one license warning card and starts it as a new process of this app. The card
 * comes from the newer of the service and daily state files, and a per-profile Shown record stops
 * repeats. The Renew card is shown once per expiry until a VALID_CODE answer resets it. The
 * PastDue card is shown at most once per local calendar day. ShowIfDue ties these together: it
 * loads, resets, calls Decide and Arguments, launches, then records and logs.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Services.Definitions;
using Services.Interfaces;

namespace Services.Utils
{
    //the two license warning cards, taken from the newest last-check answer (service weekly or daily check)
    public static class LicensePopups
    {
        //per-profile record of which cards were shown
        public static string ShownFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpyZooka", "license-popups.json");

        /// <summary>
        /// RenewShown persists until a valid answer clears it; PastDueDay holds the local
        /// yyyy-MM-dd of the last PastDue card.
        /// </summary>
        public sealed class Shown
        {
            public bool RenewShown { get; set; }
            public string PastDueDay { get; set; }
        }

        public enum Card { None, Renew, PastDue }

        public static bool RenewReason(string reason)
        {
            // A null, empty, "Unknown", "Ended" or "PaymentFailed" reason allows the Renew card;
            // any other reason shows no card for an expiry.
            return string.IsNullOrEmpty(reason) || reason == "Unknown" || reason == "Ended" || reason == "PaymentFailed";
        }

        public static LicenseRecheck.State Newest(LicenseRecheck.State a, LicenseRecheck.State b)
        {
            // A state without LastAnswerUtc never wins; if neither side has one, the result is
            // null. On equal times a, the first argument, is kept.
            if (a == null || a.LastAnswerUtc == null) return b != null && b.LastAnswerUtc != null ? b : null;
            if (b == null || b.LastAnswerUtc == null) return a;
            return b.LastAnswerUtc.Value > a.LastAnswerUtc.Value ? b : a;
        }

        //pure decision: expired -> Renew until shown; VALID_CODE + past due -> PastDue once a day
        public static Card Decide(LicenseRecheck.State newest, Shown shown, string todayLocal, bool enforce)
        {
            // With enforcement off, or with no answered state, no card is shown at all.
            if (newest == null || !enforce) return Card.None;
            shown = shown ?? new Shown();
            // Renew is checked first, and PastDue needs VALID_CODE, so an expired answer can never
            // yield PastDue.
            if (newest.LastResult == RegistrationResponseTypes.LICENSE_EXPIRED.ToString() && RenewReason(newest.LastReason) && !shown.RenewShown) return Card.Renew;
            if (newest.LastResult == RegistrationResponseTypes.VALID_CODE.ToString() && newest.LastPastDue && shown.PastDueDay != todayLocal) return Card.PastDue;
            return Card.None;
        }

        public static string Arguments(Card c, LicenseRecheck.State newest)
        {
            if (c == Card.Renew) return "--licensepopup renew";
            if (c != Card.PastDue) return "";
            // Example: PastDue with a retry time and provider P gives "--licensepopup pastdue
            // --retry yyyy-MM-dd --provider P". Each part is omitted when its value is missing.
            return "--licensepopup pastdue" + (newest == null || newest.LastRetryUtc == null ? "" : " --retry " + newest.LastRetryUtc.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) + (string.IsNullOrEmpty(newest?.LastProvider) ? "" : " --provider " + newest.LastProvider);
        }

        public static Shown Load()
        {
            try { if (File.Exists(ShownFile)) return JsonConvert.DeserializeObject<Shown>(File.ReadAllText(ShownFile)) ?? new Shown(); }
            catch (Exception) { }
            return new Shown();
        }

        static void Save(Shown s)
        {
            try { Directory.CreateDirectory(Path.GetDirectoryName(ShownFile)); File.WriteAllText(ShownFile, JsonConvert.SerializeObject(s, Formatting.Indented)); }
            catch (Exception) { }
        }

        //seam: how the card window is started (null = a new process of this app with the popup args)
        public static Action<string> Launcher;

        //log = the caller's ILog (null = silent). Returns what happened ("none" / "Renew" / "PastDue" / "error").
        public static string ShowIfDue(ILog log)
        {
            try
            {
                LicenseRecheck.State newest = Newest(LicenseRecheck.Load(LicenseRecheck.ServiceStateFile), LicenseRecheck.Load(LicenseRecheck.DailyStateFile));
                Shown shown = Load();
                //a valid answer resets the Renew card so a later expiry shows it again
                if (newest != null && newest.LastResult == RegistrationResponseTypes.VALID_CODE.ToString() && shown.RenewShown) { shown.RenewShown = false; Save(shown); }
                // The local date, not UTC, so the PastDue limit follows the user's calendar day.
                string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                Card card = Decide(newest, shown, today, LicenseEnforcement.On());
                if (card == Card.None) return "none";
                string args = Arguments(card, newest);
                // The card is launched before it is recorded: if the launch throws, Shown is not
                // saved, "error" is returned, and the card is tried again on the next call.
                if (Launcher != null) Launcher(args);
                else Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, args));
                if (card == Card.Renew) shown.RenewShown = true; else shown.PastDueDay = today;
                Save(shown);
                if (log != null) log.Error("[License] card: " + card + " (" + newest.LastResult + (string.IsNullOrEmpty(newest.LastReason) ? "" : ", " + newest.LastReason) + ")");
                return card.ToString();
            }
            catch (Exception ex)
            {
                if (log != null) log.Error("[License] card: " + ex.GetType().Name + ": " + ex.Message);
                return "error";
            }
        }
    }
}
