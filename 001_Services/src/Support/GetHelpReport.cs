/*
 * The "Get help" report that a user sends to support. So far it holds the build commit stamp:
 * a test build carries a build-commit.txt beside its executable, naming the commit it was built
 * from, and a release build carries none. ReadBuildCommit reads that stamp, and telemetry and the
 * test hooks use its presence to tell a test build from a release.
 */
using System;
using System.IO;
using System.Linq;

namespace Services.Support
{
    public static class GetHelpReport
    {
        /// <summary>The stamp's file name, beside the executable.</summary>
        private const string BuildCommitFile = "build-commit.txt";

        /// <summary>
        /// The commit named in the stamp in the given folder: its first line, trimmed, when that is
        /// 7 to 40 hex digits. Null when there is no stamp, it can't be read or it holds anything
        /// else.
        /// </summary>
        public static string ReadBuildCommit(string folder)
        {
            try
            {
                if (string.IsNullOrEmpty(folder)) return null;
                var file = Path.Combine(folder, BuildCommitFile);
                if (!File.Exists(file)) return null;
                // Only the start of the file is read; a stamp is one short line.
                string first;
                using (var r = new StreamReader(file))
                    first = r.ReadLine();
                var commit = (first ?? "").Trim().ToLowerInvariant();
                if (commit.Length < 7 || commit.Length > 40 || !commit.All(Uri.IsHexDigit)) return null;
                return commit;
            }
            catch (Exception) { return null; }
        }
    }
}
