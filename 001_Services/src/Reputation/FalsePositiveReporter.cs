/*
 * Builds a false-positive report for one detection, sends it as JSON to each configured API base
 * in turn, and keeps reports that could not be delivered in a JSON queue file to retry later.
 * Report is the entry point: it checks the remote flag, calls Build, then TrySend, which maps each
 * HTTP status through Classify. A Queued result goes to Enqueue, and a Sent result also flushes
 * older entries through RetryQueued. The network call, clock, install id, versions and signer
 * lookup are delegate properties with defaults, and all queue file access is serialized on one
 * static lock.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Services.Antispyware;
using Services.Definitions;
using Services.Localization;
using Services.Utils;

namespace Services.Reputation
{
    /// <summary>
    /// Reports a false detection to the DraleRel backend.
    /// </summary>
    public class FalsePositiveReporter
    {
        public const string ApiPath = "/api/fp-report";
        /// <summary>
        /// Enqueue drops the oldest entries beyond this many.
        /// </summary>
        public const int MaxQueued = 50;
        /// <summary>
        /// RetryQueued discards an entry once its Tries reaches this.
        /// </summary>
        public const int MaxTries = 20;
        public const int MaxComment = 1000;
        public const int MaxEmail = 254;
        /// <summary>
        /// RetryQueued discards entries whose report was created longer ago than this, whatever
        /// their try count.
        /// </summary>
        public static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

        /// <summary>
        /// Static and mutable, so every instance tries the same bases, in array order.
        /// </summary>
        public static string[] BaseUrls = Constants.ApiServerBases();

        /// <summary>
        /// Location of the retry queue; SaveQueue writes a sibling ".tmp" file while saving and
        /// deletes this file when the queue empties.
        /// </summary>
        public string QueueFile
        {
            get; set;
        } = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "DraleRel", "fp-reports.json");

        /// <summary>
        /// Used by Build only when the detection has a quarantine id; null skips that hashing
        /// route.
        /// </summary>
        public QuarantineService Quarantine
        {
            get; set;
        } = QuarantineService.Default;

        public static string ThanksText
        {
            get
            {
                return Loc.T("Engine.FalsePositive.Thanks");
            }
        }

        /// <summary>
        /// The one place a caller's FpResult becomes words.
        /// </summary>
        public static string MessageFor(FpResult r)
        {
            // Queued counts as success to the user, because the report will be retried.
            if (r == FpResult.Sent || r == FpResult.Queued)
            {
                return ThanksText;
            }

            // Every other result, including Rejected, gets the refusal text.
            return r == FpResult.Off ? Loc.T("Engine.FalsePositive.Off")
                                     : Loc.T("Engine.FalsePositive.Refused");
        }

        /// <summary>True when the typed contact address is fine (empty counts as fine - it is optional).</summary>
        public static bool EmailOk(string email)
        {
            string e = (email ?? "").Trim();
            return e.Length == 0 || (e.Length <= MaxEmail && Regex.IsMatch(e, @"^[^@\s]+@[^@\s]+\.[^@\s]{2,}$"));
        }

        /// <summary>
        /// Takes the full URL and JSON body and returns the HTTP status, or a negative number when
        /// no status was received; Classify interprets it.
        /// </summary>
        public Func<string, byte[], int> Send
        {
            get; set;
        } = DefaultSend;
        public Func<string> InstallId
        {
            get; set;
        } = Utils.AppCounting.LinkInstallId;
        public Func<int?> DefinitionsVersion
        {
            get; set;
        } = DefaultDefinitionsVersion;
        public Func<string> AppVersion
        {
            get; set;
        } = DefaultAppVersion;
        public Func<string, string> Signer
        {
            get; set;
        } = DefaultSigner;
        /// <summary>
        /// Used for CreatedUtc, queue due times and age checks, so all of them follow whatever
        /// clock is set here.
        /// </summary>
        public Func<DateTime> UtcNow
        {
            get; set;
        } = () => DateTime.UtcNow;

        /// <summary>
        /// Build the report from the detection and the person's comment (trimmed, empty dropped).
        /// A missing or locked file just leaves the hashes empty.
        /// </summary>
        public FalsePositiveReport Build(DetectionRef d, string comment, string email)
        {
            // Hashes that are not exactly the right hex length become null here, which forces
            // recomputation below. A false SuspiciousNew becomes null so the field is left out of
            // the JSON.
            FalsePositiveReport r = new FalsePositiveReport
            {
                ReportId = Guid.NewGuid().ToString("N"),
                Detection = Trim(d.Name, 255),
                Source = d.Source,
                CreatedUtc = UtcNow(),
                Sha256 = Hex(d.Sha256, 64),
                Md5 = Hex(d.Md5, 32),
                Path = string.IsNullOrEmpty(d.Path) ? null : FileSubmission.FileSubmissionService.AnonymizePath(d.Path),
                SuspiciousNew = d.SuspiciousNew ? true : (bool?)null
            };

            // Hashes come from the quarantined copy when there is a quarantine id, otherwise from
            // the file on disk; the ?? keeps any valid hash the detection already supplied. Any
            // failure leaves the missing hash null.
            if (r.Sha256 == null || r.Md5 == null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(d.QuarantineId) && Quarantine != null)
                    {
                        byte[] bytes = Quarantine.ReadOriginal(d.QuarantineId);
                        using (SHA256 sha = SHA256.Create())
                        {
                            r.Sha256 = r.Sha256 ?? FileHashes.Hex(sha.ComputeHash(bytes));
                        }

                        using (MD5 md5 = MD5.Create())
                        {
                            r.Md5 = r.Md5 ?? FileHashes.Hex(md5.ComputeHash(bytes));
                        }
                    }
                    else if (!string.IsNullOrEmpty(d.Path) && File.Exists(d.Path))
                    {
                        FileHashes.Result fr = FileHashes.Compute(d.Path, true);
                        if (fr != null)
                        {
                            r.Sha256 = r.Sha256 ?? fr.Sha256;
                            r.Md5 = r.Md5 ?? fr.Md5;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // Each optional field is filled in its own try, so one failing lookup does not stop
            // the others or the report.
            try
            {
                if (!string.IsNullOrEmpty(d.Path) && File.Exists(d.Path))
                {
                    r.Signer = Trim(Signer(d.Path), 255);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                r.DefinitionsVersion = DefinitionsVersion();
            }
            catch (Exception)
            {
            }

            try
            {
                r.AppVersion = AppVersion();
            }
            catch (Exception)
            {
            }

            try
            {
                string id = InstallId();
                r.InstallId = string.IsNullOrEmpty(id) ? null : id;
            }
            catch (Exception)
            {
            }

            r.Comment = Trim(comment, MaxComment);
            string e = (email ?? "").Trim();
            // An address that fails EmailOk is dropped silently rather than rejecting the report.
            r.Email = e.Length > 0 && EmailOk(e) ? e : null;
            return r;
        }

        /// <summary>
        /// The whole action: returns Off when the remote flag has turned the feature off, queues a
        /// report that could not go out now, and after a successful send retries what is queued.
        /// </summary>
        public FpResult Report(DetectionRef d, string comment, string email)
        {
            bool on;
            try
            {
                // If the flag cannot be read, the feature stays on.
                on = FeatureFlags.IsOn("fpreport");
            }
            catch (Exception)
            {
                on = true;
            }

            if (!on)
            {
                return FpResult.Off;
            }

            FalsePositiveReport r;
            try
            {
                r = Build(d, comment, email);
            }
            catch (Exception)
            {
                // A report that cannot be built is never queued.
                return FpResult.Rejected;
            }

            FpResult result = TrySend(r);
            if (result == FpResult.Queued)
            {
                // Only Queued results go to the retry queue; Rejected ones are dropped.
                Enqueue(r);
            }
            if (result == FpResult.Sent)
            {
                // After a success the queue is flushed as well; any exception there is swallowed
                // so this report's result stays Sent.
                try
                {
                    RetryQueued();
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        /// <summary>One send to the first reachable base. No local queueing here.</summary>
        public FpResult TrySend(FalsePositiveReport r)
        {
            // Null properties are omitted from the body, such as an absent Email or a null
            // SuspiciousNew.
            var gate = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(r, gate));

            // Sent or Rejected ends the loop at once. A 429 also stops without trying further
            // bases, while timeouts, 5xx and network failures move on to the next base. If every
            // base fails, or there are none, the result is Queued.
            foreach (string baseUrl in BaseUrls)
            {
                int status;
                try
                {
                    status = Send(baseUrl.TrimEnd('/') + ApiPath, body);
                }
                catch (Exception)
                {
                    status = -1;
                }

                FpResult mine = Classify(status);
                if (mine == FpResult.Sent || mine == FpResult.Rejected)
                {
                    return mine;
                }
                if (status == 429)
                {
                    return FpResult.Queued;
                }
            }

            return FpResult.Queued;
        }

        /// <summary>
        /// 2xx is Sent; 408, 429, 5xx and negative codes (no response) are Queued; anything else,
        /// such as 400, 404, 3xx or 0, is Rejected.
        /// </summary>
        public static FpResult Classify(int status)
        {
            if (status >= 200 && status < 300)
            {
                return FpResult.Sent;
            }
            if (status == 429 || status == 408 || status < 0 || status >= 500)
            {
                return FpResult.Queued;
            }
            return FpResult.Rejected;
        }

        /// <summary>
        /// Static, so instances with different QueueFile values still share one lock. Monitor locks
        /// are re-entrant, which lets Enqueue and RetryQueued call LoadQueue and SaveQueue while
        /// already holding it.
        /// </summary>
        private static readonly object Gate = new object();

        public List<Queued> LoadQueue()
        {
            lock (Gate)
            {
                try
                {
                    // A missing file, unreadable JSON or a literal null all give an empty list, so
                    // callers never get null.
                    return File.Exists(QueueFile) ? JsonConvert.DeserializeObject<List<Queued>>(File.ReadAllText(QueueFile)) ?? new List<Queued>() : new List<Queued>();
                }
                catch (Exception)
                {
                    return new List<Queued>();
                }
            }
        }

        private void SaveQueue(List<Queued> q)
        {
            lock (Gate)
            {
                try
                {
                    // An empty queue deletes the file instead of writing an empty array.
                    if (q.Count == 0)
                    {
                        if (File.Exists(QueueFile))
                        {
                            File.Delete(QueueFile);
                        }
                        return;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(QueueFile));
                    // The new content is written in full to a temporary file first, so a failed
                    // write leaves the existing queue file untouched. Errors are swallowed, and
                    // that save is lost.
                    string tmp = QueueFile + ".tmp";
                    File.WriteAllText(tmp, JsonConvert.SerializeObject(q));
                    if (File.Exists(QueueFile))
                    {
                        File.Delete(QueueFile);
                    }
                    File.Move(tmp, QueueFile);
                }
                catch (Exception)
                {
                }
            }
        }

        public static TimeSpan Backoff(int tries)
        {
            // Doubles from 15 minutes and is capped at one day: tries 1 gives 15 minutes, 2 gives
            // 30, 3 gives 60, 7 gives 960, and 8 would give 1920 but is capped to 1440. Tries of 0
            // or less behave like 1.
            return TimeSpan.FromMinutes(Math.Min(1440, 15 * Math.Pow(2, Math.Max(0, tries - 1))));
        }

        public void Enqueue(FalsePositiveReport r)
        {
            lock (Gate)
            {
                var q = LoadQueue();
                // A report with the same ReportId already queued is not added twice.
                if (q.Any(x => x.Report.ReportId == r.ReportId))
                {
                    return;
                }
                // Starts at one try, so the first retry is due 15 minutes after queuing.
                q.Add(new Queued { Report = r, Tries = 1, NextUtc = UtcNow() + Backoff(1) });
                while (q.Count > MaxQueued)
                {
                    // Index 0 holds the oldest entry, since new ones are appended.
                    q.RemoveAt(0);
                }
                SaveQueue(q);
            }
        }

        public int RetryQueued()
        {
            bool on;
            try
            {
                on = FeatureFlags.IsOn("fpreport");
            }
            catch (Exception)
            {
                on = true;
            }

            if (!on)
            {
                return 0;
            }

            int sent = 0;
            // The lock is held across the network sends, so Enqueue and other queue access wait
            // until the pass ends.
            lock (Gate)
            {
                var q = LoadQueue();
                if (q.Count == 0)
                {
                    return 0;
                }

                DateTime now = UtcNow();
                var keep = new List<Queued>();
                foreach (Queued item in q)
                {
                    // Null entries, expired reports and those at MaxTries are dropped without a
                    // send.
                    if (item?.Report == null || now - item.Report.CreatedUtc > KeepFor || item.Tries >= MaxTries)
                    {
                        continue;
                    }
                    if (item.NextUtc > now)
                    {
                        keep.Add(item);
                        continue;
                    }

                    // Sent and Rejected entries both leave the queue; only Queued ones are kept,
                    // with one more try and a longer wait.
                    FpResult r = TrySend(item.Report);
                    if (r == FpResult.Sent)
                    {
                        sent++;
                    }
                    else if (r != FpResult.Rejected)
                    {
                        item.Tries++;
                        // An entry at Tries 2 that fails again becomes Tries 3 and is next due in
                        // 60 minutes.
                        item.NextUtc = now + Backoff(item.Tries);
                        keep.Add(item);
                    }
                }

                // Writes only the kept entries; an empty list deletes the file.
                SaveQueue(keep);
            }
            return sent;
        }

        /// <summary>
        /// Null or whitespace-only input becomes null, so empty fields are left out of the JSON.
        /// </summary>
        private static string Trim(string s, int max)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return null;
            }
            string t = s.Trim();
            return t.Length <= max ? t : t.Substring(0, max);
        }

        private static string Hex(string h, int len)
        {
            string t = (h ?? "").Trim().ToLowerInvariant();
            // Case is normalised, so a 64-character upper-case SHA-256 is kept in lower case. A
            // wrong length or any non-hex character gives null.
            return t.Length == len && t.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')) ? t : null;
        }

        private static int? DefaultDefinitionsVersion()
        {
            try
            {
                int v = new Reporsitories.FileSpywareDefinitionRepository(null).GetDefinitionsVersion();
                // Zero or negative versions are reported as absent.
                return v > 0 ? v : (int?)null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string DefaultAppVersion()
        {
            try
            {
                return Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string DefaultSigner(string path)
        {
            try
            {
                TrustRating.TrustResult t = TrustRating.TrustRatingService.GetTrustRating(path);
                // The publisher is reported only when the trust level is Safe or System; otherwise
                // the report carries no signer.
                return t != null && (t.Level == TrustRating.TrustLevel.Safe || t.Level == TrustRating.TrustLevel.System) ? t.Publisher : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static int DefaultSend(string url, byte[] body)
        {
            return DefaultSend(url, body, "application/json", 15000);
        }

        /// <summary>One POST of the body as the content type; the HTTP status, or -1 when none came back.</summary>
        public static int DefaultSend(string url, byte[] body, string contentType, int timeoutMs)
        {
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://localhost", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("http://127.0.0.1", StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            try
            {
                // The |= adds TLS 1.2 to the process-wide protocols without removing any already
                // enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
                r.Method = "POST";
                r.ContentType = contentType;
                // The connection and stream reads each time out after timeoutMs (the report: 15
                // seconds). A timeout arrives as a WebException with no response and becomes -1.
                r.Timeout = timeoutMs;
                r.ReadWriteTimeout = timeoutMs;
                r.ContentLength = body.Length;
                try
                {
                    // A failure while setting the user agent does not stop the send.
                    r.UserAgent = Constants.UserAgent;
                }
                catch (Exception)
                {
                }

                using (Stream s = r.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }

                using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                {
                    return (int)resp.StatusCode;
                }
            }
            catch (WebException we) when (we.Response is HttpWebResponse bad)
            {
                // Error statuses such as 404 or 503 arrive as a WebException carrying a response.
                // Returning the real code lets Classify tell Rejected from Queued.
                using (bad)
                {
                    return (int)bad.StatusCode;
                }
            }
            catch (Exception)
            {
                // Any other failure, such as a name lookup or a refused connection, reports -1.
                return -1;
            }
        }

        /// <summary>
        /// One queue entry: the report, the number of tries made so far, and when the next is due.
        /// </summary>
        public class Queued
        {
            public FalsePositiveReport Report { get; set; } = new FalsePositiveReport();
            public int Tries
            {
                get; set;
            }
            public DateTime NextUtc
            {
                get; set;
            }
        }
    }
}
