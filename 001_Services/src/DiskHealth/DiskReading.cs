/*
 * The raw figures read for one physical drive: identity, size, bus and media kind, the health
 * counters from the Storage stack and SMART, and the letters, used space and name of its volumes.
 * Readings travel from the service as JSON, so every field is a plain settable property; a null
 * counter means the drive did not report it.
 */
using System.Collections.Generic;

namespace Services.DiskHealth
{
    /// <summary>
    /// What one drive reports about itself, before it is assessed into a DiskReport.
    /// </summary>
    public class DiskReading
    {
        public string Model { get; set; }
        public string Serial { get; set; }
        public long SizeBytes { get; set; }
        public bool IsUsb { get; set; }
        public bool IsSsd { get; set; }

        /// <summary>Storage HealthStatus: 0 healthy, 1 warning, 2 unhealthy.</summary>
        public int? WindowsHealth { get; set; }
        public int? TemperatureC { get; set; }
        /// <summary>SSD life used, in percent.</summary>
        public int? WearPercent { get; set; }
        public long? PowerOnHours { get; set; }
        /// <summary>Reallocated sectors (SMART 5).</summary>
        public long? Reallocated { get; set; }
        /// <summary>Sectors pending reallocation (SMART 197).</summary>
        public long? Pending { get; set; }
        /// <summary>Uncorrectable errors (Storage counter or SMART 198, whichever is larger).</summary>
        public long? Uncorrectable { get; set; }
        public bool SmartPredictsFailure { get; set; }

        /// <summary>Drive letters of the disk's volumes, sorted.</summary>
        public List<string> Letters { get; set; } = new List<string>();
        public long UsedBytes { get; set; }
        public string VolumeName { get; set; }
    }
}
