/*
 * One sample in a usage series: an id, a timestamp and a double value.
 */
using System;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class UsageDataPoint
    {
        public int Id { get; set; }

        public DateTime Time { get; set; }

        public double Value { get; set; }
    }
}
