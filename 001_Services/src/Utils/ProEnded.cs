/*
 * How the last Pro subscription ended. LastAnswer holds the extras of the most recent definite
 * licence server answer in this process (null until one arrives); SubscriptionUtils sets it.
 * Deserialize reads a stored ProEndedState record (JSON); a missing, empty or garbled record reads
 * as an empty state. Nothing here makes the product Pro.
 */
using System;
using Newtonsoft.Json;

namespace Services.Utils
{
    public static class ProEnded
    {
        private static readonly object Gate = new object();
        private static LicenseAnswerExtras _lastAnswer;

        public static LicenseAnswerExtras LastAnswer
        {
            get { lock (Gate) return _lastAnswer; }
            internal set { lock (Gate) _lastAnswer = value; }
        }

        /// <summary>
        /// The reason of the last answer by name ("Unknown" when there is none).
        /// </summary>
        public static string LastReasonName()
        {
            LicenseAnswerExtras x = LastAnswer;
            return (x == null ? ProEndReason.Unknown : x.Reason).ToString();
        }

        public static ProEndedState Deserialize(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new ProEndedState();
            try
            {
                ProEndedState s = JsonConvert.DeserializeObject<ProEndedState>(json) ?? new ProEndedState();
                if (s.EndedDate == null) s.EndedDate = "";
                return s;
            }
            catch (Exception) { return new ProEndedState(); }
        }
    }
}
