namespace Services.Models.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Region and language settings of the current user.
    /// </summary>
    public class RegionSettings
    {
    }
}
