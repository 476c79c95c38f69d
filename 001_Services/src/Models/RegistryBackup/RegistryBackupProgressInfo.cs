/*
 * Reports progress on a registry backup operation: the backup involved, its index within the
 * total, and a status code.
 */
using Services.Models.RegistryBackup;
using System;

namespace Services.Models.RegistryBackup
{
    public class RegistryBackupProgressInfo
    {
        public RegistryBackupInfo Info { get; private set; }
        public int Index { get; private set; }
        public int TotalCount { get; private set; }

        public RegistryBackupProgressCode Status { get; private set; }

        /// <summary>
        /// Used for a single backup: it chains to the full constructor with index 0 out of a total
        /// of 1.
        /// </summary>
        public RegistryBackupProgressInfo(RegistryBackupInfo info, RegistryBackupProgressCode status)
            : this(info, 0, 1, status)
        {
        }

        public RegistryBackupProgressInfo(RegistryBackupInfo info, int index, int totalCount,
            RegistryBackupProgressCode status)
        {
            Info = info;
            Status = status;
            Index = index;
            TotalCount = totalCount;
        }
    }
}
