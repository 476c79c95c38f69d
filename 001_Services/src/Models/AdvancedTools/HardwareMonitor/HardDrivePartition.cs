/*
 * Describes one disk partition: size as a double, block size and block count as ulong, and the
 * primary, bootable and boot flags as strings.
 */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class HardDrivePartition
    {
        public string Name { get; set; }

        public double Size { get; set; }

        public string PrimaryPartition { get; set; }

        public ulong BlockSize { get; set; }

        public ulong NumberOfBlocks { get; set; }

        public string Bootable { get; set; }

        public string BootPartition { get; set; }
    }
}
