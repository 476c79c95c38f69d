/*
 * Holds one switch for the software updates check, on by default.
 */
using Services.Interfaces;

namespace Services.ScanSettings
{
    public class SoftwareUpdatesScanOptions : ISoftwareUpdatesScanOptions
    {
        public SoftwareUpdatesScanOptions()
        {
            this.IsSoftwareUpdatesScanEnabled = true;
        }

        public bool IsSoftwareUpdatesScanEnabled { get; set; }
    }
}
