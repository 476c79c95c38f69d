/*
 * Keeps the blocker's shared files under one root folder: settings, the allow and block lists, a
 * capped activity log, and three folders that carry one alert's handshake. The service writes a
 * request into pending, and the alert writes an answer into answers. The service then takes that
 * answer, applies it and writes a result that the alert waits for. Lists and settings are only
 * believed when DataTrust accepts the file. An allowing answer from a non-administrator is routed
 * through an administrator's approval, so its owner can be checked on the reading side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Services.Admin;
using Services.Utils;

namespace Services.Blocker
{
    // State shared between the admin-level service and the per-user alert, so
    // the service can run as SYSTEM while the user gets a window.
    public class BlockerStore
    {
        public string Root { get; }
        /// <summary>
        /// A lock only orders writers inside this process, so it is static to cover every store
        /// instance at once.
        /// </summary>
        static readonly object ActivityGate = new object();

        public BlockerStore(string root = null)
        {
            Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                        "DraleRel", "Blocker");
            // Pending and answers are created up front and a failure here throws, because without
            // them no alert can be exchanged.
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(PendingDir);
            Directory.CreateDirectory(AnswersDir);
            // Results are bookkeeping, not a handshake: a failure here must not
            // stop the store from being created.
            try { Directory.CreateDirectory(ResultsDir); } catch { }
        }

        public string PendingDir { get { return Path.Combine(Root, "pending"); } }
        public string AnswersDir { get { return Path.Combine(Root, "answers"); } }
        public string ResultsDir { get { return Path.Combine(Root, "results"); } }

        string F(string n) { return Path.Combine(Root, n); }

        /// <summary>
        /// A missing, unreadable or unparsable file, or one holding JSON null, yields the fallback.
        /// Callers only see null when they pass null as the fallback.
        /// </summary>
        static T Read<T>(string file, T fallback) where T : class
        {
            try
            {
                if (!File.Exists(file)) return fallback;
                return JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) ?? fallback;
            }
            catch { return fallback; }
        }

        static void Write(string file, object o)
        {
            // Indented JSON keeps the files readable by hand; DataFiles does the actual write.
            DataFiles.WriteAllText(file, JsonConvert.SerializeObject(o, Formatting.Indented));
        }

        // A protection data file is only used if it is trusted; otherwise the
        // fallback is returned.
        static T ReadOwned<T>(string file, T fallback) where T : class
        {
            if (!DataTrust.IsTrusted(file)) return fallback;
            return Read(file, fallback);
        }

        public BlockerSettings LoadSettings()
        {
            // An untrusted or absent settings file gives the defaults: enabled, and asking about
            // unsigned programs.
            return ReadOwned(F("settings.json"), new BlockerSettings());
        }

        public void SaveSettings(BlockerSettings s)
        {
            Write(F("settings.json"), s);
        }

        public List<string> LoadAllowed()
        {
            return ReadOwned(F("allowed.json"), new List<string>());
        }

        public void SaveAllowed(IEnumerable<string> l)
        {
            Write(F("allowed.json"), l.ToList());
        }

        public List<string> LoadBlocked()
        {
            return ReadOwned(F("blocked.json"), new List<string>());
        }

        public void SaveBlocked(IEnumerable<string> l)
        {
            Write(F("blocked.json"), l.ToList());
        }

        public List<BlockerActivity> LoadActivity()
        {
            // Read directly: ReadOwned would start fresh whenever the file is not
            // trusted and throw away what's already logged.
            return Read(F("activity.json"), new List<BlockerActivity>());
        }

        // Writing two activities at once would both rewrite the list and one of
        // them would be lost.
        public void AddActivity(BlockerActivity a)
        {
            lock (ActivityGate)
            {
                var l = LoadActivity();
                l.Insert(0, a);
                // Newest first and capped at 200, so on each add the entry that would be 201st is
                // dropped.
                if (l.Count > 200) l = l.Take(200).ToList();
                Write(F("activity.json"), l);
            }
        }

        public void WriteRequest(BlockerAlertRequest r)
        {
            // The request's Id is the whole file name, which is how ReadRequest, RemovePending and
            // TakeAnswer find it.
            Write(Path.Combine(PendingDir, r.Id + ".json"), r);
        }

        public BlockerAlertRequest ReadRequest(string id)
        {
            return Read<BlockerAlertRequest>(Path.Combine(PendingDir, id + ".json"), null);
        }

        public void RemovePending(string id)
        {
            try { File.Delete(Path.Combine(PendingDir, id + ".json")); } catch { }
        }

        public void WriteAnswer(BlockerAlertAnswer a)
        {
            string file = Path.Combine(AnswersDir, a.Id + ".json");
            bool admin;
            // If the admin check itself fails, the writer counts as not an administrator, which
            // sends an allowing answer down the approval path.
            try { admin = ProtectionChanges.RunningAsAdmin(); } catch { admin = false; }
            // An allowing answer from a non-administrator is written through an
            // administrator's approval, so the service can tell it apart.
            if (AllowNeedsAdmin && (a.Allow || a.TurnOffLockMode) && !admin)
            {
                string what = a.TurnOffLockMode ? "Lock Mode off from the alert" : "a blocked program allowed from the alert";
                // A false return means approval was not given. Throwing keeps the caller from
                // treating the refused answer as written.
                if (!ProtectionChanges.WriteAsAdmin(file, JsonConvert.SerializeObject(a, Formatting.Indented), what))
                    throw new ProtectionChanges.NotApprovedException(what);
                return;
            }
            // A block, or any answer written by an administrator, goes straight to the file.
            Write(file, a);
        }

        public BlockerAlertAnswer TakeAnswer(string id)
        {
            string file = Path.Combine(AnswersDir, id + ".json");
            var a = Read<BlockerAlertAnswer>(file, null);
            // Whether an administrator wrote it, measured before the file is
            // consumed (the service runs as SYSTEM, so elevation there means
            // nothing).
            if (a != null) a.ByAdmin = ProtectionChanges.OwnedByAdmin(file);
            if (a != null)
            {
                // Deleting the answer consumes it, so the next poll does not apply it twice; its
                // pending request goes at the same time. A failed delete is ignored and the answer
                // is still returned.
                try { File.Delete(file); File.Delete(Path.Combine(PendingDir, id + ".json")); } catch { }
            }
            return a;
        }

        public void WriteResult(BlockerAlertResult r)
        {
            // Made again here because the constructor tolerated failing to make it.
            try { Directory.CreateDirectory(ResultsDir); } catch { }
            Write(Path.Combine(ResultsDir, r.Id + ".json"), r);

            // Anything past its hour is a UI that was killed mid-wait.
            try
            {
                // Housekeeping runs on every write: any result file older than an hour is deleted,
                // whoever it was for.
                foreach (var f in Directory.GetFiles(ResultsDir, "*.json"))
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromHours(1))
                        File.Delete(f);
            }
            catch { }
        }

        public BlockerAlertResult ReadResult(string id)
        {
            return Read<BlockerAlertResult>(Path.Combine(ResultsDir, id + ".json"), null);
        }

        // Waits for the service to report what the answer actually did.
        public BlockerAlertResult WaitForResult(string id, TimeSpan timeout)
        {
            // Polls every 250 ms. A zero or negative timeout still reads once before returning
            // null.
            var end = DateTime.UtcNow + timeout;
            while (true)
            {
                var r = ReadResult(id);
                if (r != null)
                {
                    // The result is consumed on read, so only one waiter gets it.
                    try { File.Delete(Path.Combine(ResultsDir, id + ".json")); } catch { }
                    return r;
                }
                if (DateTime.UtcNow >= end) return null;
                System.Threading.Thread.Sleep(250);
            }
        }

        // Whether an allowing answer has to come from an administrator.
        public static bool AllowNeedsAdmin;
    }
}
