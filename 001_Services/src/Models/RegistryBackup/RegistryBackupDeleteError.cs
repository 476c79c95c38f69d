/*
 * Identifies by id a backup that a delete run reports as an error.
 */
namespace Services.Models.RegistryBackup
{
    public class RegistryBackupDeleteError
    {
        public string BackupId { get; private set; }

        public RegistryBackupDeleteError(string backupId)
        {
            BackupId = backupId;
        }
    }
}
