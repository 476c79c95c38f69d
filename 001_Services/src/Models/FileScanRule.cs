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
        /// <summary>The name shown for the rule where the category alone does not tell browsers apart.</summary>
        public string Label { get; set; }
        /// <summary>Catalog id of the browser the rule belongs to, if any.</summary>
        public string BrowserId { get; set; }
        /// <summary>A process name: while it runs, the rule's files are skipped.</summary>
        public string SkipIfRunning { get; set; }
    }
}
