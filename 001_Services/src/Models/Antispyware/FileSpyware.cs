namespace Services.Models.Antispyware
{
    /// <summary>
    /// Detected spyware name together with the file path where it was found.
    /// </summary>
    public class FileSpyware
    {
        public string Name { get; private set; }
        public string Path { get; private set; }
        public string Md5 { get; set; }
        public string Sha256 { get; set; }
        /// <summary>The definition is a new detection, not confirmed yet.</summary>
        public bool SuspiciousNew { get; set; }
        /// <summary>Why the file may not be removed (one of our files, a system file), or null.</summary>
        public string ProtectedReason { get; set; }
        public long Size { get; set; }

        public FileSpyware(string name, string path)
        {
            Name = name;
            Path = path;
        }
    }
}
