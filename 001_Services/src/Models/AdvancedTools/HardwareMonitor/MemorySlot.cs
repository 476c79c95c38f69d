/*
 * One module's entry in MemoryData.Slots, with an integer id, a size held as a double, and
 * descriptive text fields.
 */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class MemorySlot
    {
        public int Id { get; set; }

        public double Size { get; set; }

        public string Type { get; set; }

        public string Manufacturer { get; set; }

        public string PartNumber { get; set; }
    }
}
