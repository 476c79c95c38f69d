/*
 * Declares startup item management: an asynchronous list, plus enable, disable and delete calls
 * that each return a success flag.
 */
using Services.Models;

using System.Collections.Generic;
using System.Threading.Tasks;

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
