namespace Services.Models.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// A Windows service, named as the user sees it (its display name).
    /// </summary>
    public class WindowsService
    {
        public string Name { get; set; }
    }
}
