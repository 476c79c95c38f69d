/*
 * Keeps the protection alerts shown on this PC (spyware blocker, outgoing firewall, secrets guard,
 * ransomware shield) with the answer given to each, and sends them once a day to the API servers
 * (UploadPath on each of UsageStats.Bases, gzip JSON through UsageStats.PostGzip), so that the
 * trust ratings behind the alerts can be checked. Only the alert kind and mode, the program's file
 * name (never its folder), its trust level and publisher, the answer and the times leave the
 * machine. Nothing is kept or sent unless the user turned usage stats on; the daily send follows
 * UsageStats: off clears the queue, the old server and a try within MinBetweenTries wait, a batch
 * is removed after a 2xx or a 400/413 answer and kept for the next day otherwise. The queue is one
 * JSON file beside the usage stats store, at most MaxKept alerts, oldest first out. Never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Services.Definitions;
using Services.TrustRating;

namespace Services.Utils
{
    public static class AlertReports
    {
        /// <summary>Path only; appended to each of UsageStats.Bases.</summary>
        public const string UploadPath = "/api/alerts";
        public const int MaxKept = 200;

        private static readonly string StoreFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "alert-reports.json");

        private static readonly object Gate = new object();

        private sealed class Alert
        {
            /// <summary>Matches an answer to its alert; a hash of kind and full path, never sent.</summary>
            [JsonProperty("key")] public string Key;
            [JsonProperty("kind")] public string Kind;
            [JsonProperty("mode", NullValueHandling = NullValueHandling.Ignore)] public string Mode;
            [JsonProperty("file")] public string File;
            [JsonProperty("trust", NullValueHandling = NullValueHandling.Ignore)] public string Trust;
            [JsonProperty("publisher", NullValueHandling = NullValueHandling.Ignore)] public string Publisher;
            [JsonProperty("shown")] public DateTime ShownUtc;
            [JsonProperty("answer", NullValueHandling = NullValueHandling.Ignore)] public string Answer;
            [JsonProperty("answered", NullValueHandling = NullValueHandling.Ignore)] public DateTime? AnsweredUtc;
        }

        private sealed class Store
        {
            public List<Alert> Alerts = new List<Alert>();
            public DateTime? LastTryUtc;
        }

        /// <summary>
        /// Notes an alert of kind (blocker, firewall, secrets, shield) about the program at path,
        /// with its trust rating and the alert's mode (null, or alert-only).
        /// </summary>
        public static void Record(string kind, string path, TrustResult trust, string mode)
        {
            if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(path) || !Consent()) return;
            var a = new Alert
            {
                Key = KeyOf(kind, path),
                Kind = kind,
                Mode = string.IsNullOrEmpty(mode) ? null : mode,
                File = SafeFileName(path),
                Trust = trust?.Level.ToString(),
                Publisher = string.IsNullOrEmpty(trust?.Publisher) ? null : trust.Publisher,
                ShownUtc = DateTime.UtcNow
            };
            Mutate(s =>
            {
                s.Alerts.Add(a);
                if (s.Alerts.Count > MaxKept) s.Alerts.RemoveRange(0, s.Alerts.Count - MaxKept);
                return true;
            });
        }

        /// <summary>
        /// Notes the answer (block, allow, allow-refused) to the newest unanswered alert of kind
        /// about the program at path; without such an alert nothing is noted.
        /// </summary>
        public static void Answer(string kind, string path, string answer)
        {
            if (string.IsNullOrEmpty(kind) || string.IsNullOrEmpty(path) || string.IsNullOrEmpty(answer) || !Consent()) return;
            string key = KeyOf(kind, path);
            Mutate(s =>
            {
                Alert open = s.Alerts.LastOrDefault(x => x.Key == key && x.Answer == null);
                if (open == null) return false;
                open.Answer = answer;
                open.AnsweredUtc = DateTime.UtcNow;
                return true;
            });
        }

        /// <summary>The daily upload, in the same steps and with the same results as UsageStats.TrySendDaily.</summary>
        public static UsageStats.SendResult TrySendDaily()
        {
            try
            {
                if (!Consent() || !UsageStats.KillSwitchOn())
                {
                    Mutate(s => { if (s.Alerts.Count == 0) return false; s.Alerts.Clear(); return true; });
                    return UsageStats.SendResult.Off;
                }
                if (UsageStats.OnOldServer()) return UsageStats.SendResult.OldServer;

                DateTime now = DateTime.UtcNow;
                List<Alert> batch = null;
                bool due = true;
                Mutate(s =>
                {
                    // A last try later than now, from a clock moved back, counts as due.
                    if (s.LastTryUtc.HasValue && now - s.LastTryUtc.Value < UsageStats.MinBetweenTries && now >= s.LastTryUtc.Value) { due = false; return false; }
                    if (s.Alerts.Count == 0) return false;
                    // Written before the post, so a failed send also waits a day.
                    s.LastTryUtc = now;
                    batch = s.Alerts.ToList();
                    return true;
                });
                if (!due) return UsageStats.SendResult.NotDue;
                if (batch == null) return UsageStats.SendResult.Empty;

                string json = JsonConvert.SerializeObject(new
                {
                    schema = 1,
                    v = Constants.AppVersion,
                    alerts = batch.Select(x => new { x.Kind, x.Mode, x.File, x.Trust, x.Publisher, Shown = Unix(x.ShownUtc), Answer = x.Answer, Answered = x.AnsweredUtc.HasValue ? Unix(x.AnsweredUtc.Value) : (long?)null })
                }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver() });
                byte[] gz = UsageStats.Gzip(json);
                int status = 0;
                foreach (string b in UsageStats.Bases())
                {
                    status = UsageStats.PostGzip(b.TrimEnd('/') + UploadPath, gz);
                    // No answer, a 429 or a 5xx moves on to the next base; anything else settles it.
                    if (status >= (int)HttpStatusCode.OK && status < (int)HttpStatusCode.InternalServerError && status != 429) break;
                }
                bool ok = status >= 200 && status < 300;
                bool reject = status == (int)HttpStatusCode.BadRequest || status == (int)HttpStatusCode.RequestEntityTooLarge;
                if (!ok && !reject) return UsageStats.SendResult.Failed;
                // Exactly the alerts sent go; an answer or alert that arrived meanwhile stays.
                Mutate(s => s.Alerts.RemoveAll(x => batch.Any(y => y.Key == x.Key && y.ShownUtc == x.ShownUtc && y.Answer == x.Answer)) > 0);
                return ok ? UsageStats.SendResult.Sent : UsageStats.SendResult.Rejected;
            }
            catch (Exception) { return UsageStats.SendResult.Failed; }
        }

        private static bool Consent()
        {
            try { return UsageStats.Enabled; }
            catch (Exception) { return false; }
        }

        private static long Unix(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static string SafeFileName(string path)
        {
            // Only the part after the last separator: C:\Tools\a.exe gives a.exe.
            string p = path.Replace('/', '\\').TrimEnd('\\');
            return p.Substring(p.LastIndexOf('\\') + 1);
        }

        private static string KeyOf(string kind, string path)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(kind + "|" + path.ToLowerInvariant())).Take(12).Select(b => b.ToString("x2")));
        }

        // One read-change-write of the store under the lock, written only when change returns
        // true; a failure loses only this change.
        private static void Mutate(Func<Store, bool> change)
        {
            lock (Gate)
            {
                try
                {
                    Store s = null;
                    try { if (File.Exists(StoreFile)) s = JsonConvert.DeserializeObject<Store>(File.ReadAllText(StoreFile)); }
                    catch (Exception) { }
                    s = s ?? new Store();
                    if (s.Alerts == null) s.Alerts = new List<Alert>();
                    if (!change(s)) return;
                    Directory.CreateDirectory(Path.GetDirectoryName(StoreFile));
                    File.WriteAllText(StoreFile, JsonConvert.SerializeObject(s));
                }
                catch (Exception) { }
            }
        }
    }
}
