/*
 * The licence status as a feature gate sees it: Pro (the licence server confirmed the code), Free
 * (no code, or a definite no from the licence server) or Unknown (no answer yet). A
 * RegistrationResponseTypes converts to it, so a status compares with ProCheckResult.Free directly;
 * SERVER_ERROR and UNKNOWN are never Free, so a missing answer is not taken for a lapsed licence.
 */
using System;
using Services.Definitions;

namespace Services.Utils
{
    public struct ProCheckResult : IEquatable<ProCheckResult>
    {
        public static readonly ProCheckResult Unknown = new ProCheckResult(0);
        public static readonly ProCheckResult Free = new ProCheckResult(1);
        public static readonly ProCheckResult Pro = new ProCheckResult(2);

        private readonly int _value;

        private ProCheckResult(int value) { _value = value; }

        public static implicit operator ProCheckResult(RegistrationResponseTypes status)
        {
            if (status == RegistrationResponseTypes.VALID_CODE) return Pro;
            if (status == RegistrationResponseTypes.NO_LICENSE_PROVIDED || SubscriptionUtils.IsClearNegativeAnswerFor(status)) return Free;
            return Unknown;
        }

        public static bool operator ==(ProCheckResult a, ProCheckResult b) { return a._value == b._value; }
        public static bool operator !=(ProCheckResult a, ProCheckResult b) { return a._value != b._value; }

        public bool Equals(ProCheckResult other) { return _value == other._value; }
        public override bool Equals(object obj) { return obj is ProCheckResult && Equals((ProCheckResult)obj); }
        public override int GetHashCode() { return _value; }
        public override string ToString() { return _value == 2 ? "Pro" : _value == 1 ? "Free" : "Unknown"; }
    }
}
