/*
 * Result of creating a registry backup: the backup info and a success flag; the error list is
 * always empty because null is passed to the base constructor.
 */
namespace Services.Models.RegistryBackup
{
    public class RegistryBackupCreateResult : ServiceOperationResult<RegistryBackupInfo, ServiceOperationError>
    {
        public RegistryBackupCreateResult(RegistryBackupInfo backupInfo, bool success)
            : base(backupInfo, success, null)
        {
        }
    }
}
