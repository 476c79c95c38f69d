/*
 * Decides whether a path must be kept from removal and lets a report about such a match go out
 * only once per file hash. Reason normalises the path and runs three checks in a fixed order: the
 * Windows folder, then the own folders, then a valid Microsoft signature. It returns the first
 * matching reason constant, or null. The folder, signer and report lookups sit in assignable
 * static delegates, so their defaults can be replaced. FirstTime keeps a per-user JSON list of
 * hashes already reported, and DefaultReport uses it to gate a background false-positive report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Services.Reputation;
using Services.TrustRating;

namespace Services.Antispyware
{
    /// <summary>
    ///     Files DraleRel refuses to quarantine or delete: anything under the Windows folder,
    ///     anything under DraleRel's own folders, and files whose valid signature names a
    ///     Microsoft publisher. The reason string is also what goes into the automatic
    ///     report, which is sent once per file hash.
    /// </summary>
    public static class ProtectedFiles
    {
        /// <summary>
        /// These are the only non-null results Reason can give; any other outcome is null.
        /// </summary>
        public const string Windows = "windows";
        public const string DraleRel = "dralerel";
        public const string Microsoft = "microsoft";
        /// <summary>
        ///     null means not protected.
        /// </summary>
        public static string Reason(string path)
        {
            // Blank input is never protected.
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            string full;
            try
            {
                // Relative parts are resolved first, so C:\Windows\..\Temp\a.exe is judged as
                // C:\Temp\a.exe and is not under the Windows folder. A path that GetFullPath
                // rejects counts as not protected.
                full = Path.GetFullPath(path);
            }
            catch (Exception)
            {
                return null;
            }
            // Each check has its own try, so a failing lookup only skips that check and the next
            // one still runs.
            try
            {
                string w = WindowsFolder();
                if (IsUnder(full, w))
                {
                    return Windows;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                // A null folder list is treated as empty, and a blank entry never matches because
                // IsUnder rejects it.
                foreach (string f in OwnFolders() ?? Enumerable.Empty<string>())
                {
                    if (IsUnder(full, f))
                    {
                        return DraleRel;
                    }
                }
            }
            catch (Exception)
            {
            }
            try
            {
                // This runs only when neither folder check matched. A null signer name gives
                // false.
                if (IsMicrosoftPublisher(ValidSigner(full)))
                {
                    return Microsoft;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
        /// <summary>
        ///     "Microsoft" itself or any name that starts with "Microsoft ", compared without
        ///     regard to case. The name is the publisher of a validly signed file.
        /// </summary>
        public static bool IsMicrosoftPublisher(string publisher)
        {
            if (string.IsNullOrWhiteSpace(publisher))
            {
                return false;
            }
            // The name is trimmed first, so " Microsoft Corporation " matches while "MicrosoftX"
            // does not.
            string p = publisher.Trim();
            return p.Equals("Microsoft", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith("Microsoft ", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Expects a full path, as Reason passes it. The test is a case-insensitive text prefix
        /// with no further normalisation.
        /// </summary>
        public static bool IsUnder(string path, string folder)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return false;
            }
            // Trailing slashes are stripped, so C:\Windows\ and C:\Windows give the same result.
            // The path must use a backslash right after the folder.
            string f = folder.TrimEnd('\\', '/');
            // The separator after the folder counts: System32foo is not under System32.
            return path.Equals(f, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(f + "\\", StringComparison.OrdinalIgnoreCase);
        }
        private static IEnumerable<string> DefaultOwnFolders()
        {
            var list = new List<string>();
            try
            {
                // GetEntryAssembly can be null, for example under an unmanaged host, and then only
                // the second folder is listed.
                string asm = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(asm))
                {
                    list.Add(Path.GetDirectoryName(asm));
                }
            }
            catch (Exception)
            {
            }
            try
            {
                // A fixed subfolder of the machine-wide application data folder, added whether or
                // not it exists.
                list.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraleRel"));
            }
            catch (Exception)
            {
            }
            return list;
        }
        private static string DefaultValidSigner(string path)
        {
            // Only a valid signature yields a publisher.
            Authenticode.Result r = Authenticode.Verify(path);
            if (r == null || !r.Valid)
            {
                // Unsigned, invalid or unverifiable files give null, which IsMicrosoftPublisher
                // treats as no match.
                return null;
            }
            return r.Publisher;
        }
        /// <summary>
        /// Serialises FirstTime callers within this process only; it does not guard the file
        /// against other processes.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// A per-user JSON array of hashes already reported. It is assignable, so another location
        /// can be used.
        /// </summary>
        public static string ReportedFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleRel", "protected-matches.json");
        /// <summary>
        /// Caps the list. Past the cap the oldest hashes are dropped, so a hash that has aged out
        /// counts as new again.
        /// </summary>
        private const int MaxRemembered = 500;
        /// <summary>
        ///     True the first time a hash is seen, false on any repeat or an empty hash.
        /// </summary>
        public static bool FirstTime(string hash)
        {
            if (string.IsNullOrEmpty(hash))
            {
                return false;
            }
            lock (Gate)
            {
                List<string> seen;
                try
                {
                    // A missing, unreadable or malformed file, or one holding JSON null, counts as
                    // an empty list, and the next write replaces it.
                    seen = File.Exists(ReportedFile)
                        ? JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(ReportedFile)) ?? new List<string>()
                        : new List<string>();
                }
                catch (Exception)
                {
                    seen = new List<string>();
                }
                // Case is ignored, so the same hash in upper and lower case counts once.
                if (seen.Contains(hash, StringComparer.OrdinalIgnoreCase))
                {
                    return false;
                }
                seen.Add(hash);
                // Hashes are appended, so index 0 is the oldest. With 500 stored and one added,
                // one removal leaves 500.
                while (seen.Count > MaxRemembered)
                {
                    seen.RemoveAt(0);
                }
                // A failed write is ignored and the hash still counts as first time.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ReportedFile));
                    File.WriteAllText(ReportedFile, JsonConvert.SerializeObject(seen));
                }
                catch (Exception)
                {
                }
                return true;
            }
        }
        private static void DefaultReport(DetectionRef d, string reason)
        {
            try
            {
                // Nothing is reported without a detection or when automatic sending is turned off.
                if (d == null || !new FileSubmission.FileSubmissionService().AutoSendOn)
                {
                    return;
                }
                // SHA-256 is preferred as the key. With both hashes null, FirstTime gets null and
                // nothing is sent.
                if (!FirstTime(d.Sha256 ?? d.Md5))
                {
                    return;
                }
                // The send runs on the thread pool, so the caller does not wait; errors inside it
                // are swallowed there.
                System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        new FalsePositiveReporter().Report(d, "automatic: protected file (" + reason + ")", null);
                    }
                    catch (Exception)
                    {
                    }
                });
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Returns null when the folder cannot be read, which IsUnder treats as no match.
        /// </summary>
        public static Func<string> WindowsFolder = () =>
        {
            try
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            }
            catch (Exception)
            {
                return null;
            }
        };
        /// <summary>
        /// These default implementations can be reassigned to change how own folders, signers and
        /// reports are obtained.
        /// </summary>
        public static Func<IEnumerable<string>> OwnFolders = DefaultOwnFolders;
        public static Func<string, string> ValidSigner = DefaultValidSigner;
        public static Action<DetectionRef, string> Report = DefaultReport;
    }
}
