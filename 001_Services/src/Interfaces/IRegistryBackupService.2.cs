/*
 * Declares registry backup management. Listing, creating, deleting and restoring backups are all
 * asynchronous, and each returns its own result type. Observers receive
 * RegistryBackupProgressInfo, and only creation takes a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Services.Models.RegistryBackup;

namespace Services.Interfaces
{
    public interface IRegistryBackupService : IObservable<RegistryBackupProgressInfo>
    {
        Task<IReadOnlyCollection<RegistryBackupInfo>> GetBackupsAsync();

        Task<RegistryBackupCreateResult> CreateBackupAsync(CancellationToken cancellationToken);

        Task<RegistryBackupDeleteResult> DeleteBackupsAsync(IEnumerable<RegistryBackupInfo> backups);

        Task<RegistryBackupRestoreResult> RestoreBackupAsync(RegistryBackupInfo backup);
    }
}
