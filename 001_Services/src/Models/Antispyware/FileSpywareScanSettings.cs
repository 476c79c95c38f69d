using System.Collections.Generic;
using Microsoft.Win32;
namespace Services.Models.Antispyware
{
    /// <summary>
    /// Paths that the spyware scan will cover.
    /// </summary>
    public class FileSpywareScanSettings
    {
        public IEnumerable<string> TargetPaths { get; set; }
        /// <summary>A deep scan: more file types, larger files and the application-data roots.</summary>
        public bool Deep { get; set; }
        /// <summary>Also scan the files that autostart entries and running processes point at.</summary>
        public bool IncludeAutostartAndRunning { get; set; }
    }
}
