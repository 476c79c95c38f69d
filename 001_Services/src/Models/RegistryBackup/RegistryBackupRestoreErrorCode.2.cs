/*
 * Lists the two restore outcomes, success and error.
 */
namespace Services.Models.RegistryBackup
{
    public enum RegistryBackupRestoreErrorCode
    {
        Success,
        Error,
    }
}
