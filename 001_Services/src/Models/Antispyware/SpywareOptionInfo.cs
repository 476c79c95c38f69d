/*
 * Describes one scan option: a display name, a registry settings key and its paths, and, for
 * options where IsDriveOption is set, free and total space in bytes.
 */
namespace Services.Models.Antispyware
{
    public class SpywareOptionInfo
    {
        public string DisplayName { get; set; }
        public string RegistrySettingsKey { get; set; }
        public string[] Paths { get; set; }
        public bool IsDriveOption { get; set; }
        public long FreeSpaceInBytes { get; set; }
        public long TotalSpaceInBytes { get; set; }
    }
}
