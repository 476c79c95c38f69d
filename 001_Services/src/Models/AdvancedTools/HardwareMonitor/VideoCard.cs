namespace Services.Models.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// One video card.
    /// </summary>
    public class VideoCard
    {
    }
}
