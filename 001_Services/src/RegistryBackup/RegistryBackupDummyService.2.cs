/*
 * Keeps a made-up list of registry backups in memory, and every operation waits a fixed delay and
 * then succeeds or fails at random. Observers registered through ObservableBase get an InProgress
 * notice before the work and a Success or Fail notice after it. Create and delete run on thread
 * pool tasks, so every use of the shared _backups list after construction happens under a lock on
 * the list itself. Deletes expect each requested Id to already be in that list.
 */
namespace Services.RegistryBackup
{
    using Services.Infrastructure;
    using Services.Interfaces;
    using Services.Models.RegistryBackup;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    public class RegistryBackupDummyService : ObservableBase<RegistryBackupProgressInfo>, IRegistryBackupService
    {
        /// <summary>
        /// Static, so every instance draws dates, types and outcomes from the same generator.
        /// </summary>
        private static Random RandomGenerator = new Random();

        private readonly List<RegistryBackupInfo> _backups;

        public RegistryBackupDummyService()
        {
            // Next(100) returns 0 to 99, so seeded entries are dated up to 99 days back, and
            // Next(2) > 0 picks Manual about half the time. The query is lazy, and copying it into
            // the list below fixes the GUIDs and dates once.
            var backups = Enumerable
                .Range(0, 10)
                .Select(i => new RegistryBackupInfo(
                    Guid.NewGuid().ToString(),
                    DateTime.Now.Subtract(TimeSpan.FromDays(RandomGenerator.Next(100))),
                    RandomGenerator.Next(2) > 0 ? RegistryBackupType.Manual : RegistryBackupType.Automatic
                ));
            _backups = new List<RegistryBackupInfo>(backups);
        }

        public async Task<IReadOnlyCollection<RegistryBackupInfo>> GetBackupsAsync()
        {
            await Task.Delay(700);
            // Returns a copy of the list, so later creates and deletes do not show through a
            // collection a caller kept.
            lock (_backups)
            {
                return _backups.ToList();
            }
        }

        public Task<RegistryBackupCreateResult> CreateBackupAsync(CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                RegistryBackupInfo backupInfo = null;
                // No backup exists yet, so the InProgress notice carries a null backup.
                this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, RegistryBackupProgressCode.InProgress));

                // Cancelling here throws out of the lambda, so the task ends cancelled, no Success
                // or Fail notice is sent and nothing is added.
                await Task.Delay(1000, cancellationToken);

                var result = RandomGenerator.Next(2) > 0;
                if (result)
                {
                    backupInfo = new RegistryBackupInfo(Guid.NewGuid().ToString(), DateTime.Now, RegistryBackupType.Manual);
                    lock (_backups) { _backups.Add(backupInfo); }
                }

                // On failure backupInfo is still null, so both the notice and the result carry
                // null alongside Fail.
                this.Notify(new RegistryBackupProgressInfo(backupInfo, 0, 1, result ? RegistryBackupProgressCode.Success : RegistryBackupProgressCode.Fail));
                return new RegistryBackupCreateResult(backupInfo, result);

            }, cancellationToken);
        }

        public Task<RegistryBackupDeleteResult> DeleteBackupsAsync(IEnumerable<RegistryBackupInfo> backupsToDelete)
        {
            // Copied once so the caller's sequence is enumerated a single time; Count and
            // ElementAt below then run on the copy.
            backupsToDelete = backupsToDelete.ToList();
            return Task.Run(async () =>
            {
                var errors = new List<RegistryBackupDeleteError>();
                for (var i = 0; i < backupsToDelete.Count(); i++)
                {
                    var backupToDeleteId = backupsToDelete.ElementAt(i).Id;
                    RegistryBackupInfo backuptoDeleteInfo;
                    // Single throws when the Id is missing or appears twice, which faults the task
                    // and skips the remaining items.
                    lock (_backups) { backuptoDeleteInfo = _backups.Single(b => b.Id == backupToDeleteId); }
                    this.Notify(new RegistryBackupProgressInfo(
                        backuptoDeleteInfo,
                        1,
                        backupsToDelete.Count(),
                        RegistryBackupProgressCode.InProgress));

                    await Task.Delay(100);

                    var result = RandomGenerator.Next(2) > 0;
                    if (result)
                    {
                        lock (_backups) { _backups.Remove(backuptoDeleteInfo); }
                    }
                    else
                    {
                        errors.Add(new RegistryBackupDeleteError(backupToDeleteId));
                    }

                    // Reports the zero-based index, so deleting three items gives 0, 1 and 2 of 3.
                    this.Notify(new RegistryBackupProgressInfo(
                        backuptoDeleteInfo,
                        i,
                        backupsToDelete.Count(),
                        result ? RegistryBackupProgressCode.Success : RegistryBackupProgressCode.Fail
                    ));
                }

                // Example: five requested with two failures gives 3 deleted and two errors.
                return new RegistryBackupDeleteResult(
                    backupsToDelete.Count() - errors.Count(),
                    errors
                );
            });
        }

        public async Task<RegistryBackupRestoreResult> RestoreBackupAsync(RegistryBackupInfo backupInfo)
        {
            this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, RegistryBackupProgressCode.InProgress));
            await Task.Delay(4 * 1000);
            // Next(1, 10) returns 1 to 9, so 6 to 9 succeed, four chances in nine; a restore never
            // changes the list.
            var result = RandomGenerator.Next(1, 10) > 5;
            this.Notify(new RegistryBackupProgressInfo(backupInfo, 1, 1, result ? RegistryBackupProgressCode.Success : RegistryBackupProgressCode.Fail));
            return new RegistryBackupRestoreResult(backupInfo, result);
        }
    }
}
