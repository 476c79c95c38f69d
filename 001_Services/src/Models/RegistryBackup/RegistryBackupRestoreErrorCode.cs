/*
 * Two-value outcome of a registry backup restore: success or error.
 */
namespace Services.Models.RegistryBackup
{
    public enum RegistryBackupRestoreErrorCode
    {
        Success, Error
    }
}
