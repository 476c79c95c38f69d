/*
 * Checks for a newer app version, updates the spyware database and reports the server version.
 */
using Services.Definitions;

namespace Services.Interfaces
{
    public partial interface IUpdaterService
    {
        bool NewAppVersionAvailable();

        UpdateState UpdateSpywareDatabase();

        string GetLatestServcerVersion();
    }
}
