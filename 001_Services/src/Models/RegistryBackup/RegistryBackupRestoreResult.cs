/*
 * Result of restoring a registry backup: the backup info and a success flag; the error list is
 * always empty because null is passed to the base constructor.
 */
namespace Services.Models.RegistryBackup
{
    public class RegistryBackupRestoreResult : ServiceOperationResult<RegistryBackupInfo, ServiceOperationError>
    {
        public RegistryBackupRestoreResult(RegistryBackupInfo backupInfo, bool success)
            : base(backupInfo, success, null)
        {
        }
    }
}
