/*
 * Billing provider identifier, with Unknown as the default first value.
 */
using System.Security.Cryptography;

namespace Services.Utils
{
    public enum BillingProvider { Unknown, Stripe, FastSpring, TwoCheckout, PayPal }
}
