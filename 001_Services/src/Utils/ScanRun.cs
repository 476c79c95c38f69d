/*
 * One recorded scan run as ScanRunStore keeps it in the scan-history JSON file: when it ran, its
 * type, the per-category counts and items, the bytes found and cleaned, whether a clean was run,
 * what was left unchecked, and the findings removed or left in place so the run can be reopened.
 */
using System;
using System.Collections.Generic;
using Services.Reputation;

namespace Services.Utils
{
    /// <summary>
    /// A finished scan. Removed and NotRemoved are null for runs that recorded no findings, and
    /// ScanRunStore clears them on older runs so only the counts remain.
    /// </summary>
    public class ScanRun
    {
        /// <summary>Saving a run with an Id already stored replaces that entry.</summary>
        public string Id { get; set; }
        public DateTime WhenUtc { get; set; }
        /// <summary>The kind of scan, such as "Manual".</summary>
        public string Type { get; set; }
        public List<HistoryEventCategory> Cats { get; set; } = new List<HistoryEventCategory>();
        public long BytesFound { get; set; }
        public long BytesCleaned { get; set; }
        /// <summary>True when the user ran a clean after this scan.</summary>
        public bool Cleaned { get; set; }
        /// <summary>Names of the parts the run could not check; null or empty when none.</summary>
        public List<string> NotChecked { get; set; }
        public List<DetectionRef> Removed { get; set; }
        public List<DetectionRef> NotRemoved { get; set; }
    }
}
