/*
 * Keeps a flag file whose presence and recent write time mean safe mode is on. Set writes an
 * explanatory text and stamps the last-write time from UtcNow. IsOn and IsOnAt read it back,
 * honouring it only when DataTrust accepts the file and its age falls within the allowed window.
 * Clear deletes it. FlagFile, MaxAge and UtcNow are shared statics, so changing them affects every
 * caller.
 */
using System;
using System.IO;
using Services.Admin;
using Services.Utils;

namespace Services.Startup
{
    /// <summary>
    /// The little flag left behind when DraleRel finds itself starting in safe mode: while it's there and fresh, the
    /// Spyware Blocker, Ransomware Shield, Lock Mode and helpers are kept off.
    /// </summary>
    public static class SafeModeFlag
    {
        /// <summary>Where the flag is read and written. Tests point this at a temp file.</summary>
        public static string FlagFile { get; set; } = DataTrust.ProtectedFile("safemode.flag");

        /// <summary>How long the flag still counts as fresh (so an old one left behind doesn't keep everything off forever).</summary>
        public static TimeSpan MaxAge = TimeSpan.FromHours(24);

        /// <summary>Clock used for the age test. Tests replace this; wall-clock time is right for a file's last-write stamp.</summary>
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;

        /// <summary>True when the flag file is there, is trusted, has been rewritten recently, and isn't dated more
        /// than a day in the future.</summary>
        public static bool IsOn()
        {
            return IsOnAt(FlagFile);
        }

        /// <summary>
        /// Any failure, including an untrusted or missing file, reads as off, so errors never force
        /// safe mode on.
        /// </summary>
        public static bool IsOnAt(string flagFile)
        {
            var file = flagFile;
            try
            {
                if (!File.Exists(file)) return false;
                if (!DataTrust.IsTrusted(file)) return false; // not ours — don't honour it
                var age = UtcNow() - File.GetLastWriteTimeUtc(file);
                // Age must be under MaxAge and over minus one day. With the default 24 hours, a
                // flag written 23 hours ago is on and one written 25 hours ago is off. One stamped
                // 12 hours ahead (age −12 h) is on, but one stamped two days ahead (age −48 h) is
                // off.
                return age < MaxAge && age > TimeSpan.FromDays(-1);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Writes the flag and stamps its last-write time with the current time.</summary>
        public static void Set(string reason)
        {
            var file = FlagFile;
            try
            {
                DataFiles.WriteAllText(file,
                    "DraleRel started in safe mode " + UtcNow().ToString("o") + ": " + reason + "\r\n" +
                    "The DraleRel service keeps the Spyware Blocker, Ransomware Shield, Lock Mode and helpers off while this file is here (at most " + ((int)MaxAge.TotalHours) + " hours after it was last updated).",
                    false);
                // Stamping through UtcNow keeps the age test consistent with a replaced clock. If
                // stamping fails, the file system's own write time stays.
                try { File.SetLastWriteTimeUtc(file, UtcNow()); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        public static void Clear()
        {
            // Errors are ignored, so calling this when no flag exists is harmless.
            try { DataFiles.Delete(FlagFile); }
            catch (Exception) { }
        }
    }
}
