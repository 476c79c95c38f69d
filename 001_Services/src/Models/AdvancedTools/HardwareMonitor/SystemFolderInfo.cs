/*
 * Pairs a system folder's display name with its path.
 */
namespace Services.Models.AdvancedTools.HardwareMonitor
{
    public class SystemFolderInfo
    {
        public string Name { get; set; }

        public string Path { get; set; }
    }
}
