namespace Services.Models.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// One mouse or keyboard.
    /// </summary>
    public class PeripheralDevice
    {
    }
}
