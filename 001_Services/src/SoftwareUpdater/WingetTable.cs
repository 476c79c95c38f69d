/*
 * A result holder for one parsed winget table: its Kind, the SoftwareUpdate rows, and the strings
 * recorded in Skipped.
 */
using System.Collections.Generic;
using Services.Models;

namespace Services.SoftwareUpdater {
    public sealed class WingetTable {
        public WingetTableKind Kind { get; set; }
        public List<SoftwareUpdate> Updates { get; } = new List<SoftwareUpdate>();
        public List<string> Skipped { get; } = new List<string>();
    }
}
