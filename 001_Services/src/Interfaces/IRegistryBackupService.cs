/*
 * Lists, creates, deletes and restores registry backups, and each call returns a result object.
 * Progress is pushed to observers, and only CreateBackupAsync takes a cancellation token.
 */
using Services.Models.RegistryBackup;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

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
