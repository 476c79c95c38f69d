/*
 * Describes a processor and adds a formatted clock-speed string.
 */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class ProcessorData
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public uint MaxClockSpeed { get; set; }

        /// <summary>
        /// Divides by 1000 and shows two decimals in the current culture, so 3600 becomes
        /// "3.60GHz".
        /// </summary>
        public string MaxClockSpeedString => (MaxClockSpeed / 1000.0).ToString("N2") + "GHz";

        public uint CoreCount { get; set; }

        public uint ThreadCount { get; set; }
    }
}
