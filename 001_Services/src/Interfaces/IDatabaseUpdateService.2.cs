/*
 * Declares database updates. Observers receive DatabaseUpdateState values, and a progress event
 * reports during updates. Two settable flags mark an automatic or a manual run, and
 * UpdatesAvailable comes in a synchronous and an asynchronous form.
 */
using Services.AppUpdate;
using System;
using System.Threading.Tasks;

namespace Services.Interfaces
{
    public interface IDatabaseUpdateService : IObservable<DatabaseUpdateState>
    {
        event EventHandler<DatabaseUpdateProgressEventArgs> DatabaseUpdateProgressUpdated;

        bool AutoUpdateRunning { get; set; }

        bool ManualUpdateRunning { get; set; }

        bool UpdatesAvailableSync();

        Task<bool> UpdatesAvailable();

        Task<bool> UpdateDatabase(bool isAutoUpdate);
    }
}
