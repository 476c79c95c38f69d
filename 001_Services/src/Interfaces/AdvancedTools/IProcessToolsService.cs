/*
 * Process tools: lists running processes and kills one by id, both asynchronous and cancellable,
 * and opens a properties view for a process id.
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
