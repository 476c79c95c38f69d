/*
 * Starts a download on activation, publishes each progress report as a new state, then installs
 * and restarts or moves to a DownloadFailed error state. DownloadAndInstallUpdate is a separate
 * blocking path that discards progress and installs without restarting.
 */
using Services.Interfaces;
using System;
using System.Threading.Tasks;
using Services.Definitions;

namespace Services.AppUpdate
{
    public class AppUpdateDownloadState : AppUpdateDownloadProgressChangedState
    {
        public AppUpdateDownloadState(IAppUpdateStateService stateService, IAppUpdateEngine updateEngine,
            Version newVersion) : base(stateService, updateEngine, 0, newVersion)
        {
            // Runs inside the constructor, so the service shows zero progress before this object
            // is itself assigned as State.
            StateService.State = new AppUpdateDownloadProgressChangedState(stateService, updateEngine, 0, newVersion);
        }
        
        /// <summary>
        /// Do not call this from the user interface thread.
        /// </summary>
        public void DownloadAndInstallUpdate()
        {
            // Wait blocks the calling thread for the whole download and install, and an exception
            // reaches the caller wrapped in an AggregateException.
            Task.Run(async () =>
            {
               await _updateEngine.DownloadUpdateAsync((p) => { });
               _updateEngine.InstallUpdate(false);
            }).Wait();
        }

        protected override void OnStateActivated()
        {
            base.OnStateActivated();
            StartDownload();
        }

        private async void StartDownload()
        {
            try
            {
                // APP_IDLE stays false for the download and install and is reset in finally on
                // every path, including failures.
                Constants.APP_IDLE = false;

                if (await _updateEngine.DownloadUpdateAsync((progress) =>
                {
                    StateService.State = new AppUpdateDownloadProgressChangedState(StateService, _updateEngine,
                        progress, NewVersion);
                }))
                {
                    AppUpdateEngine engine = this._updateEngine as AppUpdateEngine;
                    if (engine != null)
                    {
                        // A failed install is reported with the same DownloadFailed code as a
                        // failed download.
                        if (!engine.TryInstallUpdate(true))
                            this.StateService.State = new AppUpdateErrorState(StateService, _updateEngine,
                            AppUpdateErrorStateCode.DownloadFailed);
                    }
                    else
                        _updateEngine.InstallUpdate(true);
                }
                else
                    this.StateService.State = new AppUpdateErrorState(StateService, _updateEngine,
                        AppUpdateErrorStateCode.DownloadFailed);
            }
            catch (Exception)
            {
                this.StateService.State = new AppUpdateErrorState(StateService, _updateEngine,
                    AppUpdateErrorStateCode.DownloadFailed);
            }
            finally
            {
                Constants.APP_IDLE = true;
            }
        }
    }
}
