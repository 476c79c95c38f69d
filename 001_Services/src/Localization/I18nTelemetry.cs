/*
 * Sends three kinds of telemetry about the UI language: missing translations and clipped text,
 * each capped per process, and a switch to English soon after install. Attach subscribes to Loc's
 * events once and keeps usage tracking on whenever the language is not English. Loc's events drive
 * ReportMissing and the switch check; ReportClipped is called directly. InstallTime, Now and Send
 * are replaceable delegates so tests run the same paths, and ResetForTests undoes both the
 * subscriptions and those replacements. The reporting methods catch their own exceptions and
 * return false or nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Microsoft.Win32;
using Services.Utils;

namespace Services.Localization
{
    /// <summary>
    /// What the app reports back about its own languages. Three things:
    ///
    /// a missing translation (i18n_missing, through <see cref="Loc.MissingTranslation"/>);
    /// a line of text that did not fit where its page put it (i18n_clipped); and
    /// a switch to English inside the first week of install (i18n_switched_to_english).
    ///
    /// The first two are capped per process and only sent for a real, non-English,
    /// non-pseudo language.
    /// </summary>
    public static class I18nTelemetry
    {
        /// <summary>
        /// The window's end is inclusive: exactly seven days after install still counts.
        /// </summary>
        public static readonly TimeSpan SwitchWindow = TimeSpan.FromDays(7);
        public const int MaxMissingPerProcess = 20;
        public const int MaxClippedPerProcess = 20;

        /// <summary>
        /// Guards _attached and _screen. The two counters are read and bumped with Interlocked
        /// instead.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// These count only events Send accepted, so a failed send does not use up the cap of 20.
        /// </summary>
        private static int _missingSent;
        private static int _clippedSent;
        /// <summary>
        /// The screen callback from the latest Attach. A later Attach replaces it without
        /// subscribing again.
        /// </summary>
        private static Func<string> _screen;
        private static bool _attached;

        /// <summary>Injected so a test does not need a registered Telemetry or a network. Default: the real one.</summary>
        public static Func<DateTime?> InstallTime { get; set; } = ReadInstallTime;
        /// <summary>
        /// Local time, compared as is with the install time read from the registry.
        /// </summary>
        public static Func<DateTime> Now { get; set; } = () => DateTime.Now;
        /// <summary>
        /// Returns whether the event went out, and only a true result counts toward a cap. The last
        /// argument is the subject, such as "lang|key".
        /// </summary>
        public static Func<string, string, IDictionary<string, string>, string, bool> Send { get; set; } = (kind, msg, data, subject) => Telemetry.Event(kind, msg, data, subject);

        public static void Attach(Func<string> currentScreen)
        {
            // Only the callback is stored under the lock. _attached flips inside it, so the
            // subscriptions below happen once even if several threads call Attach.
            lock (Gate)
            {
                _screen = currentScreen;
                if (_attached) return;
                _attached = true;
            }
            Loc.MissingTranslation += OnMissing;
            Loc.Chosen += OnChosen;
            Loc.LanguageChanged += UpdateTracking;
            // Run once now so tracking matches the language already in force, before any change
            // event arrives.
            UpdateTracking();
        }

        /// <summary>Everything back to nothing, for tests.</summary>
        public static void ResetForTests()
        {
            lock (Gate)
            {
                // Handlers are removed only if Attach added them, so a second reset does nothing
                // extra.
                if (_attached) { Loc.MissingTranslation -= OnMissing; Loc.Chosen -= OnChosen; Loc.LanguageChanged -= UpdateTracking; }
                _attached = false; _screen = null; _missingSent = 0; _clippedSent = 0;
            }
            InstallTime = ReadInstallTime;
            Now = () => DateTime.Now;
            Send = (kind, msg, data, subject) => Telemetry.Event(kind, msg, data, subject);
            Loc.TrackUsage = false;
        }

        /// <summary>True when the UI is in a real translation, which is the only time a missing or clipped string means anything. Never English, and a pseudo-language is not a language someone chose.</summary>
        public static bool IsTranslatedUi => Loc.Language.Code != "en" && !Loc.Language.Pseudo;

        private static void UpdateTracking()
        {
            // Usage tracking is on for any language but English, pseudo-languages included. The
            // reports below skip pseudo-languages.
            try { Loc.TrackUsage = Loc.Language.Code != "en"; } catch (Exception) { }
        }

        private static string Screen()
        {
            // The screen name comes from the Attach callback, then Telemetry.LastScreen, then "".
            // A callback that throws also gives "".
            try { return _screen?.Invoke() ?? Telemetry.LastScreen ?? ""; } catch (Exception) { return ""; }
        }

        private static void OnMissing(string key, string lang, string area)
        {
            ReportMissing(key, lang, area, Screen());
        }

        /// <summary>Exposed so a test can drive it; the event handler is the only production caller.</summary>
        public static bool ReportMissing(string key, string lang, string area, string screen)
        {
            try
            {
                // Only a real language someone could choose is reported.
                var info = Languages.Find(lang);
                // The language passed in is checked, not Loc.Language. So a report for English, a
                // pseudo-language or an unknown code is dropped.
                if (info == null || info.Pseudo || info.Code == "en") return false;
                // CompareExchange with 0 and 0 is an atomic read that leaves the counter
                // unchanged.
                if (Interlocked.CompareExchange(ref _missingSent, 0, 0) >= MaxMissingPerProcess) return false;
                var data = new Dictionary<string, string>
                {
                    { "lang", lang }, { "screen", screen ?? "" }, { "key", key }, { "area", area },
                };
                if (!Send("i18n_missing", "Missing translation (" + lang + ")", data, lang + "|" + key)) return false;
                // Counted only after Send succeeds.
                Interlocked.Increment(ref _missingSent);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static bool ReportClipped(string lang, string screen, string key, string kind, double need, double have)
        {
            try
            {
                var info = Languages.Find(lang);
                if (info == null || info.Pseudo || info.Code == "en") return false;
                if (Interlocked.CompareExchange(ref _clippedSent, 0, 0) >= MaxClippedPerProcess) return false;
                var data = new Dictionary<string, string>
                {
                    { "lang", lang }, { "screen", screen ?? "" }, { "key", key },
                    { "kind", kind },
                    { "need_px", Math.Round(need).ToString(CultureInfo.InvariantCulture) },
                    { "have_px", Math.Round(have).ToString(CultureInfo.InvariantCulture) },
                };
                if (!Send("i18n_clipped", "Clipped text (" + lang + ")", data, lang + "|" + key)) return false;
                Interlocked.Increment(ref _clippedSent);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A switch TO English, inside the week after install. Any other switch is a
        /// preference and is not told anywhere; this one is a machine that shipped in a
        /// language someone did not expect, which is what a default has to be judged on.
        /// </summary>
        private static void OnChosen(string before, string now)
        {
            try
            {
                // Windows language, install time and now are read once and passed to the pure
                // check, so the decision and the payload see the same values.
                var windows = Loc.WindowsLanguageCode;
                var install = InstallTime();
                var now_ = Now();
                if (!ShouldReportSwitchToEnglish(before, now, windows, install, now_)) return;
                // Whole days are floored: installed 3.7 days ago gives "3". An install clock up to
                // an hour ahead passes the check and gives -1.
                var days = (int)Math.Floor((now_ - install.Value).TotalDays);
                Send("i18n_switched_to_english", "Switched to English within 7 days of install", new Dictionary<string, string>
                {
                    { "windows_lang", windows },
                    { "days_since_install", days.ToString(CultureInfo.InvariantCulture) },
                }, windows);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Every condition for "this machine shipped in a language it was not playing
        /// in". Public and pure, so the test drives the same function the app does.
        /// </summary>
        public static bool ShouldReportSwitchToEnglish(string before, string now, string windowsCode, DateTime? installTime, DateTime utcOrLocalNow)
        {
            // Every condition must hold: switching to English, from something else, on a Windows
            // language that is not English, with a known install time.
            if (!string.Equals(now, "en", StringComparison.OrdinalIgnoreCase)) return false;
            if (string.Equals(before, "en", StringComparison.OrdinalIgnoreCase)) return false;                  // already English
            if (string.IsNullOrEmpty(windowsCode) || string.Equals(windowsCode, "en", StringComparison.OrdinalIgnoreCase)) return false; // the system said English too
            if (installTime == null) return false;                                                               // zip/portable install, no date to measure from
            var days = utcOrLocalNow - installTime.Value;
            // Examples: install time 40 minutes after now passes; exactly seven days later passes;
            // seven days and one second fails.
            return days >= TimeSpan.FromHours(-1) && days <= SwitchWindow;                                        // -1h: an install clock that reads later than now
        }

        /// <summary>
        /// When this copy was installed, read as .NET ticks from the InstallTime value
        /// under the app's key in HKLM\SOFTWARE, 64-bit view first. Null when there is
        /// none, which is a zip or portable copy.
        /// </summary>
        public static DateTime? ReadInstallTime()
        {
            // The 64-bit view is tried first, then the 32-bit one. The first view with a usable
            // value wins, and an error in one view just moves on.
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = baseKey.OpenSubKey(@"Software\DraleRel", false))
                    {
                        long n;
                        // Whatever registry type holds the value is turned into text and parsed as
                        // a whole number of ticks.
                        var v = key?.GetValue("InstallTime")?.ToString();
                        // Zero, negative or out-of-range tick counts count as no install time. The
                        // DateTime built has Unspecified kind.
                        if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0
                            && n < DateTime.MaxValue.Ticks) return new DateTime(n);
                    }
                }
                catch (Exception) { }
            }
            return null;
        }
    }
}
