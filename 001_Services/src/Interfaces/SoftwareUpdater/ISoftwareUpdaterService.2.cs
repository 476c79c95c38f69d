/*
 * Declares an asynchronous lookup of software updates and an asynchronous per-app update, keyed by
 * string id, that returns a status.
 */
using Services.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Services.Interfaces.SoftwareUpdater
{
    public interface ISoftwareUpdaterService
    {
        Task<IEnumerable<SoftwareUpdate>> GetSoftwareUpdatesAsync();

        Task<SoftwareUpdateStatus> UpdateAppAsync(string appId);
    }
}
