/*
 * Summarizes installed memory as totals, slot counts and capacity, with one MemorySlot entry per
 * module in Slots.
 */
using System.Collections.Generic;

namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class MemoryData
    {
        public double TotalMemory { get; set; }

        public ushort TotalSlots { get; set; }

        public int UsedSlots { get; set; }

        public double MaxMemoryCapacity { get; set; }

        public List<MemorySlot> Slots { get; set; }
    }
}
