/*
 * Batches suspicious-file candidates into one pending question, saved as JSON in the service's
 * state folder, and later resolves it from an answer file, the standing auto-send setting, or
 * expiry. Hold opens or extends the question and prompts the owner through AskUser. WriteAnswer
 * drops an upload-<id>.json file, and Tick, run repeatedly, reads it and then sends the items,
 * records a standing choice, or drops the question. Hold and Tick share state only through these
 * files.
 */
using Newtonsoft.Json;
using Services.Ransomware;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Services.FileSubmission
{
    public class SubmissionConsent
    {
        /// <summary>
        /// Once a live question holds this many items, further candidates are dropped rather than
        /// starting a second question.
        /// </summary>
        public const int MaxItems = 20;

        /// <summary>
        /// A question is live while less than this has passed since AskedUtc. For example, if it
        /// was asked at 10:00, a candidate at 09:59 the next day is folded in, but one at 10:00
        /// starts a new question.
        /// </summary>
        public static readonly TimeSpan AnswerWindow = TimeSpan.FromHours(24);

        /// <summary>
        /// Called with the new question id and the first file path; any exception it throws is
        /// swallowed, so the question stays saved even if the prompt fails.
        /// </summary>
        public static Action<string, string> AskUser;

        public FileSubmissionService Service { get; set; }

        public string AnswersDir { get; set; }

        public Action<List<SampleCandidate>> Send { get; set; }

        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        public SubmissionConsent(FileSubmissionService service = null, string answersDir = null)
        {
            Service = service ?? new FileSubmissionService();
            AnswersDir = answersDir ?? DefaultAnswersDir();
            Send = items => Service.Submit(items);
        }

        private static string DefaultAnswersDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel", "Blocker", "answers");
        }

        private string QuestionFile => Path.Combine(Service.StateFolder, "asking.json");

        /// <summary>
        /// Must build the same name that the static WriteAnswer builds.
        /// </summary>
        public string AnswerFile(string id)
        {
            return Path.Combine(AnswersDir, "upload-" + id + ".json");
        }

        public Question Open()
        {
            try
            {
                // A missing, unreadable or malformed file all count as no question, so the next
                // Hold overwrites a corrupt one.
                return File.Exists(QuestionFile)
                    ? JsonConvert.DeserializeObject<Question>(File.ReadAllText(QuestionFile))
                    : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void Save(Question q)
        {
            Directory.CreateDirectory(Service.StateFolder);
            // Writing to a side file first keeps readers from seeing a half-written question,
            // though Open returns null briefly between the delete and the move.
            var tmp = QuestionFile + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(q));
            if (File.Exists(QuestionFile)) File.Delete(QuestionFile);
            File.Move(tmp, QuestionFile);
        }

        private void Close()
        {
            try
            {
                if (File.Exists(QuestionFile)) File.Delete(QuestionFile);
            }
            catch (Exception)
            {
            }
        }

        public void Hold(SampleCandidate c)
        {
            if (c == null || string.IsNullOrEmpty(c.Path)) return;
            var q = Open();
            if (q != null && Now() - q.AskedUtc < AnswerWindow)
            {
                // Fold the item into the live question instead of opening
                // another one, so the owner is asked once rather than once
                // per infected file.
                if (q.Items.Count < MaxItems && !q.Items.Any(i => string.Equals(i.Path, c.Path, StringComparison.OrdinalIgnoreCase)))
                {
                    q.Items.Add(c);
                    Save(q);
                }
                return;
            }
            // Reached when there is no question or it has expired, in which case the expired
            // question's items are discarded. The N format gives the 32 hex digits that
            // WriteAnswer requires.
            q = new Question { Id = Guid.NewGuid().ToString("N"), AskedUtc = Now() };
            q.Items.Add(c);
            Save(q);
            try
            {
                AskUser?.Invoke(q.Id, c.Path);
            }
            catch (Exception)
            {
            }
        }

        public string Tick()
        {
            var q = Open();
            if (q == null) return "none";
            var settings = Service.LoadSettings().Choice;

            // An answer from the owner wins over the standing setting,
            // because it is what the owner just said they want.
            var ans = ReadAnswer(q.Id);
            if (ans != null)
            {
                // Both files are removed before acting, so if Send throws, the same answer is not
                // replayed on the next tick.
                try { File.Delete(AnswerFile(q.Id)); } catch (Exception) { }
                Close();
                if (ans == "always")
                {
                    Service.SetChoice(AutoSendChoice.Always);
                    Send(q.Items);
                    return "always";
                }
                if (ans == "once")
                {
                    Send(q.Items);
                    return "once";
                }
                // Only "never" reaches this point, because ReadAnswer returns nothing else.
                Service.SetChoice(AutoSendChoice.Never);
                return "never";
            }

            // With no answer yet, a standing Always or Never resolves the question at once; any
            // other setting leaves it waiting.
            if (settings == AutoSendChoice.Always)
            {
                Close();
                // If the question could not be removed, wait for a later tick rather than send twice.
                if (File.Exists(QuestionFile)) return "waiting";
                Send(q.Items);
                return "settings-always";
            }
            if (settings == AutoSendChoice.Never)
            {
                Close();
                return "settings-never";
            }

            if (Now() - q.AskedUtc >= AnswerWindow)
            {
                Close();
                return "timeout";
            }
            return "waiting";
        }

        private string ReadAnswer(string id)
        {
            try
            {
                var path = AnswerFile(id);
                if (!File.Exists(path)) return null;
                var a = JsonConvert.DeserializeObject<Answer>(File.ReadAllText(path));
                var c = (a == null ? "" : a.Choice ?? "").Trim().ToLowerInvariant();
                // Case and surrounding spaces are ignored. Any other value returns null, which
                // leaves both the answer file and the question in place.
                return c == "always" || c == "once" || c == "never" ? c : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the owner's answer where the loop can find it. The choice
        /// is checked, so a stray value never turns into an upload, and the
        /// id must be a 32-digit hex id.
        /// </summary>
        public static bool WriteAnswer(string id, string choice, string answersDir = null)
        {
            if (string.IsNullOrEmpty(id) || id.Length != 32 || !id.All(Uri.IsHexDigit)) return false;
            // Unlike ReadAnswer, this comparison is exact, so "Once" is rejected.
            if (choice != "always" && choice != "once" && choice != "never") return false;
            try
            {
                var dir = answersDir ?? DefaultAnswersDir();
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, "upload-" + id + ".json");
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(new Answer { Choice = choice }));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public class Question
        {
            public string Id;

            public DateTime AskedUtc;

            public List<SampleCandidate> Items = new List<SampleCandidate>();
        }

        public class Answer
        {
            public string Choice;
        }
    }
}
