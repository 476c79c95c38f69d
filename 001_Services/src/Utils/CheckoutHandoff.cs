/*
 * Turns a checkout address into one that carries a fresh token, and in the same step asks the
 * background service to start watching that token. Prepare is the entry point: it draws a token
 * from NewToken, rewrites the address with WithToken, then passes the token and source to
 * HandOver. HandOver checks both, checks the feature flag and sends a WatchCheckout request. Every
 * caller shares the static delegates NewToken, WatchOn, Send and Log, and each can be replaced.
 * Every failure ends in false or in the unchanged address, never in an exception.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Services.Admin;

namespace Services.Utils
{
    // The app's side of the checkout handoff: it makes the token that travels to the checkout page and hands it to the service that will watch for the payment.
    public static class CheckoutHandoff
    {
        public const string Feature = "checkoutwatch";

        /// <summary>
        /// Accepts exactly 32 lowercase hexadecimal characters; uppercase letters, null or any
        /// other length give false.
        /// </summary>
        public static bool IsToken(string t)
        {
            return t != null && Regex.IsMatch(t, "^[0-9a-f]{32}$");
        }

        // The sources the service will accept, one per place that opens the checkout.
        public static readonly string[] Sources = { "offer_popup", "expired_popup", "winback_popup", "uninstall_offer", "pro_ended", "renew_popup" };

        /// <summary>
        /// Replaceable hooks. WatchOn turns any exception from the flag lookup into false, so a
        /// broken flag store reads as off.
        /// </summary>
        public static Func<string> NewToken = ActivationLookup.NewCheckoutToken;
        public static Func<bool> WatchOn = () => { try { return FeatureFlags.IsOn(Feature); } catch (Exception) { return false; } };
        public static Func<AdminRequest, AdminResponse> Send = r => AdminChannel.Send(r);
        public static Action<string> Log = DefaultLog;

        public static bool IsSource(string s)
        {
            return s != null && Array.IndexOf(Sources, s) >= 0;
        }

        // The address that travels to the checkout: the same address, with ct= carrying the token. A token already on the address is replaced rather than doubled.
        public static string WithToken(string url, string token)
        {
            if (string.IsNullOrEmpty(url)) return url;
            string frag = "";
            int h = url.IndexOf('#');
            if (h >= 0) { frag = url.Substring(h); url = url.Substring(0, h); }
            int q = url.IndexOf('?');
            if (q >= 0)
            {
                string query = string.Join("&", url.Substring(q + 1).Split(new[] { '&' })
                    .Where(p => p.Length > 0 && !p.StartsWith("ct=", StringComparison.OrdinalIgnoreCase) && !p.Equals("ct", StringComparison.OrdinalIgnoreCase)));
                url = url.Substring(0, q) + (query.Length > 0 ? "?" + query : "");
            }
            // The fragment cut off above goes back on last, so the token stays in the query and
            // not after the '#'.
            return url + (url.Contains("?") ? "&" : "?") + "ct=" + Uri.EscapeDataString(token) + frag;
        }

        // The call each opener makes where it builds its address: new token, the address that travels with it, and the handoff to the service. Never throws — a failed handoff changes nothing about the checkout page.
        public static string Prepare(string url, string source)
        {
            try
            {
                string token = NewToken();
                string withToken = WithToken(url, token);
                // The handover's result is not checked, so the returned address carries the token
                // even when the service refused it.
                HandOver(token, source);
                return withToken;
            }
            catch (Exception) { return url; }
        }

        // Hands a watched token to the service. Only with the checkout watch on, and a valid token by a source this client knows. Returns whether the service took it.
        public static bool HandOver(string token, string source)
        {
            try
            {
                if (!IsToken(token) || !IsSource(source)) { Log("[Checkout] " + (source ?? "?") + ": not a valid token or source, not handed over"); return false; }
                if (!WatchOn()) { Log("[Checkout] " + source + ": checkout watch is off (" + Feature + " / old license server), token not handed over"); return false; }
                // Name carries the source and Value the token. A null reply is logged as the
                // service being unavailable and counts as not taken.
                var a = Send(new AdminRequest { Command = "WatchCheckout", Name = source, Value = token });
                Log("[Checkout] " + source + ": token handed to the service: " + (a?.Code ?? "service not available"));
                return a != null && a.Ok;
            }
            catch (Exception) { return false; }
        }

        private static void DefaultLog(string line)
        {
            try
            {
                System.IO.File.AppendAllText(System.IO.Path.Combine(FileUtils.GetLogsFolder(), "DraleRel.Checkout.log"), "[" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "] " + line + Environment.NewLine);
            }
            catch (Exception) { }
        }
    }
}
