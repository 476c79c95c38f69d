/*
 * One false-positive report as it is sent to the server and kept in the retry queue: what was
 * detected and by which engine, the file's hashes and anonymised path, the signer, the versions of
 * the definitions and the app, the install id, and the user's comment and optional email.
 */
using System;

namespace Services.Reputation
{
    public class FalsePositiveReport
    {
        public string ReportId { get; set; }
        public string Detection { get; set; }
        public string Source { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string Sha256 { get; set; }
        public string Md5 { get; set; }
        public string Path { get; set; }
        public bool? SuspiciousNew { get; set; }
        public string Signer { get; set; }
        public int? DefinitionsVersion { get; set; }
        public string AppVersion { get; set; }
        public string InstallId { get; set; }
        public string Comment { get; set; }
        public string Email { get; set; }
    }
}
