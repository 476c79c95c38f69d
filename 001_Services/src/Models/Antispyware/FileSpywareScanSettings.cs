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
    }
}
