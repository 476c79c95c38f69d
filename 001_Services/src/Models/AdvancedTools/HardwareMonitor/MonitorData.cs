/*
 * Describes one display, keeping resolution and working area as preformatted strings and color
 * depth as an int.
 */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class MonitorData
    {
        public string Name { get; set; }

        public string DeviceName { get; set; }

        public string Resolution { get; set; }

        public string WorkingArea { get; set; }

        public int BitsPerPixel { get; set; }
    }
}
