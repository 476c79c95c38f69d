using Services.Definitions;
using System;

namespace Services.Models
{
    /// <summary>
    /// Marked serializable so scan rules can be persisted and loaded as a whole.
    /// </summary>
    [Serializable]
    public class FileScanRule
    {
        public bool IsEnabled { get; set; }
        public bool AllowSubFoldersScan { get; set; }
        public bool DoLockedFilesCheck { get; set; }
        public string Path { get; set; }
        public string Extensions { get; set; }
        /// <summary>
        /// Extensions and DetectQuery are plain strings; their format is interpreted by the
        /// scanner.
        /// </summary>
        public string DetectQuery { get; set; }
        public ErrorTypes Category { get; set; }
    }
}
