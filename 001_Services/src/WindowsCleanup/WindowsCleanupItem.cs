/*
 * Holds one Disk Cleanup category as a scan found it: the handler key name, the bytes it reported,
 * and whether a clean selects it by default.
 */
namespace Services.WindowsCleanup
{
    /// <summary>One Disk Cleanup category: which handler holds it, how much it
    /// holds and whether a clean takes it without being asked.</summary>
    public class WindowsCleanupItem
    {
        public string Handler = "";  // VolumeCaches\<Handler>, e.g. "Delivery Optimization Files"
        public long   Bytes;
        public bool   DefaultOn;   // what a first Clean would take
    }
}
