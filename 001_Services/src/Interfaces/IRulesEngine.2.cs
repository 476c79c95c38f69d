/*
 * Declares the rule source: an asynchronous Load and two getters for the active registry and file
 * rules.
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
