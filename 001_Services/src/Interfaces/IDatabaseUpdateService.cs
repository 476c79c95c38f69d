/*
 * Checks for and applies definition database updates, pushing state to observers and raising
 * progress events, while the two running flags tell automatic runs apart from manual ones.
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
