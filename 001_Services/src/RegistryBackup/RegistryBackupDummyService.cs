/*
 * Simulates a registry backup service over an in-memory list of backup records seeded with ten
 * entries at construction. Each operation waits a fixed delay, picks its outcome at random and
 * reports progress through Notify from ObservableBase: first an InProgress notice, then Completed
 * or Error. Create and delete change the same list that GetBackupsAsync returns, so later listings
 * reflect their random outcomes.
 */
using Services.Infrastructure;
using Services.Models.RegistryBackup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Services.RegistryBackup
{
    public class RegistryBackupDummyService : ObservableBase<RegistryBackupProgressInfo>, Services.Interfaces.IRegistryBackupService
    {
        static Random RandomGenerator = new Random();
        readonly List<RegistryBackupInfo> _backups;

        public RegistryBackupDummyService()
        {
            // Ten records with new Guid ids and dates 0 to 99 days before now, since Next(100)
            // excludes 100; Auto or Manual is chosen with even odds.
            var backups = Enumerable.Range(0, 10)
                .Select(i => new RegistryBackupInfo(Guid.NewGuid().ToString(),
                    DateTime.Now.Subtract(TimeSpan.FromDays(RandomGenerator.Next(100))),
                    RandomGenerator.Next(2) > 0 ? RegistryBackupType.Automatic : RegistryBackupType.Manual));
            _backups = new List<RegistryBackupInfo>(backups);
        }

        public async Task<IReadOnlyCollection<RegistryBackupInfo>> GetBackupsAsync()
        {
            await Task.Delay(700);
            // Returns the live list itself, so later creates and deletes show through to anyone
            // holding this result.
            return _backups;
        }

        public Task<RegistryBackupCreateResult> CreateBackupAsync(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                RegistryBackupInfo backupInfo = null;
                Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, RegistryBackupProgressCode.InProgress));
                // Cancelling during this delay throws before any record is added or a final notice
                // is sent.
                await Task.Delay(1000, cancellationToken);

                // Next(2) yields 0 or 1, so success has even odds; on failure backupInfo stays
                // null in both the final notice and the result.
                bool createSuccess = RandomGenerator.Next(2) > 0;
                if (createSuccess)
                {
                    backupInfo = new RegistryBackupInfo(Guid.NewGuid().ToString(), DateTime.Now, RegistryBackupType.Manual);
                    _backups.Add(backupInfo);
                }
                Notify(new RegistryBackupProgressInfo(backupInfo, 0, 1,
                    createSuccess ? RegistryBackupProgressCode.CompletedSuccessfully : RegistryBackupProgressCode.Failed));

                return new RegistryBackupCreateResult(backupInfo, createSuccess);
            }, cancellationToken);
        }

        public Task<RegistryBackupDeleteResult> DeleteBackupsAsync(IEnumerable<RegistryBackupInfo> backupsToDelete)
        {
            backupsToDelete = backupsToDelete.ToList();
            return Task.Run(async () =>
            {
                var errors = new List<RegistryBackupDeleteError>();
                for (int i = 0; i < backupsToDelete.Count(); i++)
                {
                    var backupToDeleteId = backupsToDelete.ElementAt(i).Id;
                    // Single needs each requested Id to match exactly one stored record; otherwise
                    // it throws and the returned task faults.
                    var backuptoDeleteInfo = _backups.Single(b => b.Id == backupToDeleteId);

                    Notify(new RegistryBackupProgressInfo(backuptoDeleteInfo, 1, backupsToDelete.Count(), RegistryBackupProgressCode.InProgress));
                    await Task.Delay(100);
                    bool deleteSuccess = RandomGenerator.Next(2) > 0;
                    if (deleteSuccess)
                    {
                        _backups.Remove(backuptoDeleteInfo);
                    }
                    else
                    {
                        errors.Add(new RegistryBackupDeleteError(backupToDeleteId));
                    }
                    Notify(new RegistryBackupProgressInfo(backuptoDeleteInfo, i, backupsToDelete.Count(),
                        deleteSuccess ? RegistryBackupProgressCode.CompletedSuccessfully : RegistryBackupProgressCode.Failed));
                }
                // Success count is the number requested minus the failures; for example, 5
                // requested with 2 failures reports 3.
                return new RegistryBackupDeleteResult(backupsToDelete.Count() - errors.Count(), errors);
            });
        }

        public async Task<RegistryBackupRestoreResult> RestoreBackupAsync(RegistryBackupInfo backupInfo)
        {
            Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, RegistryBackupProgressCode.InProgress));
            await Task.Delay(4000);
            // Next(1, 10) yields 1 to 9, so only 6 to 9 succeed, giving 4 in 9 odds.
            bool restoreSuccess = RandomGenerator.Next(1, 10) > 5;
            Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1,
                restoreSuccess ? RegistryBackupProgressCode.CompletedSuccessfully : RegistryBackupProgressCode.Failed));
            return new RegistryBackupRestoreResult(backupInfo, restoreSuccess);
        }
    }
}
