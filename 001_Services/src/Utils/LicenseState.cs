/*
 * Holds two pieces of process-wide state. LicenseState keeps a nullable Pro flag behind a lock and
 * tells subscribers only when the value actually changes. AccountEmail stores one trimmed email in
 * a text file under local app data and returns null whenever the file is missing or unreadable, or
 * its content is empty or too long.
 */
using System;
using System.IO;

namespace Services.Utils
{
    // The one shared answer to "is this a Pro licence?". Unknown until someone has
    // set it.
    public static class LicenseState
    {
        public static event Action<bool> Changed;

        private static readonly object Gate = new object();
        /// <summary>
        /// Null means not yet known; IsPro reports it as null until the first Set.
        /// </summary>
        private static bool? _pro;

        public static bool? IsPro { get { lock (Gate) return _pro; } }

        public static void Set(bool pro)
        {
            Action<bool> changed;
            lock (Gate)
            {
                // Setting the same value again returns without notifying anyone. The first Set
                // after null always notifies.
                if (_pro.HasValue && _pro.Value == pro) return;
                _pro = pro;
            }
            // Handlers run after the lock has been released, using a snapshot of the subscribers
            // taken at this point.
            changed = Changed;
            if (changed == null) return;
            // A subscriber that throws must not stop the others or reach the caller.
            foreach (var h in changed.GetInvocationList()) try { ((Action<bool>)h)(pro); } catch (Exception) { }
        }

        // Tests only: clears the state so several tests can run in one process.
        public static void ResetForTests()
        {
            // Back to unknown, so the next Set notifies whatever value it gets.
            lock (Gate) _pro = null;
        }
    }

    // The account email, kept in a file under local app data so it can be read where
    // the app's settings can't be reached.
    public static class AccountEmail
    {
        public static string File = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpyZooka", "account-email.txt");

        public static string Get()
        {
            // A missing file or a read error gives null, and so does stored text that Clean
            // rejects.
            try { return System.IO.File.Exists(File) ? Clean(System.IO.File.ReadAllText(File)) : null; }
            catch (Exception) { return null; }
        }

        public static void Remember(string email)
        {
            var e = Clean(email);
            // Text that is blank, too long or fails IsValidEmail is ignored, and any email already
            // stored stays unchanged.
            if (e == null || !Services.AdvancedTools.SpywareReport.IsValidEmail(e)) return;
            try
            {
                // Creates the folder if it doesn't exist yet, then overwrites the whole file.
                Directory.CreateDirectory(Path.GetDirectoryName(File));
                System.IO.File.WriteAllText(File, e);
            }
            catch (Exception) { }
        }

        private static string Clean(string s)
        {
            var t = (s ?? "").Trim();
            // Trims the text, and returns null when the result is empty or longer than 254
            // characters.
            return t.Length == 0 || t.Length > 254 ? null : t;
        }
    }
}
