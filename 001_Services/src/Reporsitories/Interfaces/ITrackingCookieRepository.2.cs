/*
 * Declares a tracking cookie definition lookup by host, with an availability check.
 */
using Services.Models.TrackingCookies;

namespace Services.Reporsitories.Interfaces
{
    public interface ITrackingCookieRepository : IRepositoryBase
    {
        bool IsRepositoryAvailable { get; }

        TrackingCookieDefinition GetByHost(string host);
    }
}
