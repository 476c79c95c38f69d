/*
 * Declares Windows service operations: an asynchronous list of services as SystemItem values,
 * enabling and disabling by string id with cancellation, a status string for operations, and a
 * properties view by id.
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

        /// <summary>
        /// Takes no service id, so the status it returns is not tied to any one service.
        /// </summary>
        string getOperationStatus();

        void ShowServiceProperties(string id);
    }
}
