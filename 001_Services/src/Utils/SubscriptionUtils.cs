/*
 * The licence check. The activation code is stored as ActivationCode under
 * HKEY_CURRENT_USER\Software\SpyZooka (DevOverrides.LicenseKey may name another key there); when
 * the user has none, the machine copy under HKEY_LOCAL_MACHINE\SOFTWARE\SpyZooka that the service
 * keeps (LicenseKeyWriter) is read. Only the licence server can turn a code into a valid licence:
 * DoOnlineCheck sends the code (p0) and this PC's id (p1), base64-encoded like computers.php, to
 * check.php on each licence base of Constants in turn (POST; GET on the old server, see
 * LicenseRequest) within LICENSE_SERVER_TIMEOUT and reads the JSON answer
 * {"result":"valid|expired|invalid|used","reason":..,"past_due":..,"retry":..,"provider":..,"email":..};
 * when no base gives such an answer the result is SERVER_ERROR.
 * ApplyBackgroundOnlineCheckResult turns an answer into the status that getRegistrationStatus
 * reports: VALID_CODE only when the licence server itself said so for the stored code, a definite
 * no makes the product free at once (the code is kept), and no answer changes nothing. Statuses
 * live in this process only; nothing stored on disk makes the product Pro. With no code the
 * status is NO_LICENSE_PROVIDED; with a code that the licence server has not confirmed it is
 * SERVER_ERROR, which no caller takes as a valid licence. A valid answer counts only from the
 * product's own servers: with the developer server override or a test sender
 * (LicenseRequest.SendOverride) in place it is taken as no answer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Services.Definitions;
using Services.Interfaces;

namespace Services.Utils
{
    public class SubscriptionUtils
    {
        private const string UserKey = @"Software\SpyZooka";
        private const string MachineKey = @"SOFTWARE\SpyZooka";
        private const string CodeValue = "ActivationCode";
        private const string CheckScript = "check.php";

        /// <summary>
        /// Per cleaned code: the licence server's last definite answer in this process, and the
        /// status applied from it.
        /// </summary>
        private sealed class Known
        {
            public RegistrationResponseTypes ServerSaid = RegistrationResponseTypes.UNKNOWN;
            public DateTime ServerSaidUtc;
            public RegistrationResponseTypes Applied = RegistrationResponseTypes.UNKNOWN;
            public DateTime? ValidUtc;
        }

        private static readonly object Gate = new object();
        private static readonly Dictionary<string, Known> ByCode = new Dictionary<string, Known>(StringComparer.Ordinal);

        private readonly ILog _log;

        public SubscriptionUtils() : this(null) { }

        /// <summary>
        /// log receives the licence server traffic (null = silent).
        /// </summary>
        public SubscriptionUtils(ILog log)
        {
            _log = log;
        }

        public string getActivationCode()
        {
            string redirected = DevOverrides.LicenseKey;
            if (redirected != null) return ReadCode(Registry.CurrentUser, redirected);
            string code = ReadCode(Registry.CurrentUser, UserKey);
            if (code != null) return code;
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    return ReadCode(hklm, MachineKey);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The licence status of activationCode, or of the stored code when it is empty, after
        /// asking the licence server.
        /// </summary>
        public RegistrationResponseTypes getRegistrationStatus(string activationCode)
        {
            return getRegistrationStatus(activationCode, true);
        }

        /// <summary>
        /// The licence status of activationCode, or of the stored code when it is empty. With
        /// checkOnline the licence server is asked first; without, the status applied in this
        /// process is returned (SERVER_ERROR while the server has not answered for the code).
        /// </summary>
        public RegistrationResponseTypes getRegistrationStatus(string activationCode, bool checkOnline)
        {
            string code = Clean(string.IsNullOrWhiteSpace(activationCode) ? getActivationCode() : activationCode);
            if (code.Length == 0)
            {
                return RegistrationResponseTypes.NO_LICENSE_PROVIDED;
            }
            if (checkOnline) Apply(code, Ask(code));
            lock (Gate)
            {
                Known k;
                if (ByCode.TryGetValue(code, out k) && k.Applied != RegistrationResponseTypes.UNKNOWN) return k.Applied;
            }
            // No licence server answer is had for this code: it stays unconfirmed.
            return RegistrationResponseTypes.SERVER_ERROR;
        }

        /// <summary>
        /// Asks the licence server about the stored code; NO_LICENSE_PROVIDED without one (no
        /// traffic), SERVER_ERROR when no server answered. The answer is not applied yet.
        /// </summary>
        public RegistrationResponseTypes DoOnlineCheck()
        {
            string code = Clean(getActivationCode());
            if (code.Length == 0) return RegistrationResponseTypes.NO_LICENSE_PROVIDED;
            return Ask(code);
        }

        /// <summary>
        /// Applies an answer of DoOnlineCheck to the stored code. VALID_CODE is applied only when
        /// the licence server gave it for that code; a definite no is applied as it is; anything
        /// else (no answer) keeps the status as it was.
        /// </summary>
        public void ApplyBackgroundOnlineCheckResult(RegistrationResponseTypes answer)
        {
            string code = Clean(getActivationCode());
            if (code.Length == 0) return;
            Apply(code, answer);
        }

        /// <summary>
        /// Applies the licence server's valid answer for the stored code; without one it changes
        /// nothing.
        /// </summary>
        public void UpdateSubscriptionInfromation()
        {
            ApplyBackgroundOnlineCheckResult(RegistrationResponseTypes.VALID_CODE);
        }

        /// <summary>
        /// True for the licence server's definite no: expired, invalid, or used up on other PCs.
        /// </summary>
        public static bool IsClearNegativeAnswerFor(RegistrationResponseTypes answer)
        {
            return answer == RegistrationResponseTypes.LICENSE_EXPIRED
                || answer == RegistrationResponseTypes.INVALID_CODE
                || answer == RegistrationResponseTypes.CODE_ALREADY_USED;
        }

        /// <summary>
        /// This PC's id as the licence server knows it: 32 lowercase hex characters derived from
        /// the Windows MachineGuid (the machine name when there is none), the same on every call.
        /// </summary>
        public string MachineIdForLicenseServer()
        {
            string source = null;
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                {
                    source = key?.GetValue("MachineGuid") as string;
                }
            }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(source)) source = Environment.MachineName ?? "";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("dralerel-license:" + source.Trim().ToLowerInvariant()));
                return string.Concat(hash.Take(16).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// A hint for statistics only, never a licence: a code is stored (more than 3 characters)
        /// and the licence server has not said no to it in this process.
        /// </summary>
        public bool MayBePaidUser()
        {
            string code = Clean(getActivationCode());
            if (code.Length <= 3) return false;
            lock (Gate)
            {
                Known k;
                return !(ByCode.TryGetValue(code, out k) && IsClearNegativeAnswerFor(k.Applied));
            }
        }

        /// <summary>
        /// When the licence server last confirmed the stored code in this process (UTC), or null.
        /// </summary>
        public DateTime? LastValidCheckUtc()
        {
            string code = Clean(getActivationCode());
            if (code.Length == 0) return null;
            lock (Gate)
            {
                Known k;
                return ByCode.TryGetValue(code, out k) ? k.ValidUtc : null;
            }
        }

        /// <summary>
        /// Forgets the licence status of the stored code; unless keepActivationCode, the code
        /// itself is deleted too (the user's value, and the machine copy where this process may
        /// write it).
        /// </summary>
        public void RemoveSubscriptionInfromation(bool keepActivationCode)
        {
            string stored = getActivationCode();
            string code = Clean(stored);
            lock (Gate)
            {
                if (code.Length > 0) ByCode.Remove(code);
            }
            if (keepActivationCode || code.Length == 0) return;
            string userKey = DevOverrides.LicenseKey ?? UserKey;
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(userKey, true))
                    key?.DeleteValue(CodeValue, false);
            }
            catch (Exception ex) { Log("[License] removing the activation code failed: " + ex.Message); }
            if (DevOverrides.LicenseStorageRedirected) return;
            try
            {
                using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = hklm.OpenSubKey(MachineKey, true))
                {
                    if (key != null && Clean(key.GetValue(CodeValue) as string) == code) key.DeleteValue(CodeValue, false);
                }
            }
            catch (Exception ex) { Log("[License] the machine copy of the activation code stays: " + ex.Message); }
        }

        private void Apply(string code, RegistrationResponseTypes answer)
        {
            lock (Gate)
            {
                Known k = Get(code);
                if (answer == RegistrationResponseTypes.VALID_CODE)
                {
                    // Only the licence server's own word for this code makes it valid.
                    if (k.ServerSaid != RegistrationResponseTypes.VALID_CODE)
                    {
                        Log("[License] VALID_CODE not applied: the licence server did not give it for this code");
                        return;
                    }
                    k.Applied = RegistrationResponseTypes.VALID_CODE;
                    k.ValidUtc = k.ServerSaidUtc;
                }
                else if (IsClearNegativeAnswerFor(answer))
                {
                    k.Applied = answer;
                }
            }
        }

        private RegistrationResponseTypes Ask(string code)
        {
            string fields = "p0=" + B64(code) + "&p1=" + B64(MachineIdForLicenseServer()) + Constants.LicenseQueryExtras();
            int timeoutMs = (int)Constants.LICENSE_SERVER_TIMEOUT.TotalMilliseconds;
            foreach (string b in Constants.LicenseServerBases())
            {
                string body;
                try { body = LicenseRequest.Send(b, CheckScript, fields, timeoutMs); }
                catch (Exception ex)
                {
                    // This base failed: the next one is tried.
                    Log("[License] " + b + CheckScript + ": " + ex.Message);
                    continue;
                }
                LicenseAnswerExtras extras;
                string email;
                RegistrationResponseTypes? answer = ParseAnswer(body, out extras, out email);
                if (answer == null) continue;
                LicenseServers.Answered(b);
                // Rests on the base that answered: an override removed mid-check does not make this machine's answer count.
                if (answer == RegistrationResponseTypes.VALID_CODE && (!Constants.ProductLicenseBases().Contains(b) || LicenseRequest.SendOverride != null))
                {
                    Log("[License] " + b + CheckScript + " said valid, which is not taken: not the product's licence server");
                    return RegistrationResponseTypes.SERVER_ERROR;
                }
                lock (Gate)
                {
                    Known k = Get(code);
                    k.ServerSaid = answer.Value;
                    k.ServerSaidUtc = DateTime.UtcNow;
                }
                ProEnded.LastAnswer = extras;
                if (answer == RegistrationResponseTypes.VALID_CODE && email != null) ProAccountStore.Save(code, email);
                Log("[License] " + b + CheckScript + ": " + answer.Value);
                return answer.Value;
            }
            return RegistrationResponseTypes.SERVER_ERROR;
        }

        /// <summary>
        /// The definite result of a check.php answer, or null for anything else (garbled, busy,
        /// unknown result).
        /// </summary>
        private static RegistrationResponseTypes? ParseAnswer(string json, out LicenseAnswerExtras extras, out string email)
        {
            extras = null;
            email = null;
            if (string.IsNullOrWhiteSpace(json)) return null;
            JObject j;
            try { j = JObject.Parse(json); } catch (Exception) { return null; }
            RegistrationResponseTypes answer;
            switch (((string)j["result"] ?? "").Trim().ToLowerInvariant())
            {
                case "valid": answer = RegistrationResponseTypes.VALID_CODE; break;
                case "expired": answer = RegistrationResponseTypes.LICENSE_EXPIRED; break;
                case "invalid": answer = RegistrationResponseTypes.INVALID_CODE; break;
                case "used": answer = RegistrationResponseTypes.CODE_ALREADY_USED; break;
                default: return null;
            }
            extras = new LicenseAnswerExtras
            {
                Reason = Named(j["reason"], ProEndReason.Unknown),
                PastDue = j["past_due"] != null && j["past_due"].Type == JTokenType.Boolean && (bool)j["past_due"],
                Retry = Utc(j["retry"]),
                Provider = Named(j["provider"], BillingProvider.Unknown)
            };
            string e = j["email"] != null && j["email"].Type == JTokenType.String ? ((string)j["email"]).Trim() : "";
            if (e.Length > 2 && e.Length <= 254 && e.IndexOf('@') > 0) email = e;
            return answer;
        }

        // A name the enum defines (case-insensitive); anything else is the fallback.
        private static T Named<T>(JToken token, T fallback) where T : struct
        {
            string s = token != null && token.Type == JTokenType.String ? ((string)token).Trim() : "";
            T v;
            return s.Length > 0 && !char.IsDigit(s[0]) && Enum.TryParse(s, true, out v) && Enum.IsDefined(typeof(T), v) ? v : fallback;
        }

        private static DateTime? Utc(JToken token)
        {
            if (token == null) return null;
            if (token.Type == JTokenType.Date)
            {
                // A time without a zone is taken as UTC.
                DateTime d = (DateTime)token;
                return d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime();
            }
            DateTime t;
            string s = token.Type == JTokenType.String ? (string)token : null;
            return !string.IsNullOrEmpty(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t)
                ? DateTime.SpecifyKind(t, DateTimeKind.Utc)
                : (DateTime?)null;
        }

        private static Known Get(string code)
        {
            Known k;
            if (!ByCode.TryGetValue(code, out k)) ByCode[code] = k = new Known();
            return k;
        }

        private static string ReadCode(RegistryKey root, string path)
        {
            try
            {
                using (var key = root.OpenSubKey(path, false))
                {
                    string code = (key?.GetValue(CodeValue) as string)?.Trim();
                    return string.IsNullOrEmpty(code) ? null : code;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // The code as the licence server knows it: no dashes or spaces.
        private static string Clean(string code) { return (code ?? "").Replace("-", "").Replace(" ", "").Trim(); }

        private static string B64(string s) { return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""))); }

        private void Log(string line)
        {
            try { _log?.Info(line); } catch (Exception) { }
        }
    }
}
