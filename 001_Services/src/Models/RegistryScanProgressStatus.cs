/*
 * Snapshot of registry-scan progress: keys scanned, errors found, and the current key and
 * category, all set once at construction.
 */
namespace Services.Models
{
    public class RegistryScanProgressStatus
    {
        public uint ScannedKeys { get; private set; }
        public uint ErrorsCount { get; private set; }
        public string CurrentKey { get; private set; }
        public string CurrentlyScannedCategory { get; private set; }

        /// <summary>
        /// Takes the counts before the strings, an argument order unlike FileScanProgressStatus,
        /// whose constructor starts with the category.
        /// </summary>
        public RegistryScanProgressStatus(uint scannedKeys, uint errors, string currentKey, string currentCategory)
        {
            ScannedKeys = scannedKeys;
            ErrorsCount = errors;
            CurrentKey = currentKey;
            CurrentlyScannedCategory = currentCategory;
        }
    }
}
