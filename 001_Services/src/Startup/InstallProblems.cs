/*
 * Returns only the part of the installer's problem file added since the last call. It stores the
 * file length reached in a separate per-user file and reads from that byte offset next time. Any
 * failure returns null, and whatever was read is trimmed and capped to the newest MaxChars
 * characters.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Services.Startup
{
    /// <summary>
    /// Where the installer keeps a plain-language list of things that went wrong while installing or upgrading (install-problems.txt),
    /// so the next engine run can show them and offer to send them.
    /// The engine notices the file has changed since it last looked and takes just the new lines.
    /// </summary>
    public static class InstallProblems
    {
        /// <summary>Where the installer's notes live. Tests point these two at temp files.</summary>
        public static string ProblemsFile { get; set; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "DraleRel", "logs", "install-problems.txt");

        /// <summary>
        /// Holds a single number: the byte length of the problems file when it was last taken.
        /// </summary>
        public static string SentFile { get; set; } = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DraleRel", "install-problems-sent.txt");

        /// <summary>Most the app sends in one go (the tail end — the newest part — if the file is longer).</summary>
        public const int MaxChars = 4000;

        /// <summary>
        /// The install notes that are NEW since the engine last looked at them, and quietly marks them as looked at (so
        /// they're only offered once). Null when there's nothing new.
        /// </summary>
        public static string TakeNew()
        {
            try
            {
                var info = new FileInfo(ProblemsFile);
                // A missing or empty problems file means nothing new, without touching SentFile.
                if (!info.Exists || info.Length == 0) return null;
                long offset = 0;
                // A missing, unreadable or non-numeric SentFile starts from offset 0, offering the
                // whole file again.
                try { if (File.Exists(SentFile) && long.TryParse(File.ReadAllText(SentFile).Trim(), out long done)) offset = done; }
                catch (Exception) { /* unreadable → start from the beginning */ }
                // Equal lengths mean nothing was appended since the last call.
                if (offset == info.Length) return null;
                // A file shorter than the recorded length is taken in full. For example, with a
                // recorded 1200 and a current 500, reading starts from 0.
                if (offset > info.Length) offset = 0; // the file got recreated (e.g. by a reinstall) — take all of it
                string text;
                long end;
                using (var fs = new FileStream(ProblemsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // The offset is in bytes. For example, with a recorded 800 and a current
                    // length of 1200, bytes 800 to 1199 are read.
                    fs.Seek(offset, SeekOrigin.Begin);
                    using (var reader = new StreamReader(fs)) { text = reader.ReadToEnd(); end = fs.Position; }
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(SentFile));
                    // The length is recorded before trimming. Even whitespace-only new text is
                    // therefore marked as taken, and if recording fails nothing is returned, so
                    // the same text is not offered on every call.
                    File.WriteAllText(SentFile, end.ToString());
                }
                catch (Exception) { return null; } // couldn't record it — don't offer it again and again
                text = text.Trim();
                if (text.Length == 0) return null;
                // For example, 5000 characters become "..." followed by the last 4000, 4003
                // characters in all.
                if (text.Length > MaxChars) text = "..." + text.Substring(text.Length - MaxChars);
                return text;
            }
            catch (Exception) { return null; }
        }
    }
}
