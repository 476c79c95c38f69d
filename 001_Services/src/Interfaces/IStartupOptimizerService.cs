/*
 * Startup item management: lists items asynchronously, then enables, disables or deletes one item,
 * with each action reporting success as a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces
{
    public interface IStartupOptimizerService
    {
        Task<IEnumerable<StartupItem>> GetItemsAsync();
        Task<bool> EnableItemAsync(StartupItem item);
        Task<bool> DisableItemAsync(StartupItem item);
        Task<bool> DeleteItemAsyc(StartupItem item);
    }
}
