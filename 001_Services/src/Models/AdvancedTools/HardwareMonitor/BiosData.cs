/*
 * Holds BIOS facts as plain settable properties, with the release date kept as a DateTime and the
 * other fields as text.
 */
using System;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class BiosData
    {
        public string Manufacturer { get; set; }

        public string Version { get; set; }

        public DateTime ReleaseDate { get; set; }

        public string SerialNumber { get; set; }
    }
}
