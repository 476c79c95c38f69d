/*
 * Windows service tools: lists services as SystemItem values and disables or enables one by id,
 * all asynchronous and cancellable, plus a status string and a properties view for an id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces.AdvancedTools
{
    public interface IWindowsServicesToolsService
    {
        Task<IEnumerable<SystemItem>> GetServicesAsync(CancellationToken cancellationToken);

        Task disableServiceAsync(string serviceId, CancellationToken cancellationToken);

        Task enableServiceAsync(string serviceId, CancellationToken cancellationToken);

        string getOperationStatus();

        void ShowServiceProperties(string id);
    }
}
