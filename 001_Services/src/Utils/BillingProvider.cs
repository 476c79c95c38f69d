/*
 * Billing provider identifier, with Unknown as the default first value.
 */
using System.Security.Cryptography;
using Services.License;

namespace Services.Utils
{
    public enum BillingProvider { Unknown, Stripe, FastSpring, TwoCheckout, PayPal }
}
