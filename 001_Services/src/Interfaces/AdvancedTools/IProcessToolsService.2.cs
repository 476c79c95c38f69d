/*
 * Declares process operations: listing processes and killing one by id, both asynchronous and
 * cancellable, plus a synchronous call that shows a process's properties.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Services.Interfaces.AdvancedTools
{
    public interface IProcessToolsService
    {
        Task<IEnumerable<Process>> GetProcessesAsync(CancellationToken cancellationToken);

        Task KillProcessAsync(int processId, CancellationToken cancellationToken);

        void ShowProcessProperties(int id);
    }
}
