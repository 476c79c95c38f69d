using Services.Definitions;

namespace Services.Interfaces
{
    /// <summary>
    /// Checks for app updates and updates spyware definitions synchronously.
    /// </summary>
    public interface IUpdaterService
    {
        bool NewAppVersionAvailable();

        /// <summary>
        /// Returns the resulting update state rather than a flag.
        /// </summary>
        UpdateState UpdateSpywareDatabase();

        bool ForceFreeUpdate();

        string GetLatestServcerVersion();
    }
}
