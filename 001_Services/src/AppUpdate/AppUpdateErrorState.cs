/*
 * Failure state naming what failed; Code is always DownloadingFailed, so only ErrorCode tells a
 * failed check from a failed download.
 */
using Services.Interfaces;

namespace Services.AppUpdate
{
    public class AppUpdateErrorState : AppUpdateState
    {
        public AppUpdateErrorStateCode ErrorCode { get; private set; }

        internal AppUpdateErrorState(IAppUpdateStateService progressService, IAppUpdateEngine updateEngine,
            AppUpdateErrorStateCode errorCode) : base (progressService, updateEngine, AppUpdateStateCode.DownloadingFailed)
        {
            this.ErrorCode = errorCode;
        }
    }
}
