/*
 * Holds the deleted-backup count and the errors; success is true only when errors is empty, and
 * errors must not be null because Count() is called on it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Services.Models.RegistryBackup
{
    public class RegistryBackupDeleteResult : ServiceOperationResult<int, RegistryBackupDeleteError>
    {
        public RegistryBackupDeleteResult(int deletedBackups, IEnumerable<RegistryBackupDeleteError> errors)
            : base(deletedBackups, errors.Count() == 0, errors)
        {
        }
    }
}
