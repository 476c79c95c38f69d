using System;

namespace Services.HardwareMonitor
{
    /// <summary>
    /// Raised by the hardware monitor's live data feed with each new reading.
    /// </summary>
    public class LiveDataUpdatedEventArgs : EventArgs
    {
    }
}
