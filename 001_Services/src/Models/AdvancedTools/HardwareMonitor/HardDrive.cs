namespace Services.Models.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// One physical drive.
    /// </summary>
    public class HardDrive
    {
    }
}
