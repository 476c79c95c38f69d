/*
 * Sends suspicious files to the DraleRel backend for analysis and keeps the owner's auto-send
 * choice. Settings and the list of hashes already sent live as JSON in the state folder. Submit
 * reads each candidate (from its quarantine record when it has one, else from its path), packs it
 * with a small description into a password-protected ZIP through EncryptedZip and posts that to
 * each API base in turn. OnBehaviorDetection follows the standing choice: send now, drop, or hold
 * the file for the owner's answer through SubmissionConsent. AnonymizePath and DetectionFromReason
 * are the helpers other reporters share.
 */
using Newtonsoft.Json;
using Services.Antispyware;
using Services.Definitions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Services.FileSubmission
{
    public class FileSubmissionService
    {
        /// <summary>
        /// Appended to each API base; the body is the encrypted ZIP.
        /// </summary>
        private const string UploadPath = "/api/samples";

        /// <summary>
        /// The usual password for archives that carry malware samples, so the archive is not
        /// opened or scanned on the way by accident.
        /// </summary>
        private const string ZipPassword = "infected";

        /// <summary>
        /// Files above this are not sent; the same limit as QuarantineService.MaxFileSize.
        /// </summary>
        private const long MaxSampleBytes = 200L * 1024 * 1024;

        /// <summary>
        /// The sent list keeps only the newest hashes beyond this many.
        /// </summary>
        private const int MaxSent = 500;

        /// <summary>
        /// Static, so every instance reading or writing the same files takes one lock.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Holds settings.json, sent.json and the question that SubmissionConsent keeps.
        /// </summary>
        public string StateFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "submissions");

        private string SettingsFile => Path.Combine(StateFolder, "settings.json");

        private string SentFile => Path.Combine(StateFolder, "sent.json");

        /// <summary>
        /// Whether files are sent without asking; an unanswered first run counts as on (see
        /// SubmissionSettings.Effective).
        /// </summary>
        public bool AutoSendOn => LoadSettings().Effective;

        /// <summary>
        /// A missing, unreadable or malformed file gives the defaults.
        /// </summary>
        public SubmissionSettings LoadSettings()
        {
            lock (Gate)
            {
                try
                {
                    return File.Exists(SettingsFile)
                        ? JsonConvert.DeserializeObject<SubmissionSettings>(File.ReadAllText(SettingsFile)) ?? new SubmissionSettings()
                        : new SubmissionSettings();
                }
                catch (Exception)
                {
                    return new SubmissionSettings();
                }
            }
        }

        /// <summary>
        /// Always and Never answer the first-run question; Ask puts it back to unanswered.
        /// </summary>
        public void SetChoice(AutoSendChoice choice)
        {
            var s = new SubmissionSettings
            {
                AutoSend = choice == AutoSendChoice.Always,
                FirstRunAnswered = choice == AutoSendChoice.Ask ? (bool?)null : true
            };
            lock (Gate)
            {
                WriteJson(SettingsFile, s);
            }
        }

        /// <summary>
        /// A program stopped for what it did: sent at once under Always, dropped under Never,
        /// otherwise held for the owner's answer.
        /// </summary>
        public void OnBehaviorDetection(SampleCandidate c)
        {
            if (c == null || string.IsNullOrEmpty(c.Path) && string.IsNullOrEmpty(c.QuarantineId)) return;
            var choice = LoadSettings().Choice;
            if (choice == AutoSendChoice.Always)
            {
                Submit(new[] { c });
                return;
            }
            if (choice == AutoSendChoice.Never) return;
            new SubmissionConsent(this).Hold(c);
        }

        /// <summary>
        /// Sends each candidate once. Status is "sent", "already-sent", "missing", "too-large",
        /// "rejected" (the server refused it) or "failed" (no server took it; it may be sent again).
        /// </summary>
        public List<SampleResult> Submit(IEnumerable<SampleCandidate> items)
        {
            var results = new List<SampleResult>();
            if (items == null) return results;
            foreach (var c in items)
            {
                if (c == null) continue;
                var r = new SampleResult { Item = c };
                results.Add(r);
                try
                {
                    SubmitOne(c, r);
                }
                catch (Exception ex)
                {
                    r.Status = "failed";
                    r.Message = ex.Message;
                }
            }
            return results;
        }

        private void SubmitOne(SampleCandidate c, SampleResult r)
        {
            byte[] data = ReadSample(c, r);
            if (data == null) return;
            using (var sha = SHA256.Create())
            {
                r.Sha256 = string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            }
            if (AlreadySent(r.Sha256))
            {
                r.Status = "already-sent";
                return;
            }

            // The sample goes in under its hash, so the archive names no user folder; the
            // description carries the anonymised path.
            var info = new
            {
                Sha256 = r.Sha256,
                Name = string.IsNullOrEmpty(c.Path) ? null : Path.GetFileName(c.Path),
                Path = string.IsNullOrEmpty(c.Path) ? null : AnonymizePath(c.Path),
                Size = data.Length,
                Trust = c.Trust.ToString(),
                c.Detected,
                c.Reason,
                c.Detection,
                ParentProcess = string.IsNullOrEmpty(c.ParentProcess) ? null : AnonymizePath(c.ParentProcess),
                SubmittedUtc = DateTime.UtcNow
            };
            var entries = new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>(r.Sha256, data),
                new KeyValuePair<string, byte[]>("info.json", Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(info, Formatting.Indented)))
            };

            byte[] zip;
            Directory.CreateDirectory(StateFolder);
            var zipPath = Path.Combine(StateFolder, r.Sha256 + ".zip");
            try
            {
                EncryptedZip.Write(zipPath, entries, ZipPassword);
                zip = File.ReadAllBytes(zipPath);
            }
            finally
            {
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch (Exception) { }
            }

            // A 2xx or a refusal settles it; no answer, a timeout, a 429 or a 5xx moves on to the
            // next base.
            int status = -1;
            foreach (var b in Constants.ApiServerBases())
            {
                status = Reputation.FalsePositiveReporter.DefaultSend(b.TrimEnd('/') + UploadPath, zip, "application/zip", 60000);
                if (status >= 200 && status < 300)
                {
                    r.Status = "sent";
                    r.Message = "HTTP " + status;
                    RememberSent(r.Sha256);
                    return;
                }
                if (status > 0 && status != 408 && status != 429 && status < 500)
                {
                    r.Status = "rejected";
                    r.Message = "HTTP " + status;
                    return;
                }
            }
            r.Status = "failed";
            r.Message = status > 0 ? "HTTP " + status : "no answer";
        }

        /// <summary>
        /// The quarantined copy wins over the path, as the file may be gone from where it was.
        /// Null, with the status set, when there is nothing to send.
        /// </summary>
        private static byte[] ReadSample(SampleCandidate c, SampleResult r)
        {
            if (!string.IsNullOrEmpty(c.QuarantineId))
            {
                try
                {
                    var q = QuarantineService.Default.ReadOriginal(c.QuarantineId);
                    if (q.LongLength > MaxSampleBytes) { r.Status = "too-large"; return null; }
                    return q;
                }
                catch (Exception)
                {
                }
            }
            if (string.IsNullOrEmpty(c.Path) || !File.Exists(c.Path))
            {
                r.Status = "missing";
                return null;
            }
            // Shared for reading: the program may still be open, or held by the blocker.
            using (var fs = new FileStream(c.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (fs.Length > MaxSampleBytes) { r.Status = "too-large"; return null; }
                var data = new byte[fs.Length];
                for (int off = 0; off < data.Length;)
                {
                    int n = fs.Read(data, off, data.Length - off);
                    if (n <= 0) break;
                    off += n;
                }
                return data;
            }
        }

        private bool AlreadySent(string sha256)
        {
            lock (Gate)
            {
                return LoadSent().Contains(sha256);
            }
        }

        private void RememberSent(string sha256)
        {
            lock (Gate)
            {
                try
                {
                    var sent = LoadSent();
                    if (sent.Contains(sha256)) return;
                    sent.Add(sha256);
                    if (sent.Count > MaxSent) sent.RemoveRange(0, sent.Count - MaxSent);
                    WriteJson(SentFile, sent);
                }
                catch (Exception)
                {
                }
            }
        }

        private List<string> LoadSent()
        {
            try
            {
                return File.Exists(SentFile)
                    ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(SentFile)) ?? new List<string>()
                    : new List<string>();
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Written to a side file first, so a reader never sees half of it.
        /// </summary>
        private void WriteJson(string path, object value)
        {
            Directory.CreateDirectory(StateFolder);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(value));
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// The path with the user's name taken out: C:\Users\Ann\Downloads\x.exe becomes
        /// C:\Users\%USERNAME%\Downloads\x.exe (also under Documents and Settings).
        /// </summary>
        public static string AnonymizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            return Regex.Replace(path, @"(\\(?:Users|Documents and Settings)\\)[^\\]+", "$1%USERNAME%", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The detection name inside a blocker reason such as "Known spyware (Name)"; null when
        /// the reason names none.
        /// </summary>
        public static string DetectionFromReason(string reason)
        {
            const string prefix = "Known spyware (";
            if (string.IsNullOrEmpty(reason) || !reason.StartsWith(prefix, StringComparison.Ordinal) || !reason.EndsWith(")", StringComparison.Ordinal)) return null;
            var name = reason.Substring(prefix.Length, reason.Length - prefix.Length - 1).Trim();
            return name.Length == 0 ? null : name;
        }
    }
}
