/*
 * Software updater: scans for updates and updates one app, both asynchronous, with an optional
 * cancellation token that defaults to none.
 */
using System.Threading;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces.SoftwareUpdater
{
    public interface ISoftwareUpdaterService
    {
        Task<SoftwareUpdateScanResult> ScanAsync(CancellationToken cancel = default);

        Task<SoftwareUpdateResult> UpdateAppAsync(SoftwareUpdate app, CancellationToken cancel = default);
    }
}
