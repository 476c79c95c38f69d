/*
 * Versioned tracking cookie definitions looked up by host, with an availability flag.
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
