namespace Services.Models.Antispyware
{
    /// <summary>
    /// Spyware name used for matching.
    /// </summary>
    public class FileSpywareDefinition
    {
        public string Name { get; set; }
        public string Category { get; set; }
        /// <summary>How the file was matched (by hash or by name).</summary>
        public string MatchedBy { get; set; }
        public string Md5 { get; set; }
        public string Sha256 { get; set; }
        public System.DateTime? SuspiciousSince { get; set; }
        /// <summary>A definition listed with a suspicious-since date is a new detection, not confirmed yet.</summary>
        public bool IsSuspiciousNew { get { return SuspiciousSince.HasValue; } }

        public FileSpywareDefinition(string name)
        {
            Name = name;
        }
    }
}
