/*
 * Holds one switch for the registry defragmentation check, off by default.
 */
using Services.Interfaces;

namespace Services.ScanSettings
{
    public class RegistryDefragmentationScanOptions : IRegistryDefragmentationScanOptions
    {
        public RegistryDefragmentationScanOptions()
        {
            this.IsRegistryDefragmentationScanEnabled = false;
        }

        public bool IsRegistryDefragmentationScanEnabled { get; set; }
    }
}
