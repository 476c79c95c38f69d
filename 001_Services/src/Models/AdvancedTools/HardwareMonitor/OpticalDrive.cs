namespace Services.Models.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// One optical drive.
    /// </summary>
    public class OpticalDrive
    {
    }
}
