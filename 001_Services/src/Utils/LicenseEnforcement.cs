/*
 * Gates license enforcement behind the license_enforce feature flag and sends license telemetry
 * events. Each event carries the answer, the end reason, the app version and the trigger. Both
 * steps have test seams and swallow exceptions. A failed flag read counts as on.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Services.Definitions;

namespace Services.Utils
{
    //license expiry handling: gated by the feature flag license_enforce, telemetry on transitions
    public static class LicenseEnforcement
    {
        public const string Switch = "license_enforce";

        //telemetry event names:
        public const string GraceStarted = "license_grace_started";
        public const string ProToFree = "license_pro_to_free";

        public static Func<bool> IsOnOverride;            //seam: tests
        public static Action<string, IDictionary<string, string>> ReportOverride; //seam: no telemetry in tests (name = event kind)

        public static bool On()
        {
            try { return IsOnOverride != null ? IsOnOverride() : FeatureFlags.IsOnNow(Switch); }
            catch (Exception) { return true; } //a broken flag read must never switch enforcement off by accident
        }

        //what triggered the check that reaches this telemetry
        public static string Trigger { get { return _trigger.Value ?? "app"; } set { _trigger.Value = value; } }
        /// <summary>
        /// Because this is AsyncLocal, a value set in LicenseRecheck.Run reaches its own async
        /// continuations only; any other flow reads null and reports "app".
        /// </summary>
        static readonly AsyncLocal<string> _trigger = new AsyncLocal<string>();

        /// <summary>
        /// Telemetry failures are swallowed, so reporting never changes the outcome of a license
        /// check.
        /// </summary>
        public static void Report(string kind, RegistrationResponseTypes answer)
        {
            try
            {
                var data = new Dictionary<string, string>
                {
                    { "answer", answer.ToString() },
                    { "reason", ProEnded.LastReasonName() },
                    { "version", Constants.AppVersion },
                    { "trigger", Trigger }
                };
                if (ReportOverride != null) ReportOverride(kind, data);
                else Telemetry.Event(kind, "License: " + kind, data, null);
            }
            catch (Exception) { }
        }
    }
}
