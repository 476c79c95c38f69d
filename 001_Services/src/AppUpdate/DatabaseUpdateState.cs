/*
 * Plain holder for a database update status code, set only at construction by code in this
 * assembly.
 */
using Services.Interfaces;

namespace Services.AppUpdate
{
    public class DatabaseUpdateState
    {
        public AppUpdateStateCode Code { get; private set; }

        internal DatabaseUpdateState(AppUpdateStateCode code)
        {
            this.Code = code;
        }
    }
}
