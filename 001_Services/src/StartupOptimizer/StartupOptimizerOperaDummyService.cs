/*
 * Keeps an in-memory list of ten generated startup items, built on the first GetItemsAsync call
 * and reused afterwards. Delete removes from that list, while enable and disable set IsEnabled on
 * the passed item. Every operation waits 300 ms and returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Services.Definitions;
using Services.Interfaces;
using Services.Models;

namespace Services.StartupOptimizer
{
    /// <summary>
    ///     OPERA-specific dummy Service for optimizing startup
    /// </summary>
    internal class StartupOptimizerOperaDummyService : StartupOptimizerDummyService, IStartupOptimizerOperaService
    {
        /// <summary>
        /// Null until GetItemsAsync fills it. The same list is returned to callers, so later
        /// removals show in what they hold.
        /// </summary>
        private List<StartupItem> _startupItems;

        public async Task<bool> DeleteItemAsyc(StartupItem item)
        {
            await Task.Delay(300); //Delay to simulate operation
            // Remove's result is ignored, so removing an absent item still reports true.
            _startupItems.Remove(item);
            return true;
        }

        public async Task<bool> EnableItemAsync(StartupItem item)
        {
            await Task.Delay(300); //Delay to simulate operation
            item.IsEnabled = true;
            return true;
        }

        public async Task<bool> DisableItemAsync(StartupItem item)
        {
            await Task.Delay(300); //Delay to simulate operation
            item.IsEnabled = false;
            return true;
        }

        public async Task<IEnumerable<StartupItem>> GetItemsAsync()
        {
            await Task.Delay(300); //Delay to simulate operation
            // Each name and path embeds a new Guid, so items stay unique within this list.
            if (_startupItems == null)
                _startupItems = Enumerable.Range(0, 10).Select(i => new StartupItem(true, "Application",
                        $"App {Guid.NewGuid()}", "1, 0, 0)", "Vendor 1", $@"C:\app1 {Guid.NewGuid()}.exe", "", "Details",
                        StartupItemTypes.StartupRegistryItem, ""))
                    .ToList();
            return _startupItems;
        }
    }
}
