/*
 * What a licence server answer says beside its result: why a subscription ended, whether a payment
 * is past due, when the provider retries the payment, and which billing provider holds the
 * subscription. None of it changes the result itself.
 */
using System;

namespace Services.Utils
{
    public sealed class LicenseAnswerExtras
    {
        public ProEndReason Reason { get; set; }
        public bool PastDue { get; set; }
        /// <summary>
        /// When the provider tries the payment again (UTC); null when not said.
        /// </summary>
        public DateTime? Retry { get; set; }
        public BillingProvider Provider { get; set; }
    }
}
