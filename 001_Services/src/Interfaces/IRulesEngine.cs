/*
 * Rule provider with an asynchronous Load and two getters that return the active registry and file
 * scan rules.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Services.Models;

namespace Services.Interfaces
{
    public interface IRulesEngine
    {
        Task Load();

        ICollection<RegistryScanRule> GetActiveRegistryRules();

        ICollection<FileScanRule> GetActiveFileRules();
    }
}
