/*
 * Whether a registry backup was made manually or automatically.
 */
namespace Services.Models.RegistryBackup
{
    public enum RegistryBackupType
    {
        Manual,
        Automatic
    }
}
