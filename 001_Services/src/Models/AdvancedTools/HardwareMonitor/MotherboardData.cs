namespace Services.Models.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Motherboard details.
    /// </summary>
    public class MotherboardData
    {
    }
}
