/*
 * Describes one installed printer: its name, port, processor and driver as strings, its two
 * resolutions as unsigned integers, and its capabilities as a single description string.
 */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class PrinterInfo
    {
        public string Name { get; set; }

        public string PortName { get; set; }

        public string PrintProcessor { get; set; }

        public string DriverName { get; set; }

        public uint HorizontalResolution { get; set; }

        public uint VerticalResolution { get; set; }

        public string CapabilityDescriptions { get; set; }
    }
}
