namespace Services.Models.AdvancedTools.HardwareMonitor
{
    /// <summary>
    /// Details of the installed Windows, as the hardware monitor reports them.
    /// </summary>
    public class WindowsDetails
    {
    }
}
