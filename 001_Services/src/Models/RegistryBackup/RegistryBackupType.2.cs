/*
 * Tells Manual backups apart from Automatic ones.
 */
namespace Services.Models.RegistryBackup
{
    public enum RegistryBackupType
    {
        Manual,
        Automatic,
    }
}
