/*
 * Asks the licence server whether a checkout has been paid for. lookup.php takes the checkout token
 * (p0) and this PC's licence-server id (p1), each base64-encoded and URL-escaped like computers.php,
 * on the bases only the new server has, and answers JSON {"result":"paid","code":"..."} once the
 * payment has gone through ("pending" before). The first base that gives a result answers; none
 * gives LookupAnswer.Offline. A code found here is only handed on: it becomes a licence only when
 * the licence server confirms it (SubscriptionUtils). NewCheckoutToken makes the token that travels
 * with a checkout page.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Services.Definitions;

namespace Services.Utils
{
    public sealed class ActivationLookup
    {
        public LookupAnswer ByCheckoutToken(string token, string machineId)
        {
            if (!IsToken(token)) return LookupAnswer.Offline;
            string fields = "p0=" + B64(token) + "&p1=" + B64((machineId ?? "").ToLowerInvariant()) + Constants.LicenseQueryExtras();
            foreach (string b in Constants.NewServerOnlyBases())
            {
                string body;
                // A transport error moves on to the next base.
                try { body = LicenseRequest.Send(b, "lookup.php", fields, (int)Constants.LICENSE_SERVER_TIMEOUT.TotalMilliseconds); }
                catch (Exception) { continue; }
                LookupAnswer a = Parse(body);
                if (a != null) return a;
            }
            return LookupAnswer.Offline;
        }

        /// <summary>
        /// 32 lowercase hexadecimal characters from the system's random number generator.
        /// </summary>
        public static string NewCheckoutToken()
        {
            byte[] bytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            StringBuilder sb = new StringBuilder(32);
            foreach (byte x in bytes) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        // A garbled body or one without a result is no answer (null).
        private static LookupAnswer Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            JObject j;
            try { j = JObject.Parse(json); } catch (Exception) { return null; }
            string result = ((string)j["result"] ?? "").Trim().ToLowerInvariant();
            if (result.Length == 0) return null;
            string code = ((string)j["code"] ?? "").Replace("-", "").Replace(" ", "").Trim();
            return new LookupAnswer { Result = result, Code = code };
        }

        private static bool IsToken(string t)
        {
            if (t == null || t.Length != 32) return false;
            foreach (char c in t) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        private static string B64(string s) { return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""))); }
    }
}
