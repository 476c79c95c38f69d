/*
 * A reference to one detection: the threat name, the file it was found at, its hashes, whether it
 * was a suspicious new detection and where the reference came from. It is kept with scan history
 * and blocker activity, so a finding can be reopened or reported as a false positive later.
 */
using Services.Blocker;

namespace Services.Reputation
{
    /// <summary>
    /// What a false-positive report or a "reopen for removal" needs to know about a detection.
    /// Source names where it came from, such as "scan", "blocker" or "history".
    /// </summary>
    public class DetectionRef
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Md5 { get; set; }
        public string Sha256 { get; set; }
        public bool SuspiciousNew { get; set; }
        /// <summary>Set when the file sits in quarantine; its hashes are then read from there.</summary>
        public string QuarantineId { get; set; }
        public string Source { get; set; }

        /// <summary>
        /// The detection a blocker activity recorded, or null when the entry carries none (no
        /// detection name and no hash), as for a plain allow or block.
        /// </summary>
        public static DetectionRef FromBlocker(BlockerActivity b)
        {
            if (b == null || (string.IsNullOrEmpty(b.Detection) && string.IsNullOrEmpty(b.Md5) && string.IsNullOrEmpty(b.Sha256)))
                return null;
            return new DetectionRef
            {
                Name = string.IsNullOrEmpty(b.Detection) ? b.Program : b.Detection,
                Path = b.Path,
                Md5 = b.Md5,
                Sha256 = b.Sha256,
                SuspiciousNew = b.SuspiciousNew,
                Source = "blocker"
            };
        }
    }
}
